/*
 * Tests the organization scan: what it proposes for each message, which folders it reads, and that
 * it leaves the mailbox unchanged. It also covers the spam-trash preparation and the classifier on
 * its own. Tests seed messages with the Message helper, which dates them two days back unless told
 * otherwise and can add raw headers, and then run ScanAsync, which opens and disposes its own
 * session for each call. CutoffAnHourAgo is internal so that the move tests use the same
 * current-day boundary.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Imap;
using MailKit;
using MimeKit;

namespace EmailJanitor.Tests.Imap;

[Collection(MailServerCollection.Name)]
public sealed class OrganizationScanTests(TestMailServer server)
{
    private static readonly DateTimeOffset Earlier = DateTimeOffset.Now.AddDays(-2);

    [Fact]
    public async Task Scan_proposes_a_destination_for_each_inbox_message_and_changes_nothing()
    {
        var account = server.CreateAccount();
        var me = account.EmailAddress;
        // The account sends a message to the friend from its Sent folder. The friend's Inbox
        // message is later expected to be protected with PROTECTED_SENDER.
        await server.SeedAsync(account, "Sent", Message(me, "Lunch", to: "friend@people.example"));
        await server.SeedAsync(
            account,
            "INBOX",
            Message("billing@email.verizon.com", "Your bill is ready", "Amount due: $84.20. Payment due by Jun 12. AutoPay is on."),
            Message("orders@shop.example", "Your receipt from Shop"),
            Message("no-reply@accounts.example", "Security alert: new sign-in"),
            Message("ship@carrier.example", "Your package has shipped"),
            Message("friend@people.example", "Lunch on Friday?"),
            Message("news@deals.example", "Spring sale: 40% off", headers: [("List-Unsubscribe", "<mailto:u@deals.example>")]),
            Message("club@garden.example", "Meeting minutes", "Please see the tulip report."),
            Message("support@bank.example", "Statement", headers: [("Authentication-Results", "mx.example; dmarc=fail header.from=bank.example")]),
            Message("stranger@somewhere.example", "Hello there"),
            Message(me, "Note to self"),
            Message("late@people.example", "Tonight's plan", received: DateTimeOffset.Now));
        // The UIDVALIDITY, UIDs and flags are captured here and compared at the end, which shows
        // the scan changed nothing, not even the Seen flags.
        var uidsBefore = await ReadInboxAsync(account);
        // Rule r1 sends any message whose content contains "tulip" to Receipts.
        var rules = new[] { new OrganizationContentRule("r1", ["tulip"], "Receipts", false) };
        var phases = new List<OrganizationScanPhase>();

        var result = await ScanAsync(account, new OrganizationScanOptions(CutoffAnHourAgo(), rules, true), new Recorder<OrganizationScanProgress>(p => phases.Add(p.Phase)));

        var bySubject = result.Candidates.ToDictionary(candidate => candidate.Subject);
        // Eleven messages are scanned but only nine become candidates. The note to self and the
        // message received now are left out.
        Assert.Equal(9, bySubject.Count);
        AssertProposal(bySubject["Your bill is ready"], "bill", ProFolder.Bills);
        Assert.Equal(("Verizon", 84.20m, "Jun 12", true), (bySubject["Your bill is ready"].CompanyLabel, bySubject["Your bill is ready"].Amount, bySubject["Your bill is ready"].DueDate, bySubject["Your bill is ready"].AutoPay));
        AssertProposal(bySubject["Your receipt from Shop"], "receipt", ProFolder.Receipts);
        AssertProposal(bySubject["Security alert: new sign-in"], "security", ProFolder.Updates);
        AssertProposal(bySubject["Your package has shipped"], "update", ProFolder.Updates);
        var friend = bySubject["Lunch on Friday?"];
        Assert.Equal(("PROTECTED_SENDER", "protected", true), (friend.ClassificationReason, friend.ClassificationIntent, friend.WasContactProtected));
        var advertisement = bySubject["Spring sale: 40% off"];
        Assert.Equal((true, BasicJunkCategory.Advertising), (advertisement.IsTrashRecommendation, advertisement.JunkCategory));
        var ruled = bySubject["Meeting minutes"];
        Assert.Equal((true, "tulip", "Receipts", ProFolder.Receipts), (ruled.WasContentRuleApplied, ruled.ContentRuleMatch, ruled.ContentRuleDestinationName, ruled.ProposedFolder));
        Assert.True(bySubject["Statement"].DmarcFailed);
        var uncertain = bySubject["Hello there"];
        // A stranger's plain greeting matches no earlier rule, so the test checks the step number
        // and reason at which it lands.
        Assert.Equal((14, "UNCERTAIN_REVIEW_REQUIRED"), (uncertain.ClassificationStep, uncertain.ClassificationReason));
        Assert.All(result.Candidates, candidate => Assert.Equal(
            (me, "INBOX", uidsBefore.UidValidity, false),
            (candidate.AccountId, candidate.FolderFullName, candidate.FolderUidValidity, candidate.IsSupplementalSource)));
        // Of the 11 scanned messages, 1 is protected, 1 is proposed as junk and 1 is held as
        // current-day mail.
        Assert.Equal((11, 1, 1, 1), (result.Scanned, result.Protected, result.JunkProposed, result.CurrentDayProtected));

        var remainder = result.InboxRemainder!;
        // All 11 are still on the server. 1 is current-day, 9 are left unselected because the scan
        // moved nothing, and 1 is counted as other.
        Assert.Equal((11, 1, 9, 1), (remainder.ServerVisibleRemaining, remainder.CurrentDayProtected, remainder.LeftUnselected, remainder.OtherFromOriginalSnapshot));
        Assert.Equal(OrganizationInboxRemainderReason.ReceivedAfterCutoff, remainder.Messages!.Single(m => m.Subject == "Tonight's plan").Reason);
        Assert.Equal(OrganizationInboxRemainderReason.Excluded, remainder.Messages!.Single(m => m.Subject == "Note to self").Reason);
        // Distinct keeps each phase at its first report, so this checks the order in which the
        // phases begin.
        Assert.Equal(
            [OrganizationScanPhase.AccountOperation, OrganizationScanPhase.SenderProtection, OrganizationScanPhase.SentMailCheck,
             OrganizationScanPhase.FetchingHeaders, OrganizationScanPhase.ReadingContent, OrganizationScanPhase.InboxClassification],
            phases.Distinct());
        Assert.Equal(uidsBefore, await ReadInboxAsync(account));
    }

    [Fact]
    public async Task Other_received_folders_are_scanned_only_when_asked_and_destinations_are_left_out()
    {
        var account = server.CreateAccount();
        await server.SeedAsync(account, "Old/Shopping", Message("orders@shop.example", "Your receipt from Shop"));
        await server.SeedAsync(account, "Bills", Message("billing@verizon.com", "Your bill is ready"));
        // Bills is a built-in destination and Projects is named as a known destination, so neither
        // is scanned. That leaves Old/Shopping as the only other folder.
        await server.SeedAsync(account, "Projects", Message("billing@verizon.com", "Your bill is ready"));

        // With nothing in the Inbox and other folders off, the scan finds no candidates.
        var inboxOnly = await ScanAsync(account, new OrganizationScanOptions(OrganizationScanOptions.DisabledDailyCutoff, [], false));
        var withOthers = await ScanAsync(account, new OrganizationScanOptions(
            OrganizationScanOptions.DisabledDailyCutoff, [], false, KnownDestinationFolders: ["Projects"], IncludeOtherFolders: true));

        Assert.Empty(inboxOnly.Candidates);
        var candidate = Assert.Single(withOthers.Candidates);
        // A message from a folder other than the Inbox is marked as a supplemental source.
        Assert.Equal(("Old/Shopping", true, ProFolder.Receipts), (candidate.FolderFullName, candidate.IsSupplementalSource, candidate.ProposedFolder));
    }

    [Fact]
    public async Task Spam_preparation_proposes_the_spam_messages_for_trash()
    {
        var account = server.CreateAccount();
        await server.SeedAsync(
            account,
            "Junk",
            Message("prize@lottery.example", "You won"),
            Message("pills@cheap.example", "Cheap pills"),
            Message("late@spam.example", "Arrived just now", received: DateTimeOffset.Now));
        // An Inbox copy with the same sender and subject shows that the spam preparation reads
        // only the Junk folder.
        await server.SeedAsync(account, "INBOX", Message("prize@lottery.example", "You won"));
        await using var connection = await server.ConnectAsync(account);

        var plan = await new ImapOrganizationService(connection).PrepareSpamTrashAsync(
            new OrganizationScanOptions(CutoffAnHourAgo(), [], true), CancellationToken.None);

        // Only the two older Junk messages are proposed. The one received now is held back, and
        // the Inbox copy is not included.
        Assert.Equal(["Cheap pills", "You won"], plan.Candidates.Select(candidate => candidate.Subject).Order());
        Assert.All(plan.Candidates, candidate => Assert.Equal(
            ("Junk", true, true, true),
            (candidate.FolderFullName, candidate.IsTrashRecommendation, candidate.IsSpamCleanup, candidate.IsSupplementalSource)));
    }

    [Fact]
    public async Task A_scan_without_a_live_session_fails_before_reading_anything()
    {
        var account = server.CreateAccount();
        await using var connection = new ImapEmailConnection(new EmailProviderResolver());
        var service = new ImapOrganizationService(connection);
        var options = new OrganizationScanOptions(OrganizationScanOptions.DefaultDailyCutoff, [], false);

        // Before any connect, the scan fails with Disconnected.
        var never = await Assert.ThrowsAsync<OrganizationException>(() => service.ScanForOrganizationAsync(options, new Recorder<OrganizationScanProgress>(_ => { }), CancellationToken.None));
        await connection.ConnectAsync(server.Request(account), CancellationToken.None);
        // Closing the raw client directly leaves the connection still holding a session whose link
        // is down.
        await connection.Client!.DisconnectAsync(false);
        var dropped = await Assert.ThrowsAsync<OrganizationException>(() => service.ScanForOrganizationAsync(options, new Recorder<OrganizationScanProgress>(_ => { }), CancellationToken.None));

        // A dropped link reports NetworkFailure, which tells it apart from never having connected.
        Assert.Equal((OrganizationFailureKind.Disconnected, OrganizationFailureKind.NetworkFailure), (never.FailureKind, dropped.FailureKind));
    }

    /// <summary>
    /// With protectedSender true, the invoice and sale subjects are still filed at steps 6 and 9.
    /// So the rule that takes a message first wins over sender protection.
    /// </summary>
    [Theory]
    [InlineData("Your receipt and invoice", false, false, false, 5, ProFolder.Receipts)]
    [InlineData("Invoice 1234", true, false, false, 6, ProFolder.Bills)]
    [InlineData("Big sale today", true, false, false, 9, ProFolder.Updates)]
    public void The_first_rule_that_takes_a_message_decides(
        string subject, bool protectedSender, bool spamVerdict, bool flagged, int step, ProFolder? folder)
    {
        var classification = OrganizationMessageClassifier.Classify(new OrganizationMessageFacts(
            "Sender", "sender@example.com", subject, string.Empty, flagged, spamVerdict, false, false, false, false, protectedSender));

        // IsTrash is expected to be true exactly when no folder is proposed. None of these cases
        // proposes trash.
        Assert.Equal((step, folder, folder is null), (classification.Step, classification.Folder, classification.IsTrash));
    }

    private static void AssertProposal(OrganizationCandidate candidate, string intent, ProFolder folder) =>
        Assert.Equal((intent, folder, false), (candidate.ClassificationIntent, candidate.ProposedFolder, candidate.IsTrashRecommendation));

    /// <summary>
    /// A cutoff an hour ago, so mail received now is current-day mail and mail from two days ago
    /// is not.
    /// </summary>
    internal static TimeOnly CutoffAnHourAgo()
    {
        // For example, at 10:30 the cutoff is 09:30. At 01:00 the hour-ago time would be 00:00,
        // and the next line turns it into 00:01.
        var cutoff = TimeOnly.FromDateTime(DateTime.Now.AddHours(-1));
        return cutoff.Hour == 0 && cutoff.Minute == 0 ? new TimeOnly(0, 1) : cutoff;
    }

    private static MimeMessage Message(
        string from,
        string subject,
        string body = "Hello.",
        DateTimeOffset? received = null,
        string to = "me@example.com",
        (string Name, string Value)[]? headers = null)
    {
        var message = TestMailServer.CreateMessage(from, to, subject, body, received ?? Earlier);
        // With no headers given, the loop runs over an empty array and adds nothing.
        foreach (var (name, value) in headers ?? [])
        {
            message.Headers.Add(name, value);
        }

        return message;
    }

    /// <summary>
    /// The Inbox's UIDVALIDITY and each message's UID and flags.
    /// </summary>
    private async Task<(uint UidValidity, string Messages)> ReadInboxAsync(TestMailAccount account)
    {
        using var client = await server.OpenClientAsync(account);
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        // Fetches from index 0 to -1, the end of the folder, so every Inbox message is included.
        var summaries = await client.Inbox.FetchAsync(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags);
        // Joins each UID with its flags into one string, so a single equality check catches any
        // change in UIDs or flags.
        return (client.Inbox.UidValidity, string.Join(",", summaries.Select(summary => $"{summary.UniqueId}:{summary.Flags}")));
    }

    private async Task<OrganizationScanResult> ScanAsync(
        TestMailAccount account,
        OrganizationScanOptions options,
        IProgress<OrganizationScanProgress>? progress = null)
    {
        // Each scan gets its own session, which is disposed when the scan returns.
        await using var connection = await server.ConnectAsync(account);
        return await new ImapOrganizationService(connection).ScanForOrganizationAsync(
            options, progress ?? new Recorder<OrganizationScanProgress>(_ => { }), CancellationToken.None);
    }
}
