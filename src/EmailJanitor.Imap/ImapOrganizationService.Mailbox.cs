/*
 * Lets a user browse folders and messages without changing them, and empty one folder into Trash
 * in two steps. PrepareFolderEmptyAsync opens the folder read-only, records its UIDVALIDITY and
 * the UIDs it holds in a snapshot stored in _folderEmptyPlans under a new plan id, and returns the
 * plan. EmptyFolderAsync looks that snapshot up, rechecks the folder's UIDVALIDITY, passes one
 * move request per recorded UID to RunMovesAsync, and keeps the verified receipts on the snapshot.
 * UndoFolderEmptyAsync turns those receipts into restore requests back to the source folder and
 * drops the receipts whose messages came back. Each public operation runs through
 * RunOnSessionAsync on the account's IMAP session.
 */
using EmailJanitor.Abstractions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace EmailJanitor.Imap;

/// <summary>
/// The read-only mailbox browser (folders with counts, pages newest first, previews read with
/// BODY.PEEK) and "empty a folder": a read-only snapshot of the folder's UIDs, moved into Trash
/// through the verified pipeline, with an undo that restores what remains of them.
/// </summary>
public sealed partial class ImapOrganizationService : IOrganizationMailboxReader, IOrganizationFolderEmptyService
{
    /// <summary>
    /// Prepared plans keyed by PlanId, shared by the prepare, empty and undo calls. Every access to
    /// the dictionary, and to a snapshot's Receipts list, takes a lock on this dictionary object.
    /// </summary>
    private readonly Dictionary<Guid, FolderEmptySnapshot> _folderEmptyPlans = new();

    /// <summary>
    /// Counts come from the STATUS items that ListSelectableFoldersAsync requests along with the
    /// folder list, so no folder is opened; TemporaryServerBrowsingFailure is the failure kind
    /// handed to RunOnSessionAsync.
    /// </summary>
    public Task<IReadOnlyList<OrganizationMailboxFolder>> GetMailboxFoldersAsync(CancellationToken cancellationToken) =>
        RunOnSessionAsync<IReadOnlyList<OrganizationMailboxFolder>>(
            async session => (await ListSelectableFoldersAsync(session.Client, cancellationToken))
                .Select(folder => ToMailboxFolder(session.Client, folder))
                .ToArray(),
            cancellationToken,
            OrganizationFailureKind.TemporaryServerBrowsingFailure);

    public Task<OrganizationMailboxPage> ReadMailboxFolderAsync(
        string folderId,
        int offset,
        int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(folderId);
        // An offset counts messages back from the newest one, so zero means the newest page.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);
        return RunOnSessionAsync(
            async session =>
            {
                var client = session.Client;
                var folder = await TryGetFolderAsync(client, folderId, cancellationToken)
                    ?? throw new OrganizationException(OrganizationFailureKind.FolderUnavailable);
                await OpenReadOnlyAsync(folder, cancellationToken);
                var count = folder.Count;
                // The unread figure comes from SEARCH UNSEEN on the folder that was just opened,
                // not from a STATUS reply; it is capped at count when folderInfo is built.
                var unread = (await folder.SearchAsync(SearchQuery.NotSeen, cancellationToken)).Count;
                // Worked example with count 120 and pageSize 50: offset 0 gives first 70 and last
                // 119; offset 100 gives last 19 and first max(0, -30) = 0, so 20 messages; offset
                // 120 gives last -1, which is below first, so nothing is fetched.
                var last = count - 1 - offset;
                var first = Math.Max(0, count - offset - pageSize);
                var summaries = last < first
                    ? []
                    : await folder.FetchAsync(first, last, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate, cancellationToken);
                // The fetch comes back in ascending index order; sorting by descending index puts
                // the newest message first on the page.
                var messages = summaries
                    .OrderByDescending(summary => summary.Index)
                    .Select(summary =>
                    {
                        var from = summary.Envelope?.From.Mailboxes.FirstOrDefault();
                        return new OrganizationMailboxMessage(
                            summary.UniqueId.Id,
                            from?.Name is { Length: > 0 } name ? name : from?.Address ?? string.Empty,
                            from?.Address ?? string.Empty,
                            summary.Envelope?.Subject ?? string.Empty,
                            summary.InternalDate ?? summary.Envelope?.Date,
                            summary.Flags?.HasFlag(MessageFlags.Seen) == true);
                    })
                    .ToArray();
                var folderInfo = new OrganizationMailboxFolder(folder.FullName, DisplayNameOf(client, folder), count, Math.Min(unread, count), IsInbox(client, folder));
                // The last value is the offset of the next page. For count 120 and pageSize 50 it
                // is 50 after the first page and 120 after the third; reaching count means there
                // are no further pages.
                return new OrganizationMailboxPage(folderInfo, messages, Math.Min(count, offset + pageSize));
            },
            cancellationToken,
            OrganizationFailureKind.TemporaryServerBrowsingFailure);
    }

