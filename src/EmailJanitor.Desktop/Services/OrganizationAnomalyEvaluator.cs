/*
 * Decides whether a proposed cleanup batch differs enough from the user's past cleanups to need a
 * warning before approval. Callers first turn each candidate into a compact item with CreateItem.
 * They then pass those items, with lifetime and last-run statistics, to Evaluate. Evaluate stays
 * silent without enough history, scores only selected unprotected items, and runs four independent
 * checks: volume, destination shift, advertising sent to Trash and low confidence. The result
 * record turns its findings into a title and bulleted advisory text.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

public sealed record OrganizationAnomalyResult(
    bool HasSufficientHistory,
    int ScoredCount,
    IReadOnlyList<OrganizationAnomalyFinding> Findings,
    bool IsHighRisk)
{
    /// <summary>
    /// Shared result for thin history; its HasSufficientHistory of false separates it from the case
    /// where history is enough but the batch is too small.
    /// </summary>
    public static OrganizationAnomalyResult Silent { get; } = new(
        HasSufficientHistory: false,
        ScoredCount: 0,
        Findings: Array.Empty<OrganizationAnomalyFinding>(),
        IsHighRisk: false);

    public bool HasAdvisory => Findings.Count > 0;

    public string Title => HasAdvisory
        ? IsHighRisk
            ? "High-risk batch: please double-check before approving"
            : "This batch looks different from your usual cleanups"
        : string.Empty;

    /// <summary>
    /// Each finding becomes a bullet line, followed by a fixed reminder that nothing has moved yet;
    /// like Title, it is empty when there are no findings.
    /// </summary>
    public string Advisory => HasAdvisory
        ? string.Join(Environment.NewLine, Findings.Select(finding => "• " + finding.Message)) +
          Environment.NewLine +
          "Nothing has been changed. You still decide: review the rows, then approve only if this looks right."
        : string.Empty;
}

public static class OrganizationAnomalyEvaluator
{
    /// <summary>
    /// Thresholds used by Evaluate: counts are absolute floors so that small batches cannot trigger
    /// a finding, ratios compare against an expected per-run figure, and shares are fractions of
    /// the scored batch.
    /// </summary>
    public const int MinimumCompletedRuns = 3;
    public const long MinimumHistoricalOrganized = 30;
    public const int MinimumScoredBatch = 10;
    public const int VolumeMinimumCount = 25;
    public const double VolumeRatio = 3;
    public const double HighRiskVolumeRatio = 5;
    public const int ShiftMinimumCount = 15;
    public const double ShiftMinimumShare = 0.40;
    public const double ShiftShareIncrease = 0.30;
    public const int AdvertisingMinimumCount = 20;
    public const double AdvertisingRatio = 3;
    public const double AdvertisingBaselineFloor = 5;
    public const int LowConfidenceMinimumCount = 10;
    public const double LowConfidenceMinimumShare = 0.30;
    public const double LowConfidenceShareIncrease = 0.20;

    public const string TrashDestinationName = "Trash";
    public const string LaterDestinationName = "Later";

    public static bool IsProtected(OrganizationCandidate candidate) =>
        candidate.WasContactProtected ||
        string.Equals(candidate.ClassificationIntent, "protected", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(candidate.ClassificationReason, "PROTECTED_WORD_RULE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Advertising counts only when the item goes to Trash and is not a spam cleanup, so spam
    /// removals never add to the advertising check.
    /// </summary>
    public static bool IsAdvertising(OrganizationCandidate candidate, bool destinationIsTrash) =>
        destinationIsTrash &&
        !candidate.IsSpamCleanup &&
        candidate.JunkCategory == BasicJunkCategory.Advertising;

    /// <summary>
    /// An item counts as low confidence when it has classification step 14 or the uncertain-review
    /// reason.
    /// </summary>
    public static bool IsLowConfidence(OrganizationCandidate candidate) =>
        candidate.ClassificationStep == 14 ||
        string.Equals(candidate.ClassificationReason, "UNCERTAIN_REVIEW_REQUIRED", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Captures up front the flags that Evaluate needs, so the evaluator never reads the candidate
    /// again; a null destination name becomes empty and is then skipped by the destination-shift
    /// check.
    /// </summary>
    public static OrganizationAnomalyItem CreateItem(
        OrganizationCandidate candidate,
        string destinationName,
        bool destinationIsTrash,
        bool isSelected)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        return new OrganizationAnomalyItem(
            destinationName ?? string.Empty,
            destinationIsTrash,
            isSelected,
            IsProtected(candidate),
            IsAdvertising(candidate, destinationIsTrash),
            IsLowConfidence(candidate));
    }

    public static OrganizationAnomalyResult Evaluate(
        IEnumerable<OrganizationAnomalyItem> batch,
        OrganizationLifetimeStatistics? lifetime,
        OrganizationRunStatistics? lastCompletedRun)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // Comparison needs three completed runs, 30 organized emails and at least one recorded
        // destination; this also keeps the per-run divisions below from dividing by zero.
        if (lifetime is null ||
            lifetime.CompletedRuns < MinimumCompletedRuns ||
            lifetime.Organized < MinimumHistoricalOrganized ||
            lifetime.DestinationCounts.Count == 0)
        {
            return OrganizationAnomalyResult.Silent;
        }

        // Deselected and protected items are left out of every count and share below.
        OrganizationAnomalyItem[] scored = batch
            .Where(item => item.IsSelected && !item.IsProtected)
            .ToArray();
        // With fewer than 10 scored items, the result still reports history as sufficient but
        // carries no findings, so callers can tell a small batch from missing history.
        if (scored.Length < MinimumScoredBatch)
        {
            return new OrganizationAnomalyResult(
                HasSufficientHistory: true,
                ScoredCount: scored.Length,
                Findings: Array.Empty<OrganizationAnomalyFinding>(),
                IsHighRisk: false);
        }

        // A last run that fails its consistency check is ignored and adds zero to the baselines.
        OrganizationRunStatistics? validLastRun = lastCompletedRun is not null && lastCompletedRun.IsConsistent
            ? lastCompletedRun
            : null;

        List<OrganizationAnomalyFinding> findings = [];
        bool extreme = false;
        int total = scored.Length;

        // Expected volume is the larger of the lifetime average and the last run, and never below
        // 1. Example: 120 organized over 4 runs gives 30, and a last run of 20 leaves it at 30. A
        // batch of 90 then triggers LargeVolume (90 >= 3 × 30), and 150 would mark the batch high
        // risk.
        double averageOrganizedPerRun = (double)lifetime.Organized / lifetime.CompletedRuns;
        double expectedVolume = Math.Max(
            1,
            Math.Max(averageOrganizedPerRun, validLastRun?.Organized ?? 0));

        if (total >= VolumeMinimumCount && total >= VolumeRatio * expectedVolume)
        {
            findings.Add(new OrganizationAnomalyFinding(
                OrganizationAnomalyKind.LargeVolume,
                $"This batch would move {total:N0} emails. Your past cleanups usually moved about {Math.Round(expectedVolume):N0}."));
            if (total >= HighRiskVolumeRatio * expectedVolume)
            {
                extreme = true;
            }
        }

        // Non-Trash destinations are grouped by trimmed name, ignoring case. A group is flagged
        // when it has at least 15 items, makes up 40% of the batch and is 30 points above its
        // lifetime share. Example: 20 of 40 going to Archive is 50%, which passes against a 10%
        // history. Only the two largest increases are reported.
        var unusualDestinations = scored
            .Where(item => !item.IsTrashDestination && !string.IsNullOrWhiteSpace(item.DestinationName))
            .GroupBy(item => item.DestinationName.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                int count = group.Count();
                double share = (double)count / total;
                double historicalShare = HistoricalShare(lifetime, group.Key);
                return (group.Key, count, share, historicalShare);
            })
            .Where(x => x.count >= ShiftMinimumCount &&
                        x.share >= ShiftMinimumShare &&
                        x.share >= x.historicalShare + ShiftShareIncrease)
            .OrderByDescending(x => x.share - x.historicalShare)
            .Take(2);
        foreach (var destination in unusualDestinations)
        {
            findings.Add(new OrganizationAnomalyFinding(
                OrganizationAnomalyKind.DestinationShift,
                $"{destination.count:N0} emails ({destination.share:P0}) are headed to \"{destination.Key}\". " +
                $"In your past cleanups, about {destination.historicalShare:P0} went there."));
        }

        int advertising = scored.Count(item => item.IsAdvertising);
        // The Trash baseline works like the volume baseline but has a floor of 5, so with no trash
        // history 20 advertising items are enough (20 >= 3 × 5).
        double averageTrashPerRun = (double)LifetimeCount(lifetime, TrashDestinationName) / lifetime.CompletedRuns;
        int trashInLastRun = validLastRun is null ? 0 : RunCount(validLastRun, TrashDestinationName);
        double expectedTrash = Math.Max(AdvertisingBaselineFloor, Math.Max(averageTrashPerRun, trashInLastRun));
        if (advertising >= AdvertisingMinimumCount && advertising >= AdvertisingRatio * expectedTrash)
        {
            // The message uses the baseline without the floor, so a history that rounds below 1 is
            // described as almost nothing.
            double typical = Math.Round(Math.Max(averageTrashPerRun, trashInLastRun));
            findings.Add(new OrganizationAnomalyFinding(
                OrganizationAnomalyKind.AdvertisingSpike,
                $"{advertising:N0} emails are being treated as advertising and sent to Trash. " +
                (typical >= 1
                    ? $"Past cleanups usually sent about {typical:N0} to Trash."
                    : "Past cleanups sent almost nothing to Trash.")));
        }

        // The low-confidence share is compared with the lifetime share of emails that went to
        // Later, which serves as the historical measure here.
        int lowConfidence = scored.Count(item => item.IsLowConfidence);
        double lowConfidenceShare = (double)lowConfidence / total;
        double historicalLowConfidenceShare = HistoricalShare(lifetime, LaterDestinationName);
        if (lowConfidence >= LowConfidenceMinimumCount &&
            lowConfidenceShare >= LowConfidenceMinimumShare &&
            lowConfidenceShare >= historicalLowConfidenceShare + LowConfidenceShareIncrease)
        {
            findings.Add(new OrganizationAnomalyFinding(
                OrganizationAnomalyKind.LowConfidence,
                $"The app was unsure about {lowConfidence:N0} of these emails ({lowConfidenceShare:P0}). " +
                "Check those rows before approving."));
        }

        // Two different kinds of finding also make the batch high risk; two DestinationShift
        // findings count as only one kind.
        if (findings.Select(finding => finding.Kind).Distinct().Count() >= 2)
        {
            extreme = true;
        }

        return new OrganizationAnomalyResult(
            HasSufficientHistory: true,
            ScoredCount: total,
            Findings: findings,
            IsHighRisk: findings.Count > 0 && extreme);
    }

    /// <summary>
    /// Sums every lifetime key that matches after trimming, ignoring case, so spelling variants of
    /// the same destination add together; negative counts are treated as zero.
    /// </summary>
    private static long LifetimeCount(OrganizationLifetimeStatistics lifetime, string destination)
    {
        long total = 0;
        foreach (var item in lifetime.DestinationCounts)
        {
            if (string.Equals(item.Key?.Trim(), destination, StringComparison.OrdinalIgnoreCase))
            {
                total += Math.Max(0, item.Value);
            }
        }

        return total;
    }

    /// <summary>
    /// Uses the same matching as LifetimeCount, applied to a single run's destination counts.
    /// </summary>
    private static int RunCount(OrganizationRunStatistics run, string destination)
    {
        int total = 0;
        foreach (var item in run.DestinationCounts)
        {
            if (string.Equals(item.Key?.Trim(), destination, StringComparison.OrdinalIgnoreCase))
            {
                total += Math.Max(0, item.Value);
            }
        }

        return total;
    }

    /// <summary>
    /// Gives the fraction of all lifetime organized emails that went to the destination, capped at
    /// 1 in case the summed counts exceed the organized total.
    /// </summary>
    private static double HistoricalShare(OrganizationLifetimeStatistics lifetime, string destination)
    {
        return lifetime.Organized <= 0
            ? 0
            : Math.Min(1, (double)LifetimeCount(lifetime, destination) / lifetime.Organized);
    }
}
