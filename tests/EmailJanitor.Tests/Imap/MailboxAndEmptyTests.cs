/*
 * Tests the organization service's read-only mailbox views and its folder-empty workflow against
 * the shared test server. Each test seeds an account's folders, sometimes changes them through a
 * separate MailKit client, and then wraps one connected session in an ImapOrganizationService. The
 * empty tests call prepare, then empty, then undo, and only the plan id from
 * PrepareFolderEmptyAsync passes between those calls. The last test shows that this id is bound to
 * the account that was connected when the plan was made.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Imap;
using MailKit;
using MimeKit;

namespace EmailJanitor.Tests.Imap;

[Collection(MailServerCollection.Name)]
public sealed class MailboxAndEmptyTests(TestMailServer server)
{
    [Fact]
    public async Task Folders_are_listed_with_their_message_and_unread_counts()
    {
        var account = server.CreateAccount();
        await server.SeedAsync(account, "INBOX", Message("One"), Message("Two"));
        await server.SeedAsync(account, "Projects", Message("Three"));
        // A separate client marks the first Inbox message as Seen, which leaves two messages with
        // one unread. The using block closes this client before the service's own session
        // connects.
        using (var client = await server.OpenClientAsync(account))
        {
            await client.Inbox.OpenAsync(FolderAccess.ReadWrite);
            await client.Inbox.AddFlagsAsync(0, MessageFlags.Seen, true);
        }

        await using var connection = await server.ConnectAsync(account);

        // Keyed by FolderId so that each folder can be looked up directly in the assertions.
        var folders = (await new ImapOrganizationService(connection).GetMailboxFoldersAsync(CancellationToken.None)).ToDictionary(folder => folder.FolderId);

        // The Inbox reports 2 messages and 1 unread because of the Seen flag set above. Projects
        // reports 1 message and 1 unread.
        Assert.Equal(new OrganizationMailboxFolder("INBOX", "Inbox", 2, 1, true), folders["INBOX"]);
        Assert.Equal(new OrganizationMailboxFolder("Projects", "Projects", 1, 1, false), folders["Projects"]);
        // Trash is listed with a count of zero even though nothing was seeded into it.
        Assert.Equal(0, folders["Trash"].MessageCount);
    }

    [Fact]
    public async Task Sixty_messages_read_as_two_pages_newest_first_without_overlap()
    {
        var account = server.CreateAccount();
        // Subjects M00 to M59 are seeded in that order, so a higher number means a later message.
        await server.SeedAsync(account, "Bulk", Enumerable.Range(0, 60).Select(index => Message($"M{index:00}")).ToArray());
        await using var connection = await server.ConnectAsync(account);
        var service = new ImapOrganizationService(connection);

        // Offsets count from the newest message. Offset 0 with size 50 returns M59 down to M10 and
        // a NextOffset of 50. From 50, the second page returns the last 10 messages, M09 to M00,
        // with a NextOffset of 60, which equals the total.
        var first = await service.ReadMailboxFolderAsync("Bulk", 0, 50, CancellationToken.None);
        var second = await service.ReadMailboxFolderAsync("Bulk", first.NextOffset, 50, CancellationToken.None);

        Assert.True(first.IsValid && second.IsValid);
        Assert.Equal((50, 50, 10, 60), (first.Messages.Count, first.NextOffset, second.Messages.Count, second.NextOffset));
        Assert.Equal(("M59", "M10", "M09", "M00"), (first.Messages[0].Subject, first.Messages[^1].Subject, second.Messages[0].Subject, second.Messages[^1].Subject));
        // Sixty distinct UIDs across both pages show that the pages neither overlap nor skip a
        // message.
        Assert.Equal(60, first.Messages.Concat(second.Messages).Select(message => message.MessageUid).Distinct().Count());
    }

    [Fact]
    public async Task A_preview_reads_the_text_body_and_leaves_the_message_unread()
    {
        var account = server.CreateAccount();
        await server.SeedAsync(account, "INBOX", TestMailServer.CreateMessage("a@shop.example", "me@example.com", "Hi", "The text body."));
        await using var connection = await server.ConnectAsync(account);
        var service = new ImapOrganizationService(connection);
        // The UIDVALIDITY and UID are read through a separate client, so the preview call uses
        // real server values.
        var (uidValidity, uid) = await UidValidityAndFirstUidAsync(account, "INBOX");

        var preview = await service.ReadMessagePreviewAsync("INBOX", uidValidity, uid, CancellationToken.None);
        // UIDVALIDITY plus one stands for a folder whose UIDs no longer mean the same messages.
        // The service must fail with InboxChanged instead of reading whatever that UID now points
        // to.
        var changed = await Assert.ThrowsAsync<OrganizationException>(() => service.ReadMessagePreviewAsync("INBOX", uidValidity + 1, uid, CancellationToken.None));

        Assert.Equal("The text body.", preview.BodyText.Trim());
        Assert.Equal(OrganizationFailureKind.InboxChanged, changed.FailureKind);
        // Reading the preview must not set the Seen flag, and the folder listing confirms this.
        Assert.False((await service.ReadMailboxFolderAsync("INBOX", 0, 50, CancellationToken.None)).Messages.Single().IsRead);
    }

    [Fact]
    public async Task A_folder_empties_its_snapshot_into_trash_and_undo_restores_it()
    {
        var account = server.CreateAccount();
        await server.SeedAsync(account, "Old", Message("One"), Message("Two"), Message("Three"));
        await using var connection = await server.ConnectAsync(account);
        var service = new ImapOrganizationService(connection);

        var choices = await service.GetFolderEmptyChoicesAsync(CancellationToken.None);
        var plan = await service.PrepareFolderEmptyAsync("Old", CancellationToken.None);
        // This message arrives after the plan was prepared, so it must stay in Old. The empty
        // moves only the three messages in the plan's snapshot.
        await server.SeedAsync(account, "Old", Message("Late arrival"));
        var emptied = await service.EmptyFolderAsync(plan.PlanId, false, new Recorder<OrganizationMoveProgress>(_ => { }), CancellationToken.None);
        var inTrash = await server.SubjectsAsync(account, "Trash");
        var leftInOld = await server.SubjectsAsync(account, "Old");
        var undone = await service.UndoFolderEmptyAsync(plan.PlanId, new Recorder<OrganizationMoveProgress>(_ => { }), CancellationToken.None);
        // A second undo of the same plan requests nothing, so a plan can be undone only once.
        var again = await service.UndoFolderEmptyAsync(plan.PlanId, new Recorder<OrganizationMoveProgress>(_ => { }), CancellationToken.None);

        Assert.DoesNotContain(choices, folder => folder.FolderId == "Trash");
        Assert.Equal((account.EmailAddress, "Old", 3, false), (plan.AccountEmail, plan.FolderFullName, plan.MessageCount, plan.RequiresProtectedAcknowledgement));
        Assert.True(emptied.Succeeded);
        Assert.Equal(new Dictionary<string, int> { ["Trash"] = 3 }, emptied.DestinationCounts);
        // The expected subject lists are written in alphabetical order.
        Assert.Equal(["One", "Three", "Two"], inTrash);
        Assert.Equal(["Late arrival"], leftInOld);
        // Undo moves all three back and reports them under Old, the folder they came from.
        Assert.Equal((3, 3, 0), (undone.Moved, undone.DestinationCounts["Old"], again.Requested));
        Assert.Equal(["Late arrival", "One", "Three", "Two"], await server.SubjectsAsync(account, "Old"));
        Assert.Empty(await server.SubjectsAsync(account, "Trash"));
    }

    [Fact]
    public async Task A_plan_used_after_switching_to_another_account_is_a_conflict()
    {
        var first = server.CreateAccount();
        var second = server.CreateAccount();
        await server.SeedAsync(first, "Old", Message("One"));
        await server.SeedAsync(second, "Old", Message("Two"));
        await using var connection = await server.ConnectAsync(first);
        var service = new ImapOrganizationService(connection);
        var plan = await service.PrepareFolderEmptyAsync("Old", CancellationToken.None);

        // The switch happens on the connection object that the service already holds, so the
        // service sees the new account only through that shared connection.
        await connection.DisconnectAsync(CancellationToken.None);
        await connection.ConnectAsync(server.Request(second), CancellationToken.None);
        var conflict = await Assert.ThrowsAsync<OrganizationException>(
            () => service.EmptyFolderAsync(plan.PlanId, false, new Recorder<OrganizationMoveProgress>(_ => { }), CancellationToken.None));

        Assert.Equal(OrganizationFailureKind.Conflict, conflict.FailureKind);
        // The conflict is raised before anything moves, so the second account's Old folder still
        // holds its one message.
        Assert.Equal(["Two"], await server.SubjectsAsync(second, "Old"));
    }

    /// <summary>
    /// Dated a day back, so the seeded mail is older than the current day.
    /// </summary>
    private static MimeMessage Message(string subject) =>
        TestMailServer.CreateMessage("a@shop.example", "me@example.com", subject, date: DateTimeOffset.Now.AddDays(-1));

    private async Task<(uint UidValidity, uint Uid)> UidValidityAndFirstUidAsync(TestMailAccount account, string folderName)
    {
        using var client = await server.OpenClientAsync(account);
        var folder = await client.GetFolderAsync(folderName);
        await folder.OpenAsync(FolderAccess.ReadOnly);
        // With one seeded message in the folder, index 0 of the search is that message's UID.
        return (folder.UidValidity, (await folder.SearchAsync(MailKit.Search.SearchQuery.All))[0].Id);
    }
}
