namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Sits directly beside <see cref="OrganizationLowConfidencePolicy"/>, which is the other
/// advisory over the same checked batch. Where that one asks "was the model close to even?",
/// this one asks "did the reviewer have to step outside the app's suggestion at all?". Neither
/// one changes an email, a folder or a count; both are pure functions, so the wording can be
/// tested without a UI thread or a mailbox. Whether a changed folder counts as "changed from the
/// suggestion" is the presentation layer's call to make, so it arrives as a plain fact, not a
/// recomputed one.
/// </summary>
public static class OrganizationManualOverridePolicy
{
    /// <summary>
    /// Reviewer-facing explanation for the changed-folder line.
    /// </summary>
    public const string ToolTip =
        "These emails are part of the “folder changed” number in Your plan. They had the folder you saved "
        + "with “Yes, from now on” for that sender, and you picked a different one. Protected emails are "
        + "not counted. Nothing is changed automatically.";

    /// <summary>
    /// Reducer deliberately does not inspect UI row types, presence guards or Triggers. The
    /// caller-supplied changed/saved-rule facts decide the two counters.
    /// </summary>
    public static OrganizationManualOverrideResult Evaluate(IEnumerable<OrganizationManualOverrideItem> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var changed = 0;
        var changedFromSavedRule = 0;
        foreach (var row in rows)
        {
            // Unchecked and protected rows are skipped before anything is counted, matching the
            // tooltip's promise that protected emails are not counted.
            if (!row.IsSelected || row.IsProtected)
            {
                continue;
            }

            // Only rows whose folder differs from the suggestion count as changed; the saved-rule
            // counter is always a subset of the changed counter.
            if (!row.FolderDiffersFromSuggestion)
            {
                continue;
            }

            changed++;
            if (row.StartedFromSavedSenderRule)
            {
                changedFromSavedRule++;
            }
        }

        // A batch where nobody changed anything yields (0, 0), which is equal to Silent and has no
        // line.
        return new OrganizationManualOverrideResult(changed, changedFromSavedRule);
    }
}
