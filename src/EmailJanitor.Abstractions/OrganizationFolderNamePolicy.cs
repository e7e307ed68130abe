namespace EmailJanitor.Abstractions;

/// <summary>
/// Rules for the names of custom destination folders. A name that passes is returned in its
/// normal form, and normalising that form again gives the same name.
/// </summary>
public static class OrganizationFolderNamePolicy
{
    private const int MaximumLength = 64;

    private static readonly string[] ReservedNames =
    [
        "Inbox", "Trash", "Sent", "Drafts", "Junk", "Archive", "All Mail", "Outbox",
        .. Enum.GetValues<ProFolder>().Select(ProFolderNames.GetDisplayName)
    ];

    /// <summary>
    /// Trims the name and collapses runs of white space to one space. Fails, with a message for
    /// the user, on a blank name, a name over 64 characters, a hierarchy
    /// separator ('/' or '\'), a control character, or a reserved folder name.
    /// </summary>
    public static bool TryNormalizeCustomName(string? name, out string normalized, out string error)
    {
        normalized = string.Join(' ', (name ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        error = string.Empty;

        if (normalized.Length == 0)
        {
            error = "Enter a folder name.";
        }
        else if (normalized.Length > MaximumLength)
        {
            error = $"Folder names must be {MaximumLength} characters or fewer.";
        }
        else if (normalized.IndexOfAny(['/', '\\']) >= 0)
        {
            error = "Folder names cannot contain / or \\. Use a single folder name without subfolders.";
        }
        else if (normalized.Any(char.IsControl))
        {
            error = "Folder names cannot contain control characters.";
        }
        else if (ReservedNames.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            error = $"{normalized} is a reserved folder name. Choose another name.";
        }

        if (error.Length == 0)
        {
            return true;
        }

        normalized = string.Empty;
        return false;
    }
}
