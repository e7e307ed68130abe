/*
 * Moves messages between IMAP folders so that a source is removed only after its copy has been
 * proven identical. RunMovesAsync checks the account and UIDPLUS, groups requests by source folder
 * and UIDVALIDITY, and hands each group to MoveFromFolderAsync. That method hashes each present
 * source, copies once per destination, hashes each copy, and then flags and expunges only the
 * matching sources, appending a receipt per message to the shared MoveRun. OrganizeAsync follows a
 * run with the Bills archiving pass, which reuses MoveFromFolderAsync, and with an Inbox summary.
 * DeleteFolderAsync serves both custom and legacy folder removal.
 */
using System.Security.Cryptography;
using EmailJanitor.Abstractions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace EmailJanitor.Imap;

/// <summary>
/// Verified moves (organize, undo, refile) and the removal of custom and emptied legacy folders.
/// A move copies with COPYUID, compares each copy with its source by SHA-256, and only then flags
/// the source \Deleted and UID EXPUNGEs exactly those UIDs; a message that can't be verified stays
/// where it was.
/// </summary>
public sealed partial class ImapOrganizationService : IOrganizationLegacyFolderService
{
    private const string TrashDisplayName = "Trash";
    private const string ArchiveDisplayName = "Archive";

    public Task<OrganizationMoveResult> OrganizeAsync(
        IReadOnlyList<OrganizationMoveRequest> requests,
        IProgress<OrganizationMoveProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requests);
        return RunOnSessionAsync(
            async session =>
            {
                var result = await RunMovesAsync(session, requests, progress, cancellationToken);
                // With nothing moved there is no newer bill to archive against, so neither
                // follow-up runs.
                if (result.Moved == 0)
                {
                    return result;
                }

                var billsFifoArchived = 0;
                OrganizationInboxRemainderSummary? remainder = null;
                try
                {
                    // Archiving runs only after a run with no failure; the Inbox summary is read
                    // even after a partial one.
                    if (result.FailureKind is null)
                    {
                        // RunMovesAsync always sets VerifiedMoves, so the null-forgiving operator
                        // holds here.
                        billsFifoArchived = await ArchiveOlderBillsAsync(session, requests, result.VerifiedMoves!, cancellationToken);
                    }

                    remainder = await ReadInboxRemainderAsync(session, cancellationToken);
                }
                catch (Exception)
                {
                    // The moves are verified; what follows them is reported on a best-effort basis.
                }

                // If archiving throws, the catch leaves billsFifoArchived at 0 and remainder null;
                // if only the summary throws, the archive count is still reported.
                return result with { InboxRemainder = remainder, BillsFifoArchived = billsFifoArchived };
            },
            cancellationToken);
    }

    public Task<OrganizationFolderDeletionResult> DeleteCustomOrganizationFolderAsync(string folderName, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folderName);
        // A name that passes the custom-name policy is deleted under its normalized form. Any
        // other name is trimmed and passed as protected, so DeleteFolderAsync answers
        // ProtectedFolder without contacting the server.
        var isCustomName = OrganizationFolderNamePolicy.TryNormalizeCustomName(folderName, out var normalized, out _);
        return RunOnSessionAsync(
            session => DeleteFolderAsync(
                session.Client,
                isCustomName ? normalized : folderName.Trim(),
                isProtected: !isCustomName,
                OrganizationFolderDeletionStatus.ProtectedFolder,
                cancellationToken),
            cancellationToken);
    }

    public Task<IReadOnlyList<string>> FindEmptyLegacyFoldersAsync(
        string[] requestedFolderFullNames,
        string[] keep,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requestedFolderFullNames);
        ArgumentNullException.ThrowIfNull(keep);
        return RunOnSessionAsync<IReadOnlyList<string>>(
            async session =>
            {
                var empty = new List<string>();
                // Blank names are skipped, and exact duplicates are checked once.
                foreach (var name in requestedFolderFullNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal))
                {
                    // Kept names are not even looked up; missing and protected folders are simply
                    // left out of the result.
                    var folder = IsKept(name, keep) ? null : await TryGetFolderAsync(session.Client, name, cancellationToken);
                    if (folder is null || IsProtectedFolder(session.Client, folder))
                    {
                        continue;
                    }

                    // STATUS reads the count without opening the folder.
                    await folder.StatusAsync(StatusItems.Count, cancellationToken);
                    if (folder.Count == 0)
                    {
                        empty.Add(folder.FullName);
                    }
                }

                return empty;
            },
            cancellationToken);
    }

    public Task<OrganizationFolderDeletionResult> DeleteEmptyLegacyFolderAsync(
        string folderFullName,
        string[] keep,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folderFullName);
        ArgumentNullException.ThrowIfNull(keep);
        return RunOnSessionAsync(
            session => DeleteFolderAsync(
                session.Client,
                folderFullName,
                isProtected: IsKept(folderFullName, keep),
                OrganizationFolderDeletionStatus.NotSafeForRemoval,
                cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Runs the verified pipeline for every request, one source folder at a time, and stops at the
    /// first failure. Requests of another account than the session's are refused as SessionChanged
    /// before anything is touched. A cancellation before anything moved is thrown; any other failure,
    /// and a cancellation once something moved, comes back as a result carrying its failure kind (a
    /// dropped connection as ConnectionLost).
    /// </summary>
    private static async Task<OrganizationMoveResult> RunMovesAsync(
        ImapSession session,
        IReadOnlyList<OrganizationMoveRequest> requests,
        IProgress<OrganizationMoveProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Checked outside the try block, so a request from another account throws instead of
        // coming back as a failed result, and nothing is touched.
        if (requests.Any(request => !string.Equals(request.Candidate.AccountId, session.Account.AccountId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new OrganizationException(OrganizationFailureKind.SessionChanged);
        }

        var run = new MoveRun(requests.Count, progress);
        OrganizationFailureKind? failure = null;
        try
        {
            // UIDPLUS supplies both the COPYUID mapping used to find each copy and UID EXPUNGE,
            // which removes only the chosen UIDs. Without it the run ends as UnsupportedServer
            // before any message moves.
            if (!session.Client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
            {
                throw new OrganizationException(OrganizationFailureKind.UnsupportedServer);
            }

            // A folder name with two UIDVALIDITY values forms two groups. The group whose value no
            // longer matches fails, and the run stops there.
            foreach (var group in requests.GroupBy(request => (request.Candidate.FolderFullName, request.Candidate.FolderUidValidity)))
            {
                await MoveFromFolderAsync(session, group.Key.FolderFullName, group.Key.FolderUidValidity, group.ToArray(), run, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (run.Receipts.Count == 0 && cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            // An OperationCanceledException without the caller's token cancelled, such as a
            // timeout inside the client, goes through ToOrganizationException like any other
            // error.
            failure = exception is OperationCanceledException && cancellationToken.IsCancellationRequested
                ? OrganizationFailureKind.Cancelled
                : ToOrganizationException(exception).FailureKind switch
                {
                    OrganizationFailureKind.NetworkFailure => OrganizationFailureKind.ConnectionLost,
                    var kind => kind,
                };
            run.Report(OrganizationMoveProgressState.Failed, "The move stopped; unverified messages stayed where they were", null, null);
        }

        // Groups receipts by destination display name, ignoring case; three messages to Trash and
        // two to Bills give Trash 3 and Bills 2.
        var counts = run.Receipts
            .GroupBy(receipt => receipt.DestinationDisplayName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        return new OrganizationMoveResult(
            requests.Count,
            run.Receipts.Count,
            run.Skipped,
            run.Receipts.Select(receipt => receipt.CandidateId).ToArray(),
            counts,
            failure,
            VerifiedMoves: run.Receipts.ToArray());
    }

    /// <summary>
    /// Moves the requests of one source folder: re-checks the folder and its UIDVALIDITY, skips
    /// messages no longer there, copies per destination, verifies each copy, then removes exactly
    /// the verified sources.
    /// </summary>
    private static async Task MoveFromFolderAsync(
        ImapSession session,
        string sourceName,
        uint uidValidity,
        OrganizationMoveRequest[] requests,
        MoveRun run,
        CancellationToken cancellationToken)
    {
        // The Inbox changed: InboxChanged; another source gone: SourceFolderChanged, or given a new
        // UIDVALIDITY: FolderFingerprintChanged.
        var isInbox = string.Equals(sourceName, "INBOX", StringComparison.OrdinalIgnoreCase);
        // Any UIDVALIDITY change counts as InboxChanged for the Inbox and as
        // FolderFingerprintChanged for other folders.
        var changed = isInbox ? OrganizationFailureKind.InboxChanged : OrganizationFailureKind.FolderFingerprintChanged;
        var client = session.Client;
        var source = await TryGetFolderAsync(client, sourceName, cancellationToken)
            ?? throw new OrganizationException(isInbox ? changed : OrganizationFailureKind.SourceFolderChanged);
        // Opened read-write because the same source is flagged and expunged later in this method.
        await source.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
        if (source.UidValidity != uidValidity)
        {
            throw new OrganizationException(changed);
        }

        var requested = requests.Select(request => new UniqueId(uidValidity, request.Candidate.MessageUid)).Distinct().ToList();
        // The search is limited to the requested UIDs. Messages already flagged \Deleted count as
        // gone and are skipped.
        var present = (await source.SearchAsync(requested, SearchQuery.NotDeleted, cancellationToken)).Select(uid => uid.Id).ToHashSet();
        var checksums = new Dictionary<uint, byte[]>();
        foreach (var request in requests)
        {
            var uid = request.Candidate.MessageUid;
            // Each UID is hashed once even when it is requested twice. A message expunged between
            // the search and the fetch gives null and is skipped.
            if (present.Contains(uid) && !checksums.ContainsKey(uid) && await TryChecksumAsync(source, uid, cancellationToken) is { } checksum)
            {
                checksums[uid] = checksum;
            }
        }

        var copies = new List<(OrganizationMoveRequest Request, IMailFolder Destination, string DisplayName, uint DestinationUid)>();
        foreach (var request in requests.Where(request => !checksums.ContainsKey(request.Candidate.MessageUid)))
        {
            run.Skipped++;
            run.Report(OrganizationMoveProgressState.Copying, "Skipping a message that is no longer in its folder", request, null);
        }

        // Requests sharing a destination key go to the server as a single COPY.
        foreach (var group in requests.Where(request => checksums.ContainsKey(request.Candidate.MessageUid)).GroupBy(DestinationKey))
        {
            var (destination, displayName) = await ResolveDestinationAsync(client, group.First(), cancellationToken);
            var map = await source.CopyToAsync(group.Select(request => new UniqueId(uidValidity, request.Candidate.MessageUid)).ToList(), destination, cancellationToken);
            foreach (var request in group)
            {
                // A UID that is missing from the COPYUID map has no known copy, so its source is
                // left in place and it counts as skipped.
                if (map.TryGetValue(new UniqueId(uidValidity, request.Candidate.MessageUid), out var copy))
                {
                    copies.Add((request, destination, displayName, copy.Id));
                    run.Processed++;
                }
                else
                {
                    run.Skipped++;
                }

                run.Report(OrganizationMoveProgressState.Copying, "Copying messages into their destinations", request, displayName);
            }
        }

        var verified = new List<(OrganizationMoveRequest Request, string FolderFullName, uint UidValidity, string DisplayName, uint DestinationUid)>();
        // Opening each destination selects it, which deselects the source; that is why the source
        // is reopened and its UIDVALIDITY checked again before the commit.
        foreach (var group in copies.GroupBy(copy => copy.Destination.FullName))
        {
            var destination = group.First().Destination;
            await destination.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
            foreach (var copy in group)
            {
                var checksum = await TryChecksumAsync(destination, copy.DestinationUid, cancellationToken);
                // The copy's hash must equal the source hash taken before copying. A copy that is
                // missing or different leaves its source in place.
                if (checksum is not null && checksum.AsSpan().SequenceEqual(checksums[copy.Request.Candidate.MessageUid]))
                {
                    verified.Add((copy.Request, destination.FullName, destination.UidValidity, copy.DisplayName, copy.DestinationUid));
                    run.Verified++;
                }
                else
                {
                    run.Skipped++;
                }

                run.Report(OrganizationMoveProgressState.Verifying, "Verifying destination and source checksums", copy.Request, copy.DisplayName);
            }
        }

        // With nothing verified the source is not reopened or changed.
        if (verified.Count == 0)
        {
            return;
        }

        await source.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
        if (source.UidValidity != uidValidity)
        {
            throw new OrganizationException(changed);
        }

        var verifiedUids = verified.Select(item => new UniqueId(uidValidity, item.Request.Candidate.MessageUid)).Distinct().ToList();
        // The copies are verified: the commit finishes even when the run is cancelled meanwhile.
        await source.AddFlagsAsync(verifiedUids, MessageFlags.Deleted, true, CancellationToken.None);
        // UID EXPUNGE with explicit UIDs removes only these messages, leaving any other \Deleted
        // messages in the folder alone.
        await source.ExpungeAsync(verifiedUids, CancellationToken.None);
        foreach (var item in verified)
        {
            var candidate = item.Request.Candidate;
            // The receipt records the destination folder, its UIDVALIDITY and the copy's UID,
            // which is what an undo needs to find the message again.
            run.Receipts.Add(new OrganizationMovedMessageReceipt(
                candidate.CandidateId,
                candidate.AccountId,
                item.FolderFullName,
                item.UidValidity,
                item.DestinationUid,
                item.DisplayName,
                candidate.SenderName,
                candidate.SenderAddress,
                candidate.Subject,
                candidate.ReceivedAt));
        }

        run.Report(OrganizationMoveProgressState.Cleanup, "Removing the verified originals", null, null);
    }

    private static string DestinationKey(OrganizationMoveRequest request) =>
        request.IsTrashDestination ? "\\Trash"
        : request.RestoreFolderFullName is { } restore ? "=" + restore
        : request.DestinationFolder is { } folder ? "#" + folder
        : "+" + request.DestinationFolderName;

    /// <summary>
    /// Trash by \Trash; Spam by \Junk when the server has one; a built-in or custom destination by
    /// its name at the top of the personal namespace, created when missing; a restore by its
    /// recorded folder. Any failure is FolderUnavailable.
    /// </summary>
    private static async Task<(IMailFolder Folder, string DisplayName)> ResolveDestinationAsync(
        ImapClient client,
        OrganizationMoveRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            if (request.IsTrashDestination)
            {
                var trash = FindSpecialFolder(client, SpecialFolder.Trash)
                    ?? throw new OrganizationException(OrganizationFailureKind.FolderUnavailable);
                return (trash, TrashDisplayName);
            }

            if (request.RestoreFolderFullName is { } restore)
            {
                var folder = await TryGetFolderAsync(client, restore, cancellationToken)
                    ?? throw new OrganizationException(OrganizationFailureKind.FolderUnavailable);
                // A restore keeps the display name its request carries.
                return (folder, request.DestinationFolderName!);
            }

            if (request.DestinationFolder is { } proFolder)
            {
                var name = ProFolderNames.GetDisplayName(proFolder);
                var junk = proFolder == ProFolder.Spam ? FindSpecialFolder(client, SpecialFolder.Junk) : null;
                // Only Spam may use the server's \Junk folder; every other built-in destination is
                // a top-level folder named after its display name.
                return (junk ?? await GetOrCreateTopLevelFolderAsync(client, name, cancellationToken), name);
            }

            if (!OrganizationFolderNamePolicy.TryNormalizeCustomName(request.DestinationFolderName, out var custom, out _))
            {
                throw new OrganizationException(OrganizationFailureKind.FolderUnavailable);
            }

            return (await GetOrCreateTopLevelFolderAsync(client, custom, cancellationToken), custom);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OrganizationException)
        {
            throw new OrganizationException(OrganizationFailureKind.FolderUnavailable, exception);
        }
    }

    private static async Task<IMailFolder> GetOrCreateTopLevelFolderAsync(ImapClient client, string name, CancellationToken cancellationToken)
    {
        var root = client.GetFolder(client.PersonalNamespaces[0]);
        // When the personal namespace sits at the top, the bare name is used; otherwise the
        // namespace folder and its separator come first, so a root of INBOX with separator '.'
        // turns Receipts into INBOX.Receipts.
        var fullName = root.FullName.Length == 0 ? name : root.FullName + root.DirectorySeparator + name;
        return await TryGetFolderAsync(client, fullName, cancellationToken)
            ?? await root.CreateAsync(name, true, cancellationToken)
            ?? throw new OrganizationException(OrganizationFailureKind.FolderUnavailable);
    }

    /// <summary>
    /// The folder, or null when the server has none by that name. MailKit hands back its cached
    /// folder after a DELETE and marks it non-existent, so such a folder counts as missing.
    /// </summary>
    private static async Task<IMailFolder?> TryGetFolderAsync(ImapClient client, string fullName, CancellationToken cancellationToken)
    {
        try
        {
            var folder = await client.GetFolderAsync(fullName, cancellationToken);
            return folder.Exists ? folder : null;
        }
        catch (FolderNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// SHA-256 of the whole message as the server holds it (BODY.PEEK[], so nothing is marked
    /// read); null when the message is gone.
    /// </summary>
    private static async Task<byte[]?> TryChecksumAsync(IMailFolder folder, uint uid, CancellationToken cancellationToken)
    {
        try
        {
            // The UID is paired with the UIDVALIDITY of the folder as it is currently open, so the
            // caller must have selected this folder beforehand.
            using var stream = await folder.GetStreamAsync(new UniqueId(folder.UidValidity, uid), cancellationToken);
            return await SHA256.HashDataAsync(stream, cancellationToken);
        }
        catch (MessageNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Bills FIFO: once a newer bill is filed into Bills, the older bills of the same sender there
    /// move to the Archive folder through the same verified pipeline. Every other folder is left
    /// alone. Returns how many were archived.
    /// </summary>
    private static async Task<int> ArchiveOlderBillsAsync(
        ImapSession session,
        IReadOnlyList<OrganizationMoveRequest> requests,
        IReadOnlyList<OrganizationMovedMessageReceipt> receipts,
        CancellationToken cancellationToken)
    {
        // Only requests aimed at the built-in Bills folder count; a custom folder that happens to
        // be named Bills does not.
        var billIds = requests.Where(request => request.DestinationFolder == ProFolder.Bills).Select(request => request.Candidate.CandidateId).ToHashSet();
        var filed = receipts.Where(receipt => billIds.Contains(receipt.CandidateId)).ToArray();
        // Finds the newest filed date per normalized sender. If one sender's bills from day 3 and
        // day 9 were filed, day 9 is kept; receipts without a date or a usable address are
        // ignored.
        var newestBySender = filed
            .Where(receipt => receipt.ReceivedAt is not null)
            .GroupBy(receipt => OrganizationIdentity.NormalizeAddress(receipt.SenderAddress))
            .Where(group => group.Key.Length > 0)
            .ToDictionary(group => group.Key, group => group.Max(receipt => receipt.ReceivedAt!.Value));
        if (newestBySender.Count == 0)
        {
            return 0;
        }

        var client = session.Client;
        // The Bills folder is taken from the first filed receipt's destination.
        var bills = await TryGetFolderAsync(client, filed[0].DestinationFolderFullName, cancellationToken);
        if (bills is null)
        {
            return 0;
        }

        await bills.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
        // The bills just filed are excluded by their destination UIDs, so they are never archived
        // against themselves.
        var filedUids = filed.Select(receipt => receipt.DestinationMessageUid).ToHashSet();
        var billUids = await bills.SearchAsync(SearchQuery.NotDeleted, cancellationToken);
        var summaries = billUids.Count == 0
            ? []
            : await bills.FetchAsync(billUids, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate, cancellationToken);
        // Strictly older only: a stored bill from day 1 of that sender is archived, while one from
        // day 9 or day 10 stays.
        var toArchive = summaries
            .Where(summary => !filedUids.Contains(summary.UniqueId.Id)
                && summary.InternalDate is { } received
                && summary.Envelope?.From.Mailboxes.FirstOrDefault() is { } from
                && newestBySender.TryGetValue(OrganizationIdentity.NormalizeAddress(from.Address), out var newest)
                && received < newest)
            .ToArray();
        if (toArchive.Length == 0)
        {
            return 0;
        }

        // Uses the server's \Archive folder when there is one, or otherwise a top-level Archive
        // folder created on demand.
        var archive = FindSpecialFolder(client, SpecialFolder.Archive)
            ?? await GetOrCreateTopLevelFolderAsync(client, ArchiveDisplayName, cancellationToken);
        // Built as restore requests so that each targets the archive folder by its full name and
        // shows as Archive.
        var archiveRequests = toArchive.Select(summary => (Summary: summary, From: summary.Envelope!.From.Mailboxes.First())).Select(item => OrganizationMoveRequest.CreateRestore(
            new OrganizationCandidate
            {
                CandidateId = Guid.NewGuid(),
                AccountId = session.Account.AccountId,
                FolderFullName = bills.FullName,
                FolderUidValidity = bills.UidValidity,
                MessageUid = item.Summary.UniqueId.Id,
                SenderName = item.From.Name ?? string.Empty,
                SenderAddress = item.From.Address ?? string.Empty,
                Subject = item.Summary.Envelope!.Subject ?? string.Empty,
                ReceivedAt = item.Summary.InternalDate
            },
            archive.FullName,
            ArchiveDisplayName)).ToArray();
        // A separate run with no progress reporter, so archived bills don't change the counts of
        // the caller's run.
        var archiveRun = new MoveRun(archiveRequests.Length, null);
        // Calls MoveFromFolderAsync directly. UIDPLUS is already established, because this code
        // runs only after the main run moved something.
        await MoveFromFolderAsync(session, bills.FullName, bills.UidValidity, archiveRequests, archiveRun, cancellationToken);
        return archiveRun.Receipts.Count;
    }

    /// <summary>
    /// Shared by custom and legacy folder removal: refuses protected, special-use and built-in
    /// folders, reports a missing folder as AlreadyAbsent, a folder with messages (STATUS) as
    /// NotEmpty and one with subfolders as NotSafeForRemoval; after DELETE it checks the folder is
    /// gone.
    /// </summary>
    private static async Task<OrganizationFolderDeletionResult> DeleteFolderAsync(
        ImapClient client,
        string fullName,
        bool isProtected,
        OrganizationFolderDeletionStatus protectedStatus,
        CancellationToken cancellationToken)
    {
        // The name checks need no server round trip.
        if (isProtected || IsBuiltInFolderName(client, fullName))
        {
            return new(protectedStatus, 0);
        }

        var folder = await TryGetFolderAsync(client, fullName, cancellationToken);
        if (folder is null)
        {
            return new(OrganizationFolderDeletionStatus.AlreadyAbsent, 0);
        }

        if (IsProtectedFolder(client, folder))
        {
            return new(protectedStatus, 0);
        }

        await folder.StatusAsync(StatusItems.Count, cancellationToken);
        if (folder.Count > 0)
        {
            return new(OrganizationFolderDeletionStatus.NotEmpty, folder.Count);
        }

        // Only direct children are listed; any subfolder blocks the deletion.
        if ((await folder.GetSubfoldersAsync(false, cancellationToken)).Count > 0)
        {
            return new(OrganizationFolderDeletionStatus.NotSafeForRemoval, 0);
        }

        // An open folder is closed first, and the false argument leaves its \Deleted messages
        // unexpunged.
        if (folder.IsOpen)
        {
            await folder.CloseAsync(false, cancellationToken);
        }

        await folder.DeleteAsync(cancellationToken);
        // The folder list is read again after DELETE; if the name still appears, the deletion is
        // reported as a FolderChanged failure.
        if ((await ListFoldersAsync(client, cancellationToken)).Any(listed => listed.FullName == folder.FullName))
        {
            throw new OrganizationException(OrganizationFailureKind.FolderChanged);
        }

        return new(OrganizationFolderDeletionStatus.Deleted, 0);
    }

    private static bool IsKept(string fullName, string[] keep)
    {
        // Matches a keep entry against either the full name or the last segment, split at '/',
        // '\\' or '.'. Work/Old.Receipts has the last segment Receipts, so a keep entry of "
        // receipts " matches it; null entries are tolerated.
        var lastSegment = fullName.Split(['/', '\\', '.']).Last();
        return keep.Any(name => string.Equals(name?.Trim(), fullName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name?.Trim(), lastSegment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The Inbox and the names of the built-in destinations.</summary>
    private static bool IsBuiltInFolderName(ImapClient client, string fullName) =>
        string.Equals(fullName, client.Inbox.FullName, StringComparison.OrdinalIgnoreCase)
        || Enum.GetValues<ProFolder>().Any(folder => string.Equals(fullName, ProFolderNames.GetDisplayName(folder), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The Inbox as the server shows it after a run, every message with the reason it stayed:
    /// marked deleted, no sender, or the reason the last scan of this account and Inbox gave it
    /// (a message that scan didn't see arrived after it); without such a scan, not selected.
    /// </summary>
    private async Task<OrganizationInboxRemainderSummary> ReadInboxRemainderAsync(ImapSession session, CancellationToken cancellationToken)
    {
        var client = session.Client;
        var uidValidity = await OpenReadOnlyAsync(client.Inbox, cancellationToken);
        // Scan reasons are used only when they belong to this account and to the Inbox's current
        // UIDVALIDITY; otherwise their UIDs could name other messages.
        var scanned = _inboxScanReasons is { } scan && scan.AccountId == session.Account.AccountId && scan.UidValidity == uidValidity
            ? scan.Reasons
            : null;
        var summaries = client.Inbox.Count == 0
            ? []
            : await client.Inbox.FetchAsync(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate | MessageSummaryItems.Flags, cancellationToken);
        // Reasons are chosen in order: \Deleted first, then no usable sender address, then the
        // scan's reason for the UID. A UID missing from a matching scan is ArrivedAfterScan, and
        // with no matching scan every message is NotSelected.
        return ToRemainderSummary(summaries.Select(summary => ToRemainderMessage(
            summary,
            summary.Flags?.HasFlag(MessageFlags.Deleted) == true ? OrganizationInboxRemainderReason.MarkedDeleted
            : OrganizationIdentity.NormalizeAddress(summary.Envelope?.From.Mailboxes.FirstOrDefault()?.Address).Length == 0 ? OrganizationInboxRemainderReason.MetadataUnavailable
            : scanned?.GetValueOrDefault(summary.UniqueId.Id, OrganizationInboxRemainderReason.ArrivedAfterScan) ?? OrganizationInboxRemainderReason.NotSelected)).ToArray());
    }

    /// <summary>Counts and progress of one batch of moves.</summary>
    private sealed class MoveRun(int total, IProgress<OrganizationMoveProgress>? progress)
    {
        public List<OrganizationMovedMessageReceipt> Receipts { get; } = [];

        /// <summary>
        /// Processed counts copies found in the COPYUID map, Verified counts copies whose hash
        /// matched, and Skipped counts messages left in place at any stage.
        /// </summary>
        public int Processed { get; set; }

        public int Verified { get; set; }

        public int Skipped { get; set; }

        public void Report(OrganizationMoveProgressState state, string stage, OrganizationMoveRequest? request, string? destination) =>
            progress?.Report(new OrganizationMoveProgress(
                state,
                total,
                Processed,
                Verified,
                Skipped,
                Math.Min(total, Processed + Skipped + 1),
                stage,
                request?.Candidate.SenderName,
                request?.Candidate.Subject,
                destination));
    }
}
