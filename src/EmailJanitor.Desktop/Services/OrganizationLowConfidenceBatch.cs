namespace EmailJanitor.Desktop.Services;

/// <summary>
/// One selected row, reduced to the facts the advisory decision needs. The presentation layer
/// walks its own row type and reads its own per-row scratch state, then asks the policy once.
/// </summary>
public sealed record OrganizationLowConfidenceItem(
    bool IsUncertain,
    bool IsSelected,
    bool IsProtected,
    bool IsUserChanged);

/// <summary>
/// Result of walking the current batch once. <see cref="Silent"/> is what every caller should
/// use while the batch has advanced; <see cref="HasAdvisory"/> is true only when the threshold
/// is met AND batch-level diagnostics did not already cover the visible rows.
/// </summary>
public sealed record OrganizationLowConfidenceBatch(
    int CheckedCount,
    int UncertainCheckedCount,
    bool MeetsThreshold,
    bool CoveredByFirewall,
    int ProtectedCheckedCount = 0)
{
    /// <summary>
    /// CoveredByFirewall is only ever true when the threshold is met, so the advisory is dropped
    /// just when the firewall diagnostics already report low confidence for the same batch.
    /// </summary>
    public bool HasAdvisory => MeetsThreshold && !CoveredByFirewall;

    /// <summary>
    /// Reviewer-facing heading for the card: what they are being asked to review.
    /// </summary>
    public string Title => HasAdvisory
        ? "Some checked emails were hard to sort"
        : string.Empty;

    /// <summary>
    /// Reviewer-facing one line explaining why the uncertain prefix shows and what to do.
    /// </summary>
    public string Advisory => HasAdvisory
        ? $"The app was not sure where {UncertainCheckedCount:N0} of the {CheckedCount:N0} checked emails belong"
            + (ProtectedCheckedCount > 0 ? " (protected emails are not counted). " : ". ")
            + "They are marked “" + OrganizationLowConfidencePolicy.RowBadgeText + "” in the list. "
            + "Nothing has been changed. Check those rows, pick a folder or uncheck them, then approve only if this looks right."
        : string.Empty;

    /// <summary>The "nothing to say" batch, used before the current set has advanced.</summary>
    public static OrganizationLowConfidenceBatch Silent { get; } = new(0, 0, false, false);
}
