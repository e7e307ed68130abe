/*
 * Runs the IMAP basic-cleaning service against a real test mail server shared through an xUnit
 * collection, with a fresh account per test. SeedAsync fills the Sent folder and the Inbox, then
 * connects the service. ConnectAsync keeps the connection so DisposeAsync closes it after the
 * test. Scan results are checked directly, and a separate read-only client or the server's folder
 * listing shows what changed on the mailbox.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Imap;
using MailKit;
using MimeKit;

namespace EmailJanitor.Tests.Imap;

[Collection(MailServerCollection.Name)]
public sealed class BasicCleaningTests(TestMailServer server) : IAsyncLifetime
{
    /// <summary>
    /// Advertising, newsletters and both other options switched on.
    /// </summary>
    private static readonly BasicScanOptions AllCategories = new(true, true, true, true);
    /// <summary>
    /// Set by ConnectAsync; xUnit makes a new instance per test, so this holds that test's
    /// connection.
    /// </summary>
    private ImapEmailConnection? _connection;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await (_connection?.DisposeAsync() ?? ValueTask.CompletedTask);

    [Fact]
    public async Task Scan_FindsJunk_KeepsPersonalMail_ProtectsSentRecipients_AndChangesNoFlag()
    {
        var (account, service) = await SeedAsync();

        var result = await service.ScanAsync(AllCategories, new Progress<BasicScanProgress>(), CancellationToken.None);

        // Only the four Inbox messages are scanned. The club newsletter is protected because the
        // Sent folder holds a message to its sender.
        Assert.Equal(4, result.Scanned);
        Assert.Equal(1, result.Protected);
        // The message with List-Unsubscribe only is Advertising, and the one that also has List-Id
        // is Newsletter.
        Assert.Equal(
            [("deals@shop.example", BasicJunkCategory.Advertising), ("news@letters.example", BasicJunkCategory.Newsletter)],
            result.Candidates.OrderBy(c => c.SenderAddress).Select(c => (c.SenderAddress, c.Category)));
        using var client = await server.OpenClientAsync(account);
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        var summaries = await client.Inbox.FetchAsync(0, -1, MessageSummaryItems.Flags);
        // Scanning must leave Seen and Deleted unset on every Inbox message; other flags are
        // masked out.
        Assert.All(summaries, m => Assert.Equal(MessageFlags.None, m.Flags!.Value & (MessageFlags.Seen | MessageFlags.Deleted)));
    }

    /// <summary>
    /// Advertising switched off leaves only the newsletter as a candidate.
    /// </summary>
    [Theory]
    [InlineData(false, true, "news@letters.example")]
    public async Task Scan_CategorySwitchedOff_FindsNothingOfIt(bool advertising, bool newsletters, string expectedSender)
    {
        var (_, service) = await SeedAsync();

        var result = await service.ScanAsync(new BasicScanOptions(advertising, newsletters, true, true), new Progress<BasicScanProgress>(), CancellationToken.None);

        Assert.Equal(expectedSender, Assert.Single(result.Candidates).SenderAddress);
    }

    /// <summary>
    /// A LinkedIn sender with a harmless header and no bulk headers is expected to give no
    /// candidate.
    /// </summary>
    [Theory]
    [InlineData("jane@linkedin.com", "X-Note", "personal", null)]
    public async Task Scan_ClassesEachMessageByItsHeaderEvidence(string from, string header, string value, BasicJunkCategory? expected)
    {
        var account = server.CreateAccount();
        var message = TestMailServer.CreateMessage(from, account.EmailAddress, "Hello there");
        message.Headers.Add(header, value);
        await server.SeedAsync(account, "INBOX", message);

        var result = await (await ConnectAsync(account)).ScanAsync(AllCategories, new Progress<BasicScanProgress>(), CancellationToken.None);

        Assert.Equal(expected, result.Candidates.SingleOrDefault()?.Category);
    }

    [Fact]
    public async Task MoveToTrash_MovesExactlyTheChosenMessages()
    {
        var (account, service) = await SeedAsync();
        // The scan's own candidates are the selection, so every found message is moved.
        var selected = (await service.ScanAsync(AllCategories, new Progress<BasicScanProgress>(), CancellationToken.None)).Candidates.ToArray();

        var result = await service.MoveToTrashAsync(selected, new Progress<BasicTrashProgress>(), CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.Equal(selected.Select(c => c.CandidateId).Order(), result.MovedCandidateIds.Order());
        // The protected club news and the personal message stay in the Inbox, and the two
        // candidates land in Trash.
        Assert.Equal(["Club news", "Lunch on Friday?"], await server.SubjectsAsync(account, "INBOX"));
        Assert.Equal(["Summer sale: 40% off", "This week's letter"], await server.SubjectsAsync(account, "Trash"));
    }

    [Fact]
    public async Task MoveToTrash_ChangedUidValidity_GivesInboxChanged_AndMovesNothing()
    {
        var (account, service) = await SeedAsync();
        // Each candidate's UIDVALIDITY is raised by one, so none match the folder the server
        // reports.
        var selected = (await service.ScanAsync(AllCategories, new Progress<BasicScanProgress>(), CancellationToken.None)).Candidates
            .Select(c => c with { FolderUidValidity = c.FolderUidValidity + 1 })
            .ToArray();

        var result = await service.MoveToTrashAsync(selected, new Progress<BasicTrashProgress>(), CancellationToken.None);

        Assert.Equal(BasicCleaningFailureKind.InboxChanged, result.FailureKind);
        Assert.Empty(result.MovedCandidateIds);
        // The failed move must leave all four messages in the Inbox and Trash empty.
        Assert.Equal(4, (await server.SubjectsAsync(account, "INBOX")).Length);
        Assert.Empty(await server.SubjectsAsync(account, "Trash"));
    }

    /// <summary>
    /// An Inbox with an advertisement, a newsletter, a personal message and a newsletter from an
    /// address the user wrote to (in Sent), and the service on a session of that account.
    /// </summary>
    private async Task<(TestMailAccount Account, ImapBasicCleaningService Service)> SeedAsync()
    {
        // Seeding order: the Sent message first, then four Inbox messages.
        var account = server.CreateAccount();
        var me = account.EmailAddress;
        await server.SeedAsync(account, "Sent", TestMailServer.CreateMessage(me, "editor@club.example", "Count me in"));
        // A null list ID gives a message with only List-Unsubscribe, the advertisement case.
        await server.SeedAsync(account, "INBOX", Bulk(TestMailServer.CreateMessage("deals@shop.example", me, "Summer sale: 40% off"), null));
        await server.SeedAsync(account, "INBOX", Bulk(TestMailServer.CreateMessage("news@letters.example", me, "This week's letter"), "<weekly.letters.example>"));
        await server.SeedAsync(account, "INBOX", TestMailServer.CreateMessage("friend@example.org", me, "Lunch on Friday?"));
        await server.SeedAsync(account, "INBOX", Bulk(TestMailServer.CreateMessage("editor@club.example", me, "Club news"), "<news.club.example>"));
        return (account, await ConnectAsync(account));
    }

    /// <summary>
    /// Storing the connection in the field lets DisposeAsync close it.
    /// </summary>
    private async Task<ImapBasicCleaningService> ConnectAsync(TestMailAccount account) =>
        new(_connection = await server.ConnectAsync(account));

    private static MimeMessage Bulk(MimeMessage message, string? listId)
    {
        // Every bulk message gets List-Unsubscribe; List-Id is added only when a list ID is given.
        message.Headers.Add("List-Unsubscribe", "<mailto:unsubscribe@example.com>");
        if (listId is not null)
        {
            message.Headers.Add("List-Id", listId);
        }

        return message;
    }
}
