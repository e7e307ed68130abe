namespace EmailJanitor.Abstractions;

/// <summary>
/// Local per-account store of Organization run statistics. Both writes return the snapshot as
/// stored.
/// </summary>
public interface IOrganizationStatisticsStore
{
    Task<OrganizationStatisticsSnapshot> LoadAsync(string accountId, CancellationToken cancellationToken);

    /// <summary>
    /// Adds the run to the lifetime totals and makes it the last completed run.
    /// </summary>
    Task<OrganizationStatisticsSnapshot> RecordCompletedRunAsync(
        string accountId,
        OrganizationRunStatistics run,
        CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the last completed run with its corrected totals (after undo or refile) and
    /// adjusts the lifetime totals by the difference.
    /// </summary>
    Task<OrganizationStatisticsSnapshot> UpdateLastCompletedRunAsync(
        string accountId,
        OrganizationRunStatistics correctedRun,
        CancellationToken cancellationToken);
}

/// <summary>
/// The stored statistics of one account.
/// </summary>
public sealed record OrganizationStatisticsSnapshot(
    OrganizationLifetimeStatistics Lifetime,
    OrganizationRunStatistics? LastCompletedRun);

/// <summary>
/// Totals of one completed Organization run. DestinationCounts is keyed by destination display
/// name; Trash moves count under "Trash".
/// </summary>
public sealed record OrganizationRunStatistics(
    Guid RunId,
    DateTimeOffset CompletedAt,
    int Selected,
    int Organized,
    int Trashed,
    IReadOnlyDictionary<string, int> DestinationCounts,
    OrganizationInboxRemainderSummary? InboxRemainder,
    int BillsFifoArchived = 0)
{
    /// <summary>
    /// Server-visible Inbox messages left after the run, when the run recorded them.
    /// </summary>
    public int? InboxRemaining => InboxRemainder?.ServerVisibleRemaining;

    /// <summary>
    /// No negative count, Organized equal to the sum of the destination counts and at most
    /// Selected, and Trashed equal to the "Trash" count (case-insensitive).
    /// </summary>
    public bool IsConsistent
    {
        get
        {
            if (DestinationCounts is null ||
                Selected < 0 || Organized < 0 || Trashed < 0 || BillsFifoArchived < 0 ||
                Organized > Selected ||
                DestinationCounts.Any(pair => pair.Value < 0))
            {
                return false;
            }

            var total = DestinationCounts.Sum(pair => (long)pair.Value);
            var trash = DestinationCounts
                .Where(pair => string.Equals(pair.Key, "Trash", StringComparison.OrdinalIgnoreCase))
                .Sum(pair => (long)pair.Value);
            return total == Organized && trash == Trashed;
        }
    }
}

/// <summary>
/// Totals of every completed Organization run of one account.
/// </summary>
public sealed record OrganizationLifetimeStatistics(
    long CompletedRuns,
    long Organized,
    long Trashed,
    IReadOnlyDictionary<string, long> DestinationCounts,
    DateTimeOffset? LastCompletedAtUtc)
{
    public static OrganizationLifetimeStatistics Empty { get; } = new(
        0,
        0,
        0,
        new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase),
        null);

    public bool HasActivity => CompletedRuns > 0;
}
