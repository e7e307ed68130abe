namespace EmailJanitor.Desktop.Services;

/// <summary>
/// One selected row reduced to the facts the wording policy needs. The presentation layer walks
/// its own row type and reads its own per-row scratch state, then asks the policy once.
/// </summary>
public sealed record OrganizationManualOverrideItem(
    bool IsSelected,
    bool IsProtected,
    bool FolderDiffersFromSuggestion,
    bool StartedFromSavedSenderRule);

/// <summary>
/// Result of walking the current batch once. <see cref="Silent"/> is what every caller should
/// use while the batch has advanced, and what a batch where nobody changed anything gets.
/// </summary>
public sealed record OrganizationManualOverrideResult(
    int ChangedCount,
    int ChangedFromSavedRuleCount)
{
    /// <summary>True only when the "changed from the saved rule" wording applies to at least one email.</summary>
    public bool HasLine => ChangedFromSavedRuleCount > 0;

    /// <summary>Reviewer-facing sentence, or the empty string while <see cref="HasLine"/> is false.</summary>
    public string Line => HasLine
        ? ChangedFromSavedRuleCount == 1
            ? "You changed 1 of these checked emails away from the folder you saved for its sender."
            : $"You changed {ChangedFromSavedRuleCount:N0} of these checked emails away from the folder you saved for their sender."
        : string.Empty;

    /// <summary>The "nothing to say" result, used before the current set has advanced.</summary>
    public static OrganizationManualOverrideResult Silent { get; } = new(0, 0);
}
