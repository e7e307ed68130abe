/*
 * Exercises each local settings store by writing through one instance and reading back through
 * another that points at the same file, so every value checked has made a round trip through disk.
 * Most stores key their data by account. The tests write two accounts into one file to show that a
 * later save for one account keeps the other. A final theory points every store at either a
 * missing file or malformed JSON and checks each store's fallback, including the two cases where a
 * damaged file must raise an error instead.
 */
using System.Text.Json;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Tests.Services;

/// <summary>
/// Each test gets its own temporary folder; every store reloads through a new instance.
/// </summary>
public sealed class LocalStoreTests : IDisposable
{
    /// <summary>
    /// Two account IDs shared by the tests, so per-account separation can be checked within one
    /// file.
    /// </summary>
    private const string A = "alice@example.com";
    private const string B = "bob@example.com";
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test writes into its own temporary
    /// folder, which Dispose removes again.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ej-stores-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string PathOf(string name) => Path.Combine(_folder, name);

    [Fact]
    public async Task CustomFoldersReloadPerAccount()
    {
        var path = PathOf("folders.json");
        // The second save goes to the same file from a separate instance, so A's folders survive
        // only if saving one account merges into the existing file.
        await new LocalCustomOrganizationFolderStore(path).SaveAsync(A, new[] { "Travel", "Kids" }, None);
        await new LocalCustomOrganizationFolderStore(path).SaveAsync(B, new[] { "Work" }, None);

        var store = new LocalCustomOrganizationFolderStore(path);
        // The folders were saved as Travel then Kids but are expected back as Kids then Travel, so
        // the loaded names come back sorted.
        Assert.Equal(new[] { "Kids", "Travel" }, await store.LoadAsync(A, None));
        Assert.Equal(new[] { "Work" }, await store.LoadAsync(B, None));
    }

    [Fact]
    public async Task ContentRulesReloadPerAccount()
    {
        var path = PathOf("rules.json");
        var ruleA = new OrganizationContentRule(Guid.NewGuid().ToString("D"), new[] { "invoice", "statement" }, "Bills", false);
        var ruleB = new OrganizationContentRule(Guid.NewGuid().ToString("D"), new[] { "match report" }, "Club", true);
        await new LocalOrganizationContentRuleStore(path).SaveAsync(A, new[] { ruleA }, None);
        await new LocalOrganizationContentRuleStore(path).SaveAsync(B, new[] { ruleB }, None);

        var store = new LocalOrganizationContentRuleStore(path);
        var loadedA = Assert.Single(await store.LoadAsync(A, None));
        var loadedB = Assert.Single(await store.LoadAsync(B, None));
        // Comparing tuples checks the ID, destination name and custom flag in one assertion. The
        // match terms are a sequence, so they are compared separately.
        Assert.Equal((ruleA.RuleId, "Bills", false), (loadedA.RuleId, loadedA.DestinationName, loadedA.DestinationIsCustom));
        Assert.Equal(ruleA.MatchTerms, loadedA.MatchTerms);
        Assert.Equal((ruleB.RuleId, "Club", true), (loadedB.RuleId, loadedB.DestinationName, loadedB.DestinationIsCustom));
    }

    [Fact]
    public async Task TrashRulesAddAndRemoveInOneCall()
    {
        var path = PathOf("trash.json");
        var spam = OrganizationTrashRule.Create("promo@shop.example", ProFolder.Spam);
        var updates = OrganizationTrashRule.Create("deals@shop.example", ProFolder.Updates);
        var bills = OrganizationTrashRule.Create("Billing@Power.Example", ProFolder.Bills);
        await new LocalOrganizationTrashRuleStore(path).ApplyAsync(A, new[] { spam, updates }, Array.Empty<OrganizationTrashRule>(), None);
        await new LocalOrganizationTrashRuleStore(path).ApplyAsync(B, new[] { spam }, Array.Empty<OrganizationTrashRule>(), None);
        // This one call for A both adds the bills rule and removes the spam rule, while B's own
        // copy of the spam rule must stay in place.
        await new LocalOrganizationTrashRuleStore(path).ApplyAsync(A, new[] { bills }, new[] { spam }, None);

        var store = new LocalOrganizationTrashRuleStore(path);
        // SetEquals ignores order, so the test fixes only which rules remain. The bills rule was
        // created with a mixed-case sender address.
        Assert.True((await store.LoadAsync(A, None)).SetEquals(new[] { updates, bills }));
        Assert.True((await store.LoadAsync(B, None)).SetEquals(new[] { spam }));
    }

