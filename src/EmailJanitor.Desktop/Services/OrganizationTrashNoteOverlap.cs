namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Data-only input for the Inbox Review Trash note overlap. Carries only flags, never
/// names, addresses, or subjects.
/// </summary>
public sealed record OrganizationTrashNoteItem(
    bool IsSelected,
    bool IsProtected,
    bool IsTrashDestination);

/// <summary>
/// Result of checking whether the Firewall note and the large-batch Trash note would
/// describe the same emails on the same page.
/// </summary>
/// <param name="FirewallReportsAdvertisingToTrash">
/// Whether the Firewall note reports checked, non-protected advertising emails going to Trash.
/// </param>
/// <param name="LargeBatchNoteShowing">
/// Whether the exceptions line would show the large Trash batch note.
/// </param>
public sealed record OrganizationTrashNoteOverlap(
    bool FirewallReportsAdvertisingToTrash,
    bool LargeBatchNoteShowing)
{
    /// <summary>
    /// No overlap of any kind.
    /// </summary>
    public static OrganizationTrashNoteOverlap None { get; } = new(false, false);
}
