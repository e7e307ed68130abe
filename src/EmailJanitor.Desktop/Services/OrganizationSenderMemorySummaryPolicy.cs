/*
 * Tallies selected rows for the toolbar. Protected rows are counted on their own. Unprotected rows
 * count as applied only when they both started from a saved sender rule and still sit in that
 * rule's folder. The result record turns the tallies into a sentence, which stays empty when
 * nothing was applied.
 */
namespace EmailJanitor.Desktop.Services;

public sealed record OrganizationSenderMemorySummaryItem(
	bool IsSelected,
	bool IsProtected,
	bool StartedFromSavedSenderRule,
	bool InSavedSenderRuleFolder);

/// <summary>Aggregate-only description for the toolbar button.</summary>
public sealed record OrganizationSenderMemorySummaryResult(
	int AppliedCount,
	int CheckedCount,
	int ProtectedCheckedCount)
{
	public static OrganizationSenderMemorySummaryResult Silent { get; } = new(0, 0, 0);

	public bool HasSummary => AppliedCount > 0;

	/// <summary>
	/// CheckedCount leaves out protected rows, so any protected checked row forces the partial
	/// wording. For example, applied 3, checked 3 and protected 1 gives "3 of these checked
	/// emails".
	/// </summary>
	private bool CoversEveryCheckedEmail =>
		AppliedCount == CheckedCount && ProtectedCheckedCount == 0;

	// These always describe applied saved rules, not outstanding suggestions.
	public string Summary => HasSummary
		? CoversEveryCheckedEmail
			? AppliedCount == 1
				? "Saved sender rules: the checked email is going to the folder you saved for its sender."
				: $"Saved sender rules: all {AppliedCount:N0} checked emails are going to the folder you saved for their sender."
			: AppliedCount == 1
				? "Saved sender rules: 1 of these checked emails is going to the folder you saved for its sender."
				: $"Saved sender rules: {AppliedCount:N0} of these checked emails are going to the folder you saved for their sender."
		: string.Empty;
}

public static class OrganizationSenderMemorySummaryPolicy
{
	public const string ToolTip =
		"Counts checked emails whose folder is the one you saved with “Yes, from now on” for that exact sender and kind of email, and that you have not changed. Protected emails are not counted. Nothing is changed automatically.";

	public static OrganizationSenderMemorySummaryResult Evaluate(
		IEnumerable<OrganizationSenderMemorySummaryItem> rows)
	{
		ArgumentNullException.ThrowIfNull(rows);

		var applied = 0;
		var checkedCount = 0;
		var protectedChecked = 0;
		foreach (var row in rows)
		{
			// Unselected rows never reach any counter.
			if (!row.IsSelected)
				continue;

			// A protected row never adds to checkedCount or applied, even if it matches a saved
			// rule.
			if (row.IsProtected)
			{
				protectedChecked++;
				continue;
			}

			checkedCount++;
			// A row that started from a saved rule but was moved elsewhere counts as checked but
			// not applied.
			if (row.StartedFromSavedSenderRule && row.InSavedSenderRuleFolder)
				applied++;
		}

		return new OrganizationSenderMemorySummaryResult(
			applied, checkedCount, protectedChecked);
	}
}
