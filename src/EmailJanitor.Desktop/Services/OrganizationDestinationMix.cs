using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// One destination folder present in the current grouped plan.
/// </summary>
/// <param name="DestinationKey">Identity key for the destination.</param>
/// <param name="DestinationName">The user-facing folder name.</param>
/// <param name="IsTrashDestination">Whether the destination is Trash.</param>
/// <param name="IsLaterDestination">Whether the destination is Later.</param>
/// <param name="IsSelected">Whether the row is currently checked.</param>
/// <param name="IsProtected">Whether the row is protected.</param>
public sealed record OrganizationDestinationMixItem(
    string DestinationKey,
    string DestinationName,
    bool IsTrashDestination,
    bool IsLaterDestination,
    bool IsSelected,
    bool IsProtected);

/// <summary>
/// Two flags about other notices that may be showing at the same time; None has both false.
/// </summary>
public sealed record OrganizationDestinationMixOverlap(
	bool FirewallReportsBatchSizeOrFolderShift,
	bool UnsureAdvisoryShowing)
{
	public static OrganizationDestinationMixOverlap None { get; } = new(false, false);
}

/// <summary>
/// The outcome of evaluating the "most checked emails are going to one folder" advisory against
/// the current checked selection and the active destination choice.
/// </summary>
public sealed record OrganizationDestinationMixResult(
    int CheckedCount,
    int FolderCount,
    string FolderName,
    bool MeetsThreshold,
    OrganizationDestinationMixSuppression Suppression,
    int ProtectedCheckedCount)
{
    /// <summary>
    /// Shared empty result: nothing checked, threshold not met, so HasAdvisory is false and Title
    /// and Advisory are empty.
    /// </summary>
    public static OrganizationDestinationMixResult Silent { get; } =
        new(0, 0, string.Empty, false, OrganizationDestinationMixSuppression.None, 0);

    /// <summary>
    /// Whether the panel should draw the advisory right now: the threshold is met and nothing
    /// suppresses it.
    /// </summary>
    public bool HasAdvisory => MeetsThreshold && Suppression == OrganizationDestinationMixSuppression.None;

    /// <summary>
    /// Empty whenever the advisory is off, so a caller can bind to Title without checking
    /// HasAdvisory first.
    /// </summary>
    public string Title => HasAdvisory ? "Most checked emails are going to one folder" : string.Empty;

    public string Advisory
    {
        get
        {
            if (!HasAdvisory)
            {
                return string.Empty;
            }

            // When every checked email goes to the folder, for example 12 of 12, the text reads
            // "All 12" instead of "12 of the 12".
            var share = FolderCount == CheckedCount
                ? $"All {CheckedCount:N0} checked emails are going to {FolderName}"
                : $"{FolderCount:N0} of the {CheckedCount:N0} checked emails are going to {FolderName}";
            // Protected emails are left out of the counts, so the note is added whenever any
            // checked email is protected.
            var protectedNote = ProtectedCheckedCount > 0
                ? " (protected emails are not counted)"
                : string.Empty;
            return $"{share}{protectedNote}. Check that’s what you expect. Nothing has been changed. You can change any folder or uncheck emails before approving.";
        }
    }
}
