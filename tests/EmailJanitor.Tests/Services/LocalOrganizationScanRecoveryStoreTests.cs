/*
 * Tests the scan recovery store against a temporary data folder. Each test sets XDG_DATA_HOME in
 * its constructor and restores it in Dispose, so the store, and the rule stores behind its
 * fingerprint, resolve their default paths beneath that folder. One test saves a queue checkpoint,
 * reloads it through a fresh store and then damages the file. The other test saves each rule store
 * in turn and expects the settings fingerprint to change. The environment variable is shared by
 * the whole process, so both tests sit in a collection that runs without parallelization.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Tests.Services;

/// <summary>
/// Disabling parallelization keeps other test classes from running while this collection has the
/// process-wide data folder variable pointed at its temporary folder.
/// </summary>
[CollectionDefinition(nameof(ScanRecoveryCollection), DisableParallelization = true)]
public sealed class ScanRecoveryCollection
{
}

/// <summary>
/// The recovery store has no path of its own: it lives under the local application data folder,
/// which these tests point at a temporary folder (XDG_DATA_HOME on Linux) and run alone.
/// </summary>
[Collection(nameof(ScanRecoveryCollection))]
public sealed class LocalOrganizationScanRecoveryStoreTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the folder exists by the time the
    /// variable points at it. xUnit makes a new instance for each test, so each test gets its own
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ej-recovery-").FullName;
    /// <summary>
    /// Captured before the constructor overwrites it. If it is null, Dispose removes the variable
    /// again.
    /// </summary>
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public LocalOrganizationScanRecoveryStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task CheckpointReloadsAndAMissingOrCorruptOneGivesNull()
    {
        // Guards the rest of the test: if the variable had no effect, the checkpoint path would
        // fall outside the temporary folder and the test would stop before writing anything.
        Assert.StartsWith(_folder, LocalScanCheckpoint.DirectoryPath);
        var store = new LocalOrganizationScanRecoveryStore();
        // Nothing has been saved in the fresh folder yet, so loading gives null.
        Assert.Null(await store.LoadAsync(CancellationToken.None));

        var candidate = new OrganizationCandidate
        {
            CandidateId = Guid.NewGuid(),
            AccountId = "alice@example.com",
            FolderFullName = "INBOX",
            FolderUidValidity = 7,
            MessageUid = 42,
            SenderAddress = "billing@power.example",
            Subject = "Your bill",
            ReceivedAt = new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.FromHours(1)),
            ProposedFolder = ProFolder.Bills,
        };
        var custom = ProFolderOption.CreateCustom("Household");
        var review = new OrganizationReviewSnapshot(
            "alice@example.com",
            "alice@example.com",
            new[] { new OrganizationReviewCandidateSnapshot(candidate, ProFolderOption.LockedDefaults.Append(custom).ToArray(), custom, true, true) });
        // Taken from the rule stores as they stand, so the reloaded checkpoint must carry this
        // same value.
        var settings = store.SettingsFingerprint();
        // The queue lists two accounts, and the first is also marked completed. After reloading,
        // only the queue is checked, not the completed list.
        await store.SaveAsync(
            new OrganizationQueueCheckpoint(settings, new[] { "alice@example.com", "bob@example.com" }, new[] { "alice@example.com" }, new[] { review }),
            CancellationToken.None);

        // A new store instance shows that the checkpoint comes back from disk rather than from
        // memory held by the first instance.
        var loaded = await new LocalOrganizationScanRecoveryStore().LoadAsync(CancellationToken.None);
        Assert.NotNull(loaded);
        Assert.Equal(settings, loaded.Settings);
        Assert.Equal(new[] { "alice@example.com", "bob@example.com" }, loaded.Queue);
        var restored = Assert.Single(Assert.Single(loaded.Reviews).Candidates);
        Assert.Equal(candidate, restored.Candidate);
        Assert.Equal(custom, restored.SelectedDestination);
        Assert.Equal(ProFolderOption.LockedDefaults.Append(custom), restored.DestinationOptions);

        // Overwriting the queue file with malformed text must make loading give null instead of
        // throwing.
        await File.WriteAllTextAsync(Path.Combine(LocalScanCheckpoint.DirectoryPath, "queue.dat"), "{ broken");
        Assert.Null(await store.LoadAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData("content rules")]
    [InlineData("daily cutoff")]
    [InlineData("sender memory")]
    [InlineData("trash rules")]
    [InlineData("custom folders")]
    public async Task SavingARuleStoreChangesTheSettingsFingerprint(string store)
    {
        const string account = "alice@example.com";
        var recovery = new LocalOrganizationScanRecoveryStore();
        var before = recovery.SettingsFingerprint();

        // Each rule store is used at its default location, which must be beside the checkpoints.
        await (store switch
        {
            "content rules" => new LocalOrganizationContentRuleStore().SaveAsync(
                account, new[] { new OrganizationContentRule(Guid.NewGuid().ToString("D"), new[] { "invoice" }, "Bills", false) }, CancellationToken.None),
            "daily cutoff" => new LocalOrganizationDailyCutoffStore().SaveAsync(account, new TimeOnly(15, 0), CancellationToken.None),
            "sender memory" => new LocalOrganizationSenderMemoryStore().ApplyAsync(
                account, new[] { OrganizationSenderMemory.CreateTrash(account, "promo@shop.example", "Weekend sale") }, Array.Empty<string>(), CancellationToken.None),
            "trash rules" => new LocalOrganizationTrashRuleStore().ApplyAsync(
                account, new[] { OrganizationTrashRule.Create("promo@shop.example", ProFolder.Spam) }, Array.Empty<OrganizationTrashRule>(), CancellationToken.None),
            _ => new LocalCustomOrganizationFolderStore().SaveAsync(account, new[] { "Household" }, CancellationToken.None),
        });

        // Each row changes exactly one store, so a fingerprint that ignored that store would fail
        // this assertion for that row alone.
        Assert.NotEqual(before, recovery.SettingsFingerprint());
    }
}