    [Fact]
    public async Task SenderMemoryReloadsPerAccountAndRemovesByKey()
    {
        var path = PathOf("memory.json");
        var bills = OrganizationSenderMemory.CreateSystemFolder(A, "billing@power.example", "Your electricity bill is ready to view", ProFolder.Bills);
        var trash = OrganizationSenderMemory.CreateTrash(A, "promo@shop.example", "Weekend sale on garden furniture");
        var club = OrganizationSenderMemory.CreateCustomFolder(B, "news@club.example", "Club weekly news and fixtures", "Club");
        await new LocalOrganizationSenderMemoryStore(path).ApplyAsync(A, new[] { bills, trash }, Array.Empty<string>(), None);
        await new LocalOrganizationSenderMemoryStore(path).ApplyAsync(B, new[] { club }, Array.Empty<string>(), None);
        // Removal goes by memory key alone, with nothing added, which leaves only the bills entry
        // for A.
        await new LocalOrganizationSenderMemoryStore(path).ApplyAsync(A, Array.Empty<OrganizationSenderMemory>(), new[] { trash.MemoryKey }, None);

        var store = new LocalOrganizationSenderMemoryStore(path);
        var loadedA = Assert.Single(await store.LoadAsync(A, None));
        var loadedB = Assert.Single(await store.LoadAsync(B, None));
        // The destination identity joins the kind of destination and its name: system:Bills for a
        // built-in folder and custom:Club for a custom one.
        Assert.Equal((bills.MemoryKey, "system:Bills"), (loadedA.Key, loadedA.Value.DestinationIdentity));
        Assert.Equal((club.MemoryKey, "custom:Club"), (loadedB.Key, loadedB.Value.DestinationIdentity));
    }

    [Fact]
    public async Task FirstRunNoticeIsPerAccount()
    {
        var path = PathOf("notice.json");
        await new LocalOrganizationFirstRunNoticeStore(path).MarkShownAsync(A, None);

        var store = new LocalOrganizationFirstRunNoticeStore(path);
        // The query adds spaces and changes case, so the store is expected to trim account IDs and
        // compare them without regard to case.
        Assert.True(await store.HasBeenShownAsync(" ALICE@example.com ", None));
        Assert.False(await store.HasBeenShownAsync(B, None));
    }

    [Fact]
    public async Task DailyCutoffReloadsPerAccount()
    {
        var path = PathOf("cutoff.json");
        await new LocalOrganizationDailyCutoffStore(path).SaveAsync(A, new TimeOnly(18, 30, 45), None);
        await new LocalOrganizationDailyCutoffStore(path).SaveAsync(B, new TimeOnly(7, 15), None);

        var store = new LocalOrganizationDailyCutoffStore(path);
        // Saved with 45 seconds but read back as 18:30, so only hours and minutes are kept.
        Assert.Equal(new TimeOnly(18, 30), await store.LoadAsync(A, None));
        Assert.Equal(new TimeOnly(7, 15), await store.LoadAsync(B, None));
        // An account that was never saved gets the store's default cutoff.
        Assert.Equal(store.DefaultCutoff, await store.LoadAsync("carol@example.com", None));
    }

    [Fact]
    public async Task DailyScheduleReloadsPerAccount()
    {
        var path = PathOf("schedule.json");
        var saved = new OrganizationDailyScheduleSettings(true, new TimeOnly(6, 45), true, new DateOnly(2025, 3, 1));
        await new LocalOrganizationDailyScheduleStore(path).SaveAsync(A, saved, None);

        var store = new LocalOrganizationDailyScheduleStore(path);
        // The whole settings record, including the last attempt date, must come back equal.
        Assert.Equal(saved, await store.LoadAsync(A, None));
        // An account with nothing saved gets the store's default settings.
        Assert.Equal(store.DefaultSettings, await store.LoadAsync(B, None));
    }

    [Fact]
    public async Task JunkSenderExclusionsReloadPerAccount()
    {
        var path = PathOf("junk.json");
        await new LocalJunkSenderExclusionStore(path).ExcludeAsync(A, "Promo@Shop.Example", None);
        await new LocalJunkSenderExclusionStore(path).ExcludeAsync(B, "news@club.example", None);

        var store = new LocalJunkSenderExclusionStore(path);
        // Comparing without case lets the store keep the address either as given or lowered, and
        // both pass.
        Assert.Equal("promo@shop.example", Assert.Single(await store.LoadAsync(A, None)), ignoreCase: true);
        Assert.Equal("news@club.example", Assert.Single(await store.LoadAsync(B, None)), ignoreCase: true);
    }

