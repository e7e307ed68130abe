namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Data-only input for the sender-rule coverage sentence. Carries flags only, never
/// message text, addresses, or folder names.
/// </summary>
/// <param name="IsSelected">Whether this email's organize action is on.</param>
/// <param name="IsProtected">Whether this email is protected.</param>
/// <param name="StartedFromSavedSenderRule">
/// Whether a saved sender preference chose this email's folder.
/// </param>
/// <param name="InSavedSenderRuleFolder">
/// Whether the email's action files it into the folder its sender's saved rule sends that
/// sender's mail to.
/// </param>
/// <param name="FolderDiffersFromSuggestion">
/// Whether the email's action is a different folder than its no-saved-rule suggestion
/// (for example, the user changed it themselves in this review).
/// </param>
public sealed record OrganizationSenderRuleCoverageItem(
    bool IsSelected,
    bool IsProtected,
    bool StartedFromSavedSenderRule,
    bool InSavedSenderRuleFolder,
    bool FolderDiffersFromSuggestion);

/// <summary>
/// Result of evaluating the current sender-rule coverage. Only emails the user set by hand
/// are called out.
/// </summary>
/// <param name="CoveredCount">Checked, non-protected emails already in their sender's saved-rule folder.</param>
/// <param name="AppliedCount">Of those, the ones whose folder a saved sender preference chose.</param>
/// <param name="SetByYouCount">
/// Of those, moved into the saved-rule folder by the user during this review (folder
/// differs from the no-saved-rule suggestion). This is the number presented.
/// </param>
/// <param name="UnattributedCount">
/// Of those, already sitting in the saved-rule folder with no change this review.
/// Not presented as its own set.
/// </param>
/// <param name="ShownWithSavedRulesLine">
/// Whether the note is shown as a suffix on the saved-rules line of the same snapshot.
/// </param>
public sealed record OrganizationSenderRuleCoverageResult(
    int CoveredCount,
    int AppliedCount,
    int SetByYouCount,
    int UnattributedCount,
    bool ShownWithSavedRulesLine)
{
    //
    // No sender-rule coverage at all. Never shows any line.
    //
    public static OrganizationSenderRuleCoverageResult Silent { get; } = new(0, 0, 0, 0, false);

    /// <summary>
    /// Whether the sentence has anything worth saying right now: at least one email was set
    /// to its sender's saved folder by the user during this review.
    /// </summary>
    public bool HasNote => SetByYouCount > 0;

    /// <summary>
    /// True when this page has its own sentence below the list (not just a suffix on the
    /// saved-rules line).
    /// </summary>
    public bool HasStandaloneNote => HasNote && !ShownWithSavedRulesLine;

    //
    // Only emails the user set by hand in this review: the long form under the list.
    // When the saved-rules line is showing too, SavedRulesLineSuffix is used instead.
    //
    public string Note
    {
        get
        {
            // When the saved-rules line is showing, this returns empty so the count appears only
            // once, as that line's suffix.
            if (!HasStandaloneNote)
            {
                return string.Empty;
            }
            else
            {
                // The singular wording is used only for exactly 1; N0 adds group separators, so
                // 1200 reads "1,200".
                return SetByYouCount == 1
                    ? "You set 1 of these checked emails to the folder you saved for its sender."
                    : $"You set {SetByYouCount:N0} of these checked emails to the folder you saved for their sender.";
            }
        }
    }

    /// <summary>
    /// This is the counterpart of Note: exactly one of the two is non-empty whenever HasNote is
    /// true.
    /// </summary>
    public string SavedRulesLineSuffix =>
        HasNote && ShownWithSavedRulesLine ? $" You set {SetByYouCount:N0} more there yourself." : string.Empty;
}

/// <summary>
/// Decides the sender-rule coverage sentence. Each covered email is counted in exactly one
/// set: saved-rule choice first, then set by the user, otherwise unattributed.
/// </summary>
public static class OrganizationSenderRuleCoveragePolicy
{
    public const string ToolTip =
        "Checked emails you moved yourself, during this review, to the folder you saved with " +
        "\u201cYes, from now on\u201d for that sender. They are part of the \u201cfolder changed\u201d " +
        "number in Your plan. Protected emails are not counted. Nothing is changed automatically.";

    public static OrganizationSenderRuleCoverageResult Evaluate(
        System.Collections.Generic.IEnumerable<OrganizationSenderRuleCoverageItem> rows,
        bool savedRulesLineShowing)
    {
        ArgumentNullException.ThrowIfNull(rows);

        int covered = 0;
        int applied = 0;
        int setByYou = 0;
        int unattributed = 0;

        foreach (OrganizationSenderRuleCoverageItem row in rows)
        {
            // Unchecked, protected, or not-in-saved-folder rows are left out entirely and count
            // toward no total, including covered.
            if (!(row.IsSelected && !row.IsProtected && row.InSavedSenderRuleFolder))
            {
                continue;
            }

            covered++;
            // The order of these checks matters: a row the saved rule chose counts as applied even
            // if its folder also differs from the suggestion. That keeps each covered row in
            // exactly one of the three sets, so covered = applied + setByYou + unattributed.
            if (row.StartedFromSavedSenderRule)
            {
                applied++;
            }
            else if (row.FolderDiffersFromSuggestion)
            {
                setByYou++;
            }
            else
            {
                unattributed++;
            }
        }

        // The suffix placement needs both something to say and a visible saved-rules line. With
        // setByYou at 0, the result is never marked as shown with that line, even when the line is
        // showing.
        return new OrganizationSenderRuleCoverageResult(
            covered, applied, setByYou, unattributed, ShownWithSavedRulesLine: setByYou > 0 && savedRulesLineShowing);
    }
}
