using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// One destination a review row can be sent to: a built-in Pro folder, Trash or a custom folder.
/// Compared by value, so an option restored from a checkpoint equals the one in the folder list.
/// </summary>
public sealed record ProFolderOption(string DisplayName, ProFolder? Value, bool IsTrash, bool IsCustom)
{
    /// <summary>
    /// The mailbox's Trash folder; its name is also the Trash key of the run statistics.
    /// </summary>
    public static ProFolderOption Trash { get; } = new("Trash", null, true, false);

    /// <summary>
    /// Every built-in Pro folder under its display name, then Trash.
    /// </summary>
    public static IReadOnlyList<ProFolderOption> LockedDefaults { get; } = Enum.GetValues<ProFolder>()
        .Select(folder => new ProFolderOption(ProFolderNames.GetDisplayName(folder), folder, false, false))
        .Append(Trash)
        .ToArray();

    public static ProFolderOption CreateCustom(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return new ProFolderOption(name, null, false, true);
    }

    /// <summary>
    /// A request that moves the candidate here; isSupplementalSource tells the service the message
    /// is not in the Inbox.
    /// </summary>
    public OrganizationMoveRequest CreateMoveRequest(OrganizationCandidate candidate, bool isSupplementalSource)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var source = candidate with { IsSupplementalSource = isSupplementalSource };
        return IsTrash
            ? new OrganizationMoveRequest(source, null, null, true)
            : IsCustom
                ? new OrganizationMoveRequest(source, null, DisplayName, false)
                : new OrganizationMoveRequest(source, Value, null, false);
    }

    public override string ToString() => DisplayName;
}
