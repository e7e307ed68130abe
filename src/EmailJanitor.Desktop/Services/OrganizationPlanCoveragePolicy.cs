namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Data-only input for the "Your plan" summary: flags of one review row.
/// </summary>
public sealed record OrganizationPlanCoverageItem(
    bool IsProtected,
    bool IsSelected,
    bool FolderChanged);

/// <summary>
/// The "Your plan" counts. Protected emails are left out of all three.
/// </summary>
/// <param name="CheckedCount">Checked emails.</param>
/// <param name="FolderChangedCount">Checked emails whose folder differs from the suggestion.</param>
/// <param name="UncheckedCount">Unchecked emails, which stay where they are.</param>
public sealed record OrganizationPlanCoverageResult(
    int CheckedCount,
    int FolderChangedCount,
    int UncheckedCount)
{
    public static OrganizationPlanCoverageResult Empty { get; } = new(0, 0, 0);

    public bool HasSummary => CheckedCount + UncheckedCount > 0;

    public string Summary => !HasSummary
        ? string.Empty
        : $"Your plan: {CheckedCount:N0} checked {(CheckedCount == 1 ? "email" : "emails")}, " +
          $"{FolderChangedCount:N0} with the folder changed, {UncheckedCount:N0} unchecked and left where they are.";
}

/// <summary>
/// Counts the review rows for the "Your plan" summary.
/// </summary>
public static class OrganizationPlanCoveragePolicy
{
    public static OrganizationPlanCoverageResult Evaluate(IEnumerable<OrganizationPlanCoverageItem> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var checkedCount = 0;
        var changed = 0;
        var uncheckedCount = 0;
        foreach (var row in rows)
        {
            if (row.IsProtected)
            {
                continue;
            }

            if (!row.IsSelected)
            {
                uncheckedCount++;
                continue;
            }

            checkedCount++;
            if (row.FolderChanged)
            {
                changed++;
            }
        }

        return new OrganizationPlanCoverageResult(checkedCount, changed, uncheckedCount);
    }
}
