using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Persists each account's lifetime Organization totals and its last completed run in the
/// current-user profile, keyed by an account hash. Runs hold counts and the Inbox remainder
/// summary only; credentials are never stored in this file.
/// </summary>
public sealed class LocalOrganizationStatisticsStore : IOrganizationStatisticsStore
{
    private const int CurrentVersion = 1;

    private sealed class StatisticsDocument
    {
        public int Version { get; set; } = CurrentVersion;

        public Dictionary<string, OrganizationStatisticsSnapshot> Accounts { get; set; } =
            new(StringComparer.Ordinal);
    }

    private readonly string _storePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalOrganizationStatisticsStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-statistics.json");
    }

    public async Task<OrganizationStatisticsSnapshot> LoadAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            return GetSnapshot(document, CreateAccountKey(accountId));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<OrganizationStatisticsSnapshot> RecordCompletedRunAsync(
        string accountId,
        OrganizationRunStatistics run,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(run);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            string accountKey = CreateAccountKey(accountId);
            var lifetime = GetSnapshot(document, accountKey).Lifetime;
            // The run is added whole: one more completed run, its counts on top of the totals,
            // and its completion time as the latest.
            var updated = new OrganizationStatisticsSnapshot(
                new OrganizationLifetimeStatistics(
                    checked(lifetime.CompletedRuns + 1),
                    checked(lifetime.Organized + run.Organized),
                    checked(lifetime.Trashed + run.Trashed),
                    AddCounts(lifetime.DestinationCounts, run.DestinationCounts, sign: 1),
                    run.CompletedAt.ToUniversalTime()),
                run);
            document.Accounts[accountKey] = updated;
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<OrganizationStatisticsSnapshot> UpdateLastCompletedRunAsync(
        string accountId,
        OrganizationRunStatistics correctedRun,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(correctedRun);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            string accountKey = CreateAccountKey(accountId);
            var stored = GetSnapshot(document, accountKey);
            // Only the stored last run can be corrected: the lifetime totals hold its counts, so
            // the difference is taken against it. Another run id means the run was never recorded
            // here (or a later one was).
            if (stored.LastCompletedRun is not { } previousRun || previousRun.RunId != correctedRun.RunId)
            {
                throw new InvalidOperationException(
                    "The corrected run is not the last completed run stored for this account.");
            }

            // Example: a run of Bills=3, Trash=2 corrected to Bills=1, Trash=2, Receipts=2 moves
            // 2 from Bills to Receipts in the lifetime counts; Organized and Trashed are unchanged.
            var lifetime = stored.Lifetime;
            var counts = AddCounts(
                AddCounts(lifetime.DestinationCounts, previousRun.DestinationCounts, sign: -1),
                correctedRun.DestinationCounts,
                sign: 1);
            var updated = new OrganizationStatisticsSnapshot(
                lifetime with
                {
                    Organized = checked(lifetime.Organized - previousRun.Organized + correctedRun.Organized),
                    Trashed = checked(lifetime.Trashed - previousRun.Trashed + correctedRun.Trashed),
                    DestinationCounts = counts
                },
                correctedRun);
            document.Accounts[accountKey] = updated;
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static OrganizationStatisticsSnapshot GetSnapshot(StatisticsDocument document, string accountKey) =>
        document.Accounts.TryGetValue(accountKey, out var snapshot)
            ? snapshot
            : new OrganizationStatisticsSnapshot(OrganizationLifetimeStatistics.Empty, null);

    /// <summary>
    /// Destination names are matched case-insensitively; a destination whose total reaches 0 is
    /// dropped.
    /// </summary>
    private static Dictionary<string, long> AddCounts(
        IReadOnlyDictionary<string, long> totals,
        IReadOnlyDictionary<string, int> runCounts,
        int sign)
    {
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var (destination, count) in totals)
        {
            result.TryGetValue(destination, out long existing);
            result[destination] = checked(existing + count);
        }

        foreach (var (destination, count) in runCounts)
        {
            result.TryGetValue(destination, out long existing);
            long total = checked(existing + sign * (long)count);
            if (total == 0)
            {
                result.Remove(destination);
            }
            else
            {
                result[destination] = total;
            }
        }

        return result;
    }

    /// <summary>
    /// A missing, unreadable or other-version file reads as empty statistics; the next save writes
    /// a fresh file.
    /// </summary>
    private async Task<StatisticsDocument> ReadAsync(CancellationToken cancellationToken)
    {
        var document = await LocalScanCheckpoint.LoadAsync<StatisticsDocument>(_storePath, cancellationToken).ConfigureAwait(false);
        if (document is null || document.Version != CurrentVersion)
        {
            return new StatisticsDocument();
        }

        document.Accounts ??= new Dictionary<string, OrganizationStatisticsSnapshot>(StringComparer.Ordinal);
        return document;
    }

    private Task WriteAsync(StatisticsDocument document, CancellationToken cancellationToken) =>
        LocalScanCheckpoint.SaveAsync(_storePath, document, cancellationToken);

    private static string CreateAccountKey(string accountId) =>
        LocalScanCheckpoint.Hash(accountId.Trim().ToUpperInvariant());
}