    [Fact]
    public async Task AccountSelectionReloadsPerAccount()
    {
        var path = PathOf("selection.json");
        await new LocalOrganizationAccountSelectionStore(path).SetIncludedAsync(A, false, None);

        var store = new LocalOrganizationAccountSelectionStore(path);
        Assert.False(await store.IsIncludedAsync(A, None));
        // An account with no saved choice counts as included.
        Assert.True(await store.IsIncludedAsync(B, None));
    }

    [Fact]
    public async Task UiPreferencesReload()
    {
        var path = PathOf("ui.json");
        var document = UiPreferencesDocument.CreateDefault();
        document.DenseReviewRows = true;
        document.LastNavigationSection = "Organization";
        document.OrganizationReviewSort.PrimaryColumnKey = ReviewSortColumns.Subject;
        await new LocalUiPreferencesStore(path).SaveAsync(document, None);

        var loaded = await new LocalUiPreferencesStore(path).LoadAsync(None);
        // Serializing both sides compares every public property without relying on the document
        // type's own equality.
        Assert.Equal(JsonSerializer.Serialize(document), JsonSerializer.Serialize(loaded));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MissingOrCorruptFilesGiveEachStoreItsFallback(bool corrupt)
    {
        // Leaves the file missing when corrupt is false. Otherwise it writes JSON that opens with
        // a version and an accounts array and then breaks off, so parsing fails partway through.
        string Prepare(string name)
        {
            var path = PathOf(name);
            if (corrupt)
            {
                File.WriteAllText(path, "{ \"Version\": 1, \"Accounts\": [ broken");
            }

            return path;
        }

        Assert.Empty(await new LocalCustomOrganizationFolderStore(Prepare("folders.json")).LoadAsync(A, None));
        Assert.Empty(await new LocalOrganizationTrashRuleStore(Prepare("trash.json")).LoadAsync(A, None));
        Assert.Empty(await new LocalOrganizationSenderMemoryStore(Prepare("memory.json")).LoadAsync(A, None));
        Assert.False(await new LocalOrganizationFirstRunNoticeStore(Prepare("notice.json")).HasBeenShownAsync(A, None));
        var cutoff = new LocalOrganizationDailyCutoffStore(Prepare("cutoff.json"));
        Assert.Equal(cutoff.DefaultCutoff, await cutoff.LoadAsync(A, None));
        var schedule = new LocalOrganizationDailyScheduleStore(Prepare("schedule.json"));
        Assert.Equal(schedule.DefaultSettings, await schedule.LoadAsync(A, None));
        Assert.Empty(await new LocalJunkSenderExclusionStore(Prepare("junk.json")).LoadAsync(A, None));
        // Account selection falls back to included, whereas the notice store falls back to not
        // shown.
        Assert.True(await new LocalOrganizationAccountSelectionStore(Prepare("selection.json")).IsIncludedAsync(A, None));
        var ui = await new LocalUiPreferencesStore(Prepare("ui.json")).LoadAsync(None);
        // The default UI document sorts reviews by date.
        Assert.Equal(ReviewSortColumns.Date, ui.OrganizationReviewSort.PrimaryColumnKey);

        // Damaged content rules must not be replaced by an empty set, so that store refuses them.
        var rules = new LocalOrganizationContentRuleStore(Prepare("rules.json"));
        if (corrupt)
        {
            // ThrowsAsync requires this exact type, so a raw JSON parse error escaping the store
            // would fail the test.
            await Assert.ThrowsAsync<InvalidDataException>(() => rules.LoadAsync(A, None));
        }
        else
        {
            Assert.Empty(await rules.LoadAsync(A, None));
        }

        // Nor may adding a junk exclusion rewrite a file it could not read.
        if (corrupt)
        {
            var junkPath = PathOf("junk.json");
            // ThrowsAnyAsync also accepts types derived from JsonException. The read-back that
            // follows checks that the malformed text is still in the file.
            await Assert.ThrowsAnyAsync<JsonException>(() => new LocalJunkSenderExclusionStore(junkPath).ExcludeAsync(A, "promo@shop.example", None));
            Assert.Contains("broken", File.ReadAllText(junkPath));
        }
    }
}
