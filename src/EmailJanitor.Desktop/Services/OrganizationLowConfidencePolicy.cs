using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// The advisory layer: it tells a reviewer that a destructive-looking choice was close to
/// even, but it never moves an email, never picks a folder and never changes the exact audit
/// diagnostics the firewall produces. Every method is a pure function so the policy is
/// testable without a UI thread or a mailbox.
/// </summary>
public static class OrganizationLowConfidencePolicy
{
    public const string LearnedCorrectionsConflictReason = "Learned corrections conflict; review this message.";
    /// <summary>
    /// An absolute floor rather than a percentage alone: one genuinely uncertain email out of
    /// two is 50% low-confidence, but it is not worth a batch-level advisory.
    /// </summary>
    public const int MinimumUncertainChecked = 3;
    /// <summary>9 of 40 stays silent; 10 of 40 meets the threshold.</summary>
    public const double MinimumUncertainShare = 0.25;
    /// <summary>
    /// Shown as the row badge and quoted inside the batch Advisory text, so changing it changes
    /// both places at once.
    /// </summary>
    public const string RowBadgeText = "Uncertain";
    public const string RowBadgeToolTip =
        "The app was not sure where this email belongs, so it suggests Later. "
        + "Check the folder before approving. Nothing is changed automatically.";

    /// <summary>
    /// The strict row test. A sender rule wins over a model tie, protected decisions are not
    /// "uncertain", a learned-corrections conflict always is, and memory fills and content rules
    /// never are. Everything else follows the low-confidence check.
    /// </summary>
    public static bool IsUncertain(OrganizationCandidate candidate, bool wasSenderMemoryApplied)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Protection and an applied sender rule are checked before the conflict reason, so a
        // protected or sender-rule row is never uncertain, even when learned corrections conflict.
        if (OrganizationAnomalyEvaluator.IsProtected(candidate) || wasSenderMemoryApplied)
        {
            return false;
        }

        // Ordinal match against the exact constant text; any change to the reason wording upstream
        // silently stops this branch from firing.
        if (string.Equals(candidate.ClassificationReason, LearnedCorrectionsConflictReason, StringComparison.Ordinal))
        {
            return true;
        }

        // Runs after the conflict check, so a memory fill or content rule only suppresses the
        // ordinary low-confidence test, not a conflict.
        if (candidate.WasMemoryFill || candidate.WasContentRuleApplied)
        {
            return false;
        }

        return OrganizationAnomalyEvaluator.IsLowConfidence(candidate);
    }

    /// <summary>
    /// Reducer deliberately does not inspect UI row types, presence guards, scope Guids or
    /// folder Triggers; it only counts the facts each item already carries.
    /// </summary>
    public static OrganizationLowConfidenceBatch Evaluate(
        IEnumerable<OrganizationLowConfidenceItem> batch,
        bool firewallReportsLowConfidence)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var protectedChecked = 0;
        var uncertainChecked = 0;
        var checkedTotal = 0;
        foreach (var row in batch)
        {
            if (!row.IsSelected)
            {
                continue;
            }

            // Protected rows are counted apart and excluded from checkedTotal, so they never
            // dilute the share or raise the uncertain count.
            if (row.IsProtected)
            {
                protectedChecked++;
                continue;
            }

            checkedTotal++;
            // A row the user already changed still counts toward the total but no longer as
            // uncertain, since the reviewer has acted on it.
            if (row.IsUncertain && !row.IsUserChanged)
            {
                uncertainChecked++;
            }
        }

        // Nothing checked (or only protected rows checked) returns Silent, which also avoids
        // dividing by zero below.
        if (checkedTotal == 0)
        {
            return OrganizationLowConfidenceBatch.Silent;
        }

        // Both limits must hold: 3 of 4 (75%) meets it; 2 of 2 fails the floor; 9 of 40 (22.5%)
        // fails the share, 10 of 40 meets it.
        var meets = uncertainChecked >= MinimumUncertainChecked
            && (double)uncertainChecked / checkedTotal >= MinimumUncertainShare;
        return new OrganizationLowConfidenceBatch(
            checkedTotal,
            uncertainChecked,
            meets,
            meets && firewallReportsLowConfidence,
            protectedChecked);
    }
}
