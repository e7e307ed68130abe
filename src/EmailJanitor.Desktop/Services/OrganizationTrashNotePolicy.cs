namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Result of the Inbox Review Trash note. Only checked, non-protected emails going to Trash are
/// counted.
/// </summary>
/// <param name="TrashCount">Checked, non-protected emails going to Trash.</param>
/// <param name="CoveredByFirewall">
/// Whether the Firewall note already reports advertising going to Trash, so no note is shown.
/// </param>
/// <param name="ShownWithLargeBatchNote">
/// Whether the count is shown as a suffix on the large-batch note instead of its own line.
/// </param>
public sealed record OrganizationTrashNoteResult(
    int TrashCount,
    bool CoveredByFirewall,
    bool ShownWithLargeBatchNote)
{
    /// <summary>
    /// Nothing going to Trash; no line shows.
    /// </summary>
    public static OrganizationTrashNoteResult Silent { get; } = new(0, false, false);

    public bool HasNote => TrashCount > 0 && !CoveredByFirewall;

    /// <summary>
    /// True when the note has its own line, not just a suffix on the large-batch note.
    /// </summary>
    public bool HasStandaloneNote => HasNote && !ShownWithLargeBatchNote;

    /// <summary>
    /// Empty while the large-batch note carries the count, so the count appears only once.
    /// </summary>
    public string Note => !HasStandaloneNote
        ? string.Empty
        : TrashCount == 1
            ? "1 checked email will be moved to Trash."
            : $"{TrashCount:N0} checked emails will be moved to Trash.";

    /// <summary>
    /// The counterpart of Note: exactly one of the two is non-empty whenever HasNote is true.
    /// </summary>
    public string LargeBatchSuffix => HasNote && ShownWithLargeBatchNote
        ? $" {TrashCount:N0} of them will be moved to Trash."
        : string.Empty;
}

/// <summary>
/// Decides the Inbox Review Trash note from row flags only.
/// </summary>
public static class OrganizationTrashNotePolicy
{
    public static OrganizationTrashNoteResult Evaluate(
        IEnumerable<OrganizationTrashNoteItem> rows,
        OrganizationTrashNoteOverlap? overlap = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        overlap ??= OrganizationTrashNoteOverlap.None;

        var trashCount = rows.Count(row => row.IsSelected && !row.IsProtected && row.IsTrashDestination);
        return new OrganizationTrashNoteResult(
            trashCount,
            overlap.FirewallReportsAdvertisingToTrash,
            overlap.LargeBatchNoteShowing);
    }
}