    public Task<OrganizationMessagePreview> ReadMessagePreviewAsync(
        string folderFullName,
        uint uidValidity,
        uint uid,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folderFullName);
        // The wrapper only renames network and time-out failures; every other failure reaches the
        // caller unchanged.
        return WithPreviewFailureNames(RunOnSessionAsync(
            async session =>
            {
                var folder = await TryGetFolderAsync(session.Client, folderFullName, cancellationToken);
                // OpenReadOnlyAsync yields the folder's UIDVALIDITY. A missing folder, or one
                // whose UIDVALIDITY differs from the caller's, means the UID may now name another
                // message, so the preview refuses with InboxChanged, even for folders other than
                // the Inbox.
                if (folder is null || await OpenReadOnlyAsync(folder, cancellationToken) != uidValidity)
                {
                    throw new OrganizationException(OrganizationFailureKind.InboxChanged);
                }

                try
                {
                    // BODY.PEEK[] from a folder opened with EXAMINE: the message stays unread.
                    var message = await folder.GetMessageAsync(new UniqueId(uidValidity, uid), cancellationToken);
                    // Prefers the plain-text body. Without one it converts the HTML body with
                    // HtmlToText and trims it, and without either it returns an empty preview.
                    return new OrganizationMessagePreview(message.TextBody ?? (message.HtmlBody is { } html ? HtmlToText(html).Trim() : string.Empty));
                }
                catch (MessageNotFoundException exception)
                {
                    // A message expunged since the page was listed is reported the same way as a
                    // changed folder.
                    throw new OrganizationException(OrganizationFailureKind.InboxChanged, exception);
                }
            },
            cancellationToken));
    }

    /// <summary>
    /// A dropped connection and a time-out under the names the preview pane knows them by:
    /// ConnectionLost and Timeout.
    /// </summary>
    private static async Task<T> WithPreviewFailureNames<T>(Task<T> operation)
    {
        try
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context.
            return await operation.ConfigureAwait(false);
        }
        catch (OrganizationException exception) when (exception.FailureKind is OrganizationFailureKind.NetworkFailure or OrganizationFailureKind.ProviderTimeOut)
        {
            // The new exception keeps the original inner exception but drops the wrapper; all
            // other failure kinds pass through the filter untouched.
            throw new OrganizationException(
                exception.FailureKind == OrganizationFailureKind.NetworkFailure ? OrganizationFailureKind.ConnectionLost : OrganizationFailureKind.Timeout,
                exception.InnerException);
        }
    }

    public Task<IReadOnlyList<OrganizationMailboxFolder>> GetFolderEmptyChoicesAsync(CancellationToken cancellationToken) =>
        RunOnSessionAsync<IReadOnlyList<OrganizationMailboxFolder>>(
            async session =>
            {
                var client = session.Client;
                // Trash and All Mail are excluded twice: by their special-use attributes, and by
                // the full names FindSpecialFolder returns for them, which catches folders that
                // carry the role without the attribute being listed.
                var trash = FindSpecialFolder(client, SpecialFolder.Trash)?.FullName;
                var allMail = FindSpecialFolder(client, SpecialFolder.All)?.FullName;
                return (await ListSelectableFoldersAsync(client, cancellationToken))
                    .Where(folder => (folder.Attributes & (FolderAttributes.Trash | FolderAttributes.All)) == 0
                        && folder.FullName != trash
                        && folder.FullName != allMail)
                    .Select(folder => ToMailboxFolder(client, folder))
                    .ToArray();
            },
            cancellationToken,
            OrganizationFailureKind.TemporaryServerBrowsingFailure);

    public Task<OrganizationFolderEmptyPlan> PrepareFolderEmptyAsync(string folderId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folderId);
        return RunOnSessionAsync(
            async session =>
            {
                var client = session.Client;
                var folder = await TryGetFolderAsync(client, folderId, cancellationToken)
                    ?? throw new OrganizationException(OrganizationFailureKind.FolderUnavailable);
                var uidValidity = await OpenReadOnlyAsync(folder, cancellationToken);
                // The UID list is fixed here. Mail that arrives after preparing is not part of the
                // plan, and recorded UIDs that vanish later are skipped as no longer present when
                // the move runs.
                var uids = await folder.SearchAsync(SearchQuery.All, cancellationToken);
                // A single flagged message is enough to make the whole plan protected.
                var flagged = (await folder.SearchAsync(SearchQuery.Flagged, cancellationToken)).Count > 0;
                // Flagged mail, and mail in the Inbox or a special-use folder other than Junk, needs
                // the user's acknowledgement before it goes to Trash.
                var junk = FindSpecialFolder(client, SpecialFolder.Junk)?.FullName;
                // Junk is exempt from the protected-folder rule but not from the flagged rule. An
                // unflagged Junk folder needs no acknowledgement, Junk holding one flagged message
                // does, and the Inbox always does.
                var isProtected = flagged || (folder.FullName != junk && IsProtectedFolder(client, folder));
                var plan = new OrganizationFolderEmptyPlan(Guid.NewGuid(), session.Account.EmailAddress, folder.FullName, uids.Count, isProtected);
                lock (_folderEmptyPlans)
                {
                    // The account id is stored so that GetPlan refuses the plan when it is used
                    // from another account's session.
                    _folderEmptyPlans[plan.PlanId] = new FolderEmptySnapshot(plan, session.Account.AccountId, uidValidity, uids.Select(uid => uid.Id).ToArray());
                }

                return plan;
            },
            cancellationToken,
            OrganizationFailureKind.TemporaryServerBrowsingFailure);
    }

    public Task<OrganizationMoveResult> EmptyFolderAsync(
        Guid planId,
        bool protectedAcknowledged,
        IProgress<OrganizationMoveProgress> progress,
        CancellationToken cancellationToken) =>
        RunOnSessionAsync(
            async session =>
            {
                var snapshot = GetPlan(session, planId);
                // Checked before the folder is touched, so an unacknowledged protected plan
                // changes nothing on the server.
                if (snapshot.Plan.RequiresProtectedAcknowledgement && !protectedAcknowledged)
                {
                    throw new OrganizationException(OrganizationFailureKind.Rejected);
                }

                var folder = await TryGetFolderAsync(session.Client, snapshot.Plan.FolderFullName, cancellationToken);
                // A different UIDVALIDITY since preparing would make the recorded UIDs point at
                // other messages, so nothing is moved and the result is Conflict.
                if (folder is null || await OpenReadOnlyAsync(folder, cancellationToken) != snapshot.UidValidity)
                {
                    throw new OrganizationException(OrganizationFailureKind.Conflict);
                }

                // One request per recorded UID, each with a fresh CandidateId that later
                // identifies its receipt for undo.
                var requests = snapshot.Uids.Select(uid => new OrganizationMoveRequest(
                    new OrganizationCandidate
                    {
                        CandidateId = Guid.NewGuid(),
                        AccountId = snapshot.AccountId,
                        FolderFullName = folder.FullName,
                        FolderUidValidity = snapshot.UidValidity,
                        MessageUid = uid,
                        IsSupplementalSource = !IsInbox(session.Client, folder)
                    },
                    null,
                    null,
                    true)).ToArray();
                var result = await RunMovesAsync(session, requests, progress, cancellationToken);
                lock (_folderEmptyPlans)
                {
                    // Receipts accumulate, so a second empty on the same plan adds to what the
                    // first one moved.
                    snapshot.Receipts.AddRange(result.VerifiedMoves ?? []);
                }

                return result;
            },
            cancellationToken);

    public Task<OrganizationMoveResult> UndoFolderEmptyAsync(
        Guid planId,
        IProgress<OrganizationMoveProgress> progress,
        CancellationToken cancellationToken) =>
        RunOnSessionAsync(
            async session =>
            {
                var snapshot = GetPlan(session, planId);
                var folderName = snapshot.Plan.FolderFullName;
                // The Inbox is matched ignoring case and shown as "Inbox"; any other folder is
                // shown by its full name.
                var displayName = string.Equals(folderName, session.Client.Inbox.FullName, StringComparison.OrdinalIgnoreCase) ? "Inbox" : folderName;
                OrganizationMoveRequest[] requests;
                lock (_folderEmptyPlans)
                {
                    // The requests are built under the lock because another call can be adding to
                    // or trimming the same Receipts list.
                    requests = snapshot.Receipts
                        .Select(receipt => OrganizationMoveRequest.CreateRestore(receipt.CreateCurrentSourceCandidate(), folderName, displayName))
                        .ToArray();
                }

                var result = await RunMovesAsync(session, requests, progress, cancellationToken);
                // Receipts whose CandidateId is among the moved ids are removed; the rest stay on
                // the snapshot, so a later undo can try them again.
                var restored = result.MovedCandidateIds.ToHashSet();
                lock (_folderEmptyPlans)
                {
                    snapshot.Receipts.RemoveAll(receipt => restored.Contains(receipt.CandidateId));
                }

                return result;
            },
            cancellationToken);

    /// <summary>
    /// The prepared plan; Conflict when it is unknown or was made for another account than the
    /// current session's.
    /// </summary>
    private FolderEmptySnapshot GetPlan(ImapSession session, Guid planId)
    {
        lock (_folderEmptyPlans)
        {
            // Account ids are compared ignoring case.
            return _folderEmptyPlans.TryGetValue(planId, out var snapshot)
                && string.Equals(snapshot.AccountId, session.Account.AccountId, StringComparison.OrdinalIgnoreCase)
                    ? snapshot
                    : throw new OrganizationException(OrganizationFailureKind.Conflict);
        }
    }

    private static async Task<IReadOnlyList<IMailFolder>> ListSelectableFoldersAsync(ImapClient client, CancellationToken cancellationToken)
    {
        // Only the first personal namespace is listed. The false argument asks for every folder,
        // not just subscribed ones, and Count and Unread are fetched through STATUS at the same
        // time.
        var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0], StatusItems.Count | StatusItems.Unread, false, cancellationToken);
        // Leaves out folders the server marks \NoSelect, which cannot be opened, and folders that
        // no longer exist.
        return folders.Where(folder => folder.Exists && (folder.Attributes & FolderAttributes.NoSelect) == 0).ToArray();
    }

    private static OrganizationMailboxFolder ToMailboxFolder(ImapClient client, IMailFolder folder) =>
        new(folder.FullName, DisplayNameOf(client, folder), folder.Count, Math.Min(folder.Unread, folder.Count), IsInbox(client, folder));

    /// <summary>
    /// Compared ignoring case, matching how IMAP treats the name INBOX.
    /// </summary>
    private static bool IsInbox(ImapClient client, IMailFolder folder) =>
        string.Equals(folder.FullName, client.Inbox.FullName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Folders other than the Inbox are shown by their full path, parent names included.
    /// </summary>
    private static string DisplayNameOf(ImapClient client, IMailFolder folder) =>
        IsInbox(client, folder) ? "Inbox" : folder.FullName;

    /// <summary>A prepared folder empty: its plan, the UIDs it saw and the receipts of what it moved.</summary>
    private sealed record FolderEmptySnapshot(OrganizationFolderEmptyPlan Plan, string AccountId, uint UidValidity, IReadOnlyList<uint> Uids)
    {
        /// <summary>
        /// Mutable and shared between calls; guarded by the lock on _folderEmptyPlans, not by the
        /// record.
        /// </summary>
        public List<OrganizationMovedMessageReceipt> Receipts { get; } = [];
    }
}
