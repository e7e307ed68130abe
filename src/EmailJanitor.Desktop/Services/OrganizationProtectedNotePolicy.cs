namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Data-only input for the protected note: flags of one review row.
/// </summary>
public sealed record OrganizationProtectedNoteItem(
    bool IsSelected,
    bool IsProtected);

/// <summary>
/// How many checked emails are protected and so left out of the review counts.
/// </summary>
public sealed record OrganizationProtectedNoteResult(int ProtectedCheckedCount)
{
    public static OrganizationProtectedNoteResult Silent { get; } = new(0);

    public bool HasNote => ProtectedCheckedCount > 0;

    public string Note => !HasNote
        ? string.Empty
        : ProtectedCheckedCount == 1
            ? "1 checked email is protected and is not counted above."
            : $"{ProtectedCheckedCount:N0} checked emails are protected and are not counted above.";
}

/// <summary>
/// Counts the checked protected rows for the protected note.
/// </summary>
public static class OrganizationProtectedNotePolicy
{
    public static OrganizationProtectedNoteResult Evaluate(IEnumerable<OrganizationProtectedNoteItem> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        return new OrganizationProtectedNoteResult(rows.Count(row => row.IsSelected && row.IsProtected));
    }
}
