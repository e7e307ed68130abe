/*
 * Tests the per-account organization statistics store through its JSON file. Runs are recorded for
 * two accounts, the last run of one is corrected, and a second store instance reloads the file.
 * The test checks that lifetime totals, destination counts and the last run reflect the
 * correction. A further test checks that a correction not aimed at the stored last run is refused
 * and changes nothing.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Tests.Local;

public sealed class LocalOrganizationStatisticsStoreTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), $"ej-stats-{Guid.NewGuid():N}");

    private string StorePath => Path.Combine(_directory, "organization-statistics.json");

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    [Fact]
    public async Task RecordsRunsAndAnUndoCorrectionPerAccountAcrossAReload()
    {
        // Both tests use the same file path; the folder is removed in Dispose.
        var store = new LocalOrganizationStatisticsStore(StorePath);
        var first = Run(("Bills", 3), ("Trash", 2));
        // Organized 5 and trashed 0, against 5 and 2 for the first run.
        var second = Run(("bills", 1), ("Receipts", 4));
        await store.RecordCompletedRunAsync("a@example.com", first, CancellationToken.None);
        await store.RecordCompletedRunAsync("A@Example.com ", second, CancellationToken.None);
        await store.RecordCompletedRunAsync("b@example.com", Run(("Trash", 5)), CancellationToken.None);

        // Undo of 3 Receipts messages from the second run.
        var corrected = second with
        {
            Organized = 2,
            DestinationCounts = new Dictionary<string, int> { ["bills"] = 1, ["Receipts"] = 1 }
        };
        // Lifetime organized goes from 10 to 7, because this run's 5 is replaced by 2.
        var returned = await store.UpdateLastCompletedRunAsync("a@example.com", corrected, CancellationToken.None);

        // A new instance proves the corrected totals were written to disk, not just held in
        // memory.
        var reloaded = new LocalOrganizationStatisticsStore(StorePath);
        var a = await reloaded.LoadAsync("a@example.com", CancellationToken.None);
        var b = await reloaded.LoadAsync("b@example.com", CancellationToken.None);
        // The statistics returned by the update match what a reload sees.
        Assert.Equal(returned.Lifetime.Organized, a.Lifetime.Organized);
        // Two runs; organized 5 + 2 = 7; trashed stays 2, because the corrected run keeps its zero
        // Trash count.
        Assert.Equal((2L, 7L, 2L), (a.Lifetime.CompletedRuns, a.Lifetime.Organized, a.Lifetime.Trashed));
        // "bills" folds into the first-seen "Bills" key, giving 3 + 1 = 4, and Receipts drops to
        // the corrected 1.
        Assert.Equal(
            new Dictionary<string, long> { ["Bills"] = 4, ["Trash"] = 2, ["Receipts"] = 1 },
            a.Lifetime.DestinationCounts.ToDictionary(pair => pair.Key, pair => pair.Value));
        // The `with` copy keeps the second run's RunId, so the correction replaced that run in
        // place.
        Assert.Equal(corrected.RunId, a.LastCompletedRun!.RunId);
        Assert.Equal(2, a.LastCompletedRun.Organized);
        // Account b is unaffected: one run with 5 organized, all of them to Trash.
        Assert.Equal((1L, 5L, 5L), (b.Lifetime.CompletedRuns, b.Lifetime.Organized, b.Lifetime.Trashed));
        Assert.Equal(5, b.LastCompletedRun!.DestinationCounts["Trash"]);
    }

    [Fact]
    public async Task RefusesToCorrectARunThatIsNotTheStoredLastRun()
    {
        var store = new LocalOrganizationStatisticsStore(StorePath);
        await store.RecordCompletedRunAsync("a@example.com", Run(("Bills", 1)), CancellationToken.None);

        // The helper makes a new Guid each call, so this run's id never matches the stored run.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            store.UpdateLastCompletedRunAsync("a@example.com", Run(("Bills", 1)), CancellationToken.None));
        // An account with no stored run has nothing to correct, so this also throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            store.UpdateLastCompletedRunAsync("b@example.com", Run(("Bills", 1)), CancellationToken.None));
        // Both refusals left the stored total at 1.
        Assert.Equal(1L, (await store.LoadAsync("a@example.com", CancellationToken.None)).Lifetime.Organized);
    }

    /// <summary>
    /// Organized is the sum of all counts and is passed twice; trashed counts only the Trash
    /// destination. For example, (Bills 3, Trash 2) gives 5, 5 and 2.
    /// </summary>
    private static OrganizationRunStatistics Run(params (string Destination, int Count)[] counts)
    {
        int organized = counts.Sum(count => count.Count);
        int trashed = counts.Where(count => count.Destination == "Trash").Sum(count => count.Count);
        return new OrganizationRunStatistics(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            organized,
            organized,
            trashed,
            counts.ToDictionary(count => count.Destination, count => count.Count),
            OrganizationInboxRemainderSummary.None);
    }
}
