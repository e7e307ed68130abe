/*
 * Tests the organization service's move pipeline, custom-folder removal and legacy-folder cleanup
 * on the shared test server. Most tests seed the Inbox and call ScanAsync, which returns the
 * scan's candidates keyed by subject, so the subjects seeded in each test must be unique. They
 * then build move requests with To or Restore, pass them to OrganizeAsync, and check the result by
 * reading the server's folders back through a separate client. Undo and refile also go through
 * OrganizeAsync, using candidates rebuilt from earlier move receipts.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Imap;
using MailKit;
using MimeKit;

namespace EmailJanitor.Tests.Imap;

[Collection(MailServerCollection.Name)]
public sealed class OrganizationMoveTests(TestMailServer server)
{
    /// <summary>
    /// Two days back, which is before the cutoff that ScanAsync uses, so seeded mail does not count
    /// as current-day mail.
    /// </summary>
    private static readonly DateTimeOffset Earlier = DateTimeOffset.Now.AddDays(-2);

    [Fact]
    public async Task Organize_moves_verified_copies_into_created_destinations_and_returns_a_receipt_each()
    {
        var account = server.CreateAccount();
        await server.SeedAsync(account, "INBOX", Message("billing@verizon.com", "Bill one"), Message("billing@verizon.com", "Bill two"),
            Message("team@projects.example", "Plan"), Message("friend@people.example", "Stays"), Message("mcinfo@ups.com", "Arrives today", DateTimeOffset.Now));
        await using var connection = await server.ConnectAsync(account);
        var service = new ImapOrganizationService(connection);
        var candidates = await ScanAsync(service);
        var reports = new List<OrganizationMoveProgress>();

        // Three requests go to two destinations: two to the built-in Bills folder and one to a
        // custom Projects folder that was never seeded.
        var result = await service.OrganizeAsync(
            [To(candidates["Bill one"], ProFolder.Bills), To(candidates["Bill two"], ProFolder.Bills), To(candidates["Plan"], "Projects")],
            new Recorder<OrganizationMoveProgress>(reports.Add),
            CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.Equal((3, 3, 0), (result.Requested, result.Moved, result.Skipped));
        // DestinationCounts is keyed by folder display name and counts only moved messages.
        Assert.Equal(new Dictionary<string, int> { ["Bills"] = 2, ["Projects"] = 1 }, result.DestinationCounts);
        // Each of the three receipts must be valid and must name a candidate that is in
        // MovedCandidateIds.
        Assert.Equal(3, result.VerifiedMoves!.Count(receipt => receipt.IsValid && result.MovedCandidateIds.Contains(receipt.CandidateId)));
        Assert.Equal(["Arrives today", "Stays"], await server.SubjectsAsync(account, "INBOX"));
        var remainder = result.InboxRemainder!;
        // Two messages remain: one protected as current-day mail and one that was scanned but not
        // requested.
        Assert.Equal((2, 1, 1), (remainder.ServerVisibleRemaining, remainder.CurrentDayProtected, remainder.LeftUnselected));
        // At least one progress report in the Verifying state must count all three moves as
        // verified.
        Assert.Contains(reports, report => report.State == OrganizationMoveProgressState.Verifying && report.EffectiveVerified == 3);
        using var client = await server.OpenClientAsync(account);
        // Each receipt's destination UIDVALIDITY and UID fetch the copy directly. This shows that
        // the receipt points at a real message with the same subject and body.
        foreach (var receipt in result.VerifiedMoves!)
        {
            var folder = await client.GetFolderAsync(receipt.DestinationFolderFullName);
            await folder.OpenAsync(FolderAccess.ReadOnly);
            var copy = await folder.GetMessageAsync(new UniqueId(receipt.DestinationUidValidity, receipt.DestinationMessageUid));
            Assert.Equal((receipt.Subject, "Hello."), (copy.Subject, copy.TextBody!.Trim()));
        }
    }

    [Fact]
    public async Task Undo_and_refile_move_receipts_through_the_same_pipeline()
    {
        var account = server.CreateAccount();
        await server.SeedAsync(account, "INBOX", Message("a@shop.example", "One"), Message("b@shop.example", "Two"), Message("c@shop.example", "Three"));
        await using var connection = await server.ConnectAsync(account);
        var service = new ImapOrganizationService(connection);
        var candidates = await ScanAsync(service);
        // Every scanned candidate is filed into Receipts first, which gives the undo and refile
        // steps a receipt for each message.
        var organized = await service.OrganizeAsync(
            candidates.Values.Select(candidate => To(candidate, ProFolder.Receipts)).ToArray(), new Recorder<OrganizationMoveProgress>(_ => { }), CancellationToken.None);
        var receipts = organized.VerifiedMoves!.ToDictionary(receipt => receipt.Subject);

        // Restore rebuilds each candidate from its current location in Receipts and targets INBOX
        // under the display name "Inbox", which is the key in the undo's DestinationCounts.
        var undo = await service.OrganizeAsync(
            [Restore(receipts["One"]), Restore(receipts["Two"])], new Recorder<OrganizationMoveProgress>(_ => { }), CancellationToken.None);
        // The refile passes no built-in folder and a custom name instead. Its receipt keeps the
        // original CandidateId, so one message can be traced across several moves.
        var refile = await service.OrganizeAsync(
            [new OrganizationMoveRequest(receipts["Three"].CreateCurrentSourceCandidate(), null, "Projects", false)], new Recorder<OrganizationMoveProgress>(_ => { }), CancellationToken.None);

        Assert.True(undo.Succeeded && refile.Succeeded);
        Assert.Equal(new Dictionary<string, int> { ["Inbox"] = 2 }, undo.DestinationCounts);
        Assert.Equal(["One", "Two"], await server.SubjectsAsync(account, "INBOX"));
        Assert.Equal(["Three"], await server.SubjectsAsync(account, "Projects"));
        Assert.Empty(await server.SubjectsAsync(account, "Receipts"));
        Assert.Equal(receipts["Three"].CandidateId, refile.VerifiedMoves!.Single().CandidateId);
    }

    [Fact]
    public async Task A_message_expunged_between_scan_and_move_is_skipped_and_counted()
    {
        var account = server.CreateAccount();
        await server.SeedAsync(account, "INBOX", Message("a@shop.example", "Kept"), Message("b@shop.example", "Gone"));
        await using var connection = await server.ConnectAsync(account);
        var service = new ImapOrganizationService(connection);
        var candidates = await ScanAsync(service);
        // A separate client removes "Gone" after the scan and before the move, so the move meets a
        // UID that no longer exists.
        using (var client = await server.OpenClientAsync(account))
        {
            await client.Inbox.OpenAsync(FolderAccess.ReadWrite);
            var gone = new UniqueId(candidates["Gone"].MessageUid);
            // An IMAP expunge removes only messages flagged Deleted, so the flag is set first. The
            // UID-list overload then limits the expunge to this one message.
            await client.Inbox.AddFlagsAsync(gone, MessageFlags.Deleted, true);
            await client.Inbox.ExpungeAsync([gone]);
        }

        var result = await service.OrganizeAsync(
            [To(candidates["Kept"], ProFolder.Updates), To(candidates["Gone"], ProFolder.Updates)], new Recorder<OrganizationMoveProgress>(_ => { }), CancellationToken.None);

        // Completed is true but Succeeded is false: the run finished, but one of its two requests
        // was skipped.
        Assert.Equal((2, 1, 1, true, false), (result.Requested, result.Moved, result.Skipped, result.Completed, result.Succeeded));
        Assert.Equal([candidates["Kept"].CandidateId], result.MovedCandidateIds);
    }

    [Fact]
    public async Task A_newer_bill_archives_the_same_senders_older_bills()
    {
        var account = server.CreateAccount();
        var twoYearsAgo = DateTimeOffset.Now.AddYears(-2);
        // Two old bills from different senders are seeded in Bills, so the archiving can be seen
        // to match on sender.
        await server.SeedAsync(account, "Bills", Message("billing@verizon.com", "Old bill", twoYearsAgo), Message("billing@power.example", "Other old bill", twoYearsAgo));
        await server.SeedAsync(account, "INBOX", Message("billing@verizon.com", "New bill"));
        await using var connection = await server.ConnectAsync(account);
        var service = new ImapOrganizationService(connection);
        var candidates = await ScanAsync(service);

        // Filing the new bill into Bills archives the older bill from the same sender, and
        // BillsFifoArchived counts it. The other sender's old bill stays in Bills.
        var result = await service.OrganizeAsync([To(candidates["New bill"], ProFolder.Bills)], new Recorder<OrganizationMoveProgress>(_ => { }), CancellationToken.None);

        Assert.Equal((1, 1), (result.Moved, result.BillsFifoArchived));
        Assert.Equal(["New bill", "Other old bill"], await server.SubjectsAsync(account, "Bills"));
        Assert.Equal(["Old bill"], await server.SubjectsAsync(account, "Archive"));
    }

    /// <summary>
    /// A message count of -1 means the folder is never created. In the other cases the folder is
    /// seeded with the given number of messages, and 0 still creates it empty.
    /// </summary>
    [Theory]
    [InlineData("Projects", 1, OrganizationFolderDeletionStatus.NotEmpty, 1)]
    [InlineData("Projects", 0, OrganizationFolderDeletionStatus.Deleted, 0)]
    [InlineData("Never made", -1, OrganizationFolderDeletionStatus.AlreadyAbsent, 0)]
    [InlineData("Trash", 0, OrganizationFolderDeletionStatus.ProtectedFolder, 0)]
    public async Task Custom_folder_removal_keeps_protected_and_non_empty_folders(
        string folderName, int messages, OrganizationFolderDeletionStatus expected, int expectedCount)
    {
        var account = server.CreateAccount();
        // Seeding with zero messages still creates the folder. A count of -1 skips this step, so
        // the folder is absent.
        if (messages >= 0)
        {
            await server.SeedAsync(account, folderName, Enumerable.Range(0, messages).Select(index => Message("a@shop.example", $"M{index}")).ToArray());
        }

        await using var connection = await server.ConnectAsync(account);

        var result = await new ImapOrganizationService(connection).DeleteCustomOrganizationFolderAsync(folderName, CancellationToken.None);

        Assert.Equal((expected, expectedCount), (result.Status, result.MessageCount));
        using var client = await server.OpenClientAsync(account);
        // Lists the folders in the first personal namespace to see whether the folder survived.
        var folders = (await client.GetFoldersAsync(client.PersonalNamespaces[0])).Select(folder => folder.FullName);
        // The folder should remain only if it was created and not deleted. For example, Trash with
        // 0 messages is refused as protected, so it is still listed.
        Assert.Equal(messages >= 0 && expected != OrganizationFolderDeletionStatus.Deleted, folders.Contains(folderName));
    }

    [Fact]
    public async Task A_removed_custom_folder_is_absent_for_the_session_and_made_again_by_the_next_move_into_it()
    {
        var account = server.CreateAccount();
        await server.SeedAsync(account, "Travel");
        await server.SeedAsync(account, "INBOX", Message("trips@travel.example", "Itinerary"));
        await using var connection = await server.ConnectAsync(account);
        var service = new ImapOrganizationService(connection);

        var removed = await service.DeleteCustomOrganizationFolderAsync("Travel", CancellationToken.None);
        // The second removal reports AlreadyAbsent, so the service treats the folder as gone for
        // the rest of the session.
        var again = await service.DeleteCustomOrganizationFolderAsync("Travel", CancellationToken.None);
        var candidates = await ScanAsync(service);
        // Moving a message into the removed name creates the folder again instead of failing.
        var moved = await service.OrganizeAsync([To(candidates["Itinerary"], "Travel")], new Recorder<OrganizationMoveProgress>(_ => { }), CancellationToken.None);

        Assert.Equal((OrganizationFolderDeletionStatus.Deleted, OrganizationFolderDeletionStatus.AlreadyAbsent), (removed.Status, again.Status));
        Assert.Equal((true, 1), (moved.Succeeded, moved.Moved));
        Assert.Equal(["Itinerary"], await server.SubjectsAsync(account, "Travel"));
    }

    [Fact]
    public async Task Legacy_folders_are_offered_and_removed_only_when_empty_unkept_and_unprotected()
    {
        var account = server.CreateAccount();
        await server.SeedAsync(account, "Old");
        await server.SeedAsync(account, "Kept");
        // Seeding Parent/Child creates a Parent folder that holds a child folder but no messages.
        await server.SeedAsync(account, "Parent/Child");
        await server.SeedAsync(account, "Full", Message("a@shop.example", "Still here"));
        await using var connection = await server.ConnectAsync(account);
        var service = new ImapOrganizationService(connection);

        // The keep list is given as lowercase "kept", yet the "Kept" folder is still left out of
        // the result. Full, Sent, INBOX and Missing are also left out, so only Old and Parent come
        // back.
        var empty = await service.FindEmptyLegacyFoldersAsync(["Old", "Kept", "Full", "Sent", "INBOX", "Parent", "Missing"], ["kept"], CancellationToken.None);
        // Parent was listed as empty but is refused here, so deletion applies a stricter check
        // than the listing.
        var parent = await service.DeleteEmptyLegacyFolderAsync("Parent", [], CancellationToken.None);
        var kept = await service.DeleteEmptyLegacyFolderAsync("Kept", ["Kept"], CancellationToken.None);
        var old = await service.DeleteEmptyLegacyFolderAsync("Old", ["Kept"], CancellationToken.None);

        // Order() makes the comparison independent of the order in which folders are returned.
        Assert.Equal(["Old", "Parent"], empty.Order());
        Assert.Equal(
            (OrganizationFolderDeletionStatus.NotSafeForRemoval, OrganizationFolderDeletionStatus.NotSafeForRemoval, OrganizationFolderDeletionStatus.Deleted),
            (parent.Status, kept.Status, old.Status));
    }

    /// <summary>
    /// Files into a built-in folder; the custom name is null.
    /// </summary>
    private static OrganizationMoveRequest To(OrganizationCandidate candidate, ProFolder folder) => new(candidate, folder, null, false);

    /// <summary>
    /// Files into a custom folder by name; the built-in folder is null.
    /// </summary>
    private static OrganizationMoveRequest To(OrganizationCandidate candidate, string customFolder) => new(candidate, null, customFolder, false);

    /// <summary>
    /// Moves a message from where its receipt says it now is back to INBOX, labelled "Inbox".
    /// </summary>
    private static OrganizationMoveRequest Restore(OrganizationMovedMessageReceipt receipt) =>
        OrganizationMoveRequest.CreateRestore(receipt.CreateCurrentSourceCandidate(), "INBOX", "Inbox");

    private static MimeMessage Message(string from, string subject, DateTimeOffset? received = null) =>
        TestMailServer.CreateMessage(from, "me@example.com", subject, date: received ?? Earlier);

    /// <summary>
    /// The scan's candidates by subject, as the review gets them.
    /// </summary>
    private static async Task<Dictionary<string, OrganizationCandidate>> ScanAsync(ImapOrganizationService service) =>
        (await service.ScanForOrganizationAsync(
            new OrganizationScanOptions(OrganizationScanTests.CutoffAnHourAgo(), [], false),
            new Recorder<OrganizationScanProgress>(_ => { }),
            CancellationToken.None)).Candidates.ToDictionary(candidate => candidate.Subject);
}
