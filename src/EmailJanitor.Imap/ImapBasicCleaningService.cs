using System.Net.Sockets;
using EmailJanitor.Abstractions;
using MailKit;
using MailKit.Net.Imap;

namespace EmailJanitor.Imap;

/// <summary>
/// Basic Clean on the connection's current IMAP session: a read-only scan of the Inbox for junk,
/// guarded by the senders the user has written to, and the move of chosen messages to \Trash.
/// </summary>
public sealed class ImapBasicCleaningService : IBasicCleaningService
{
    private const int BatchSize = 200;

    private static readonly string[] CampaignHeaders =
        ["X-Campaign", "X-Campaign-Id", "X-CampaignID", "X-Mailgun-Campaign-Id", "X-MC-User", "X-SG-EID", "X-Promotion"];

    private static readonly string[] PromotionWords =
        ["sale", "% off", "deal", "offer", "coupon", "discount", "promo", "free shipping", "limited time"];

    /// <summary>
    /// The rule table: the first rule whose evidence the headers give names the message's
    /// category; the message is proposed only if that category is enabled.
    /// </summary>
    private static readonly (BasicJunkCategory Category, Func<IMessageSummary, bool> Evidence)[] Rules =
    [
        (BasicJunkCategory.SocialNotification, m => (IsBulk(m) || IsAutoSubmitted(m)) &&
            OrganizationMessageClassifier.IsSocialSender(m.Envelope?.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty)),
        (BasicJunkCategory.Advertising, m => CampaignHeaders.Any(header => m.Headers?.Contains(header) == true) ||
            (IsBulk(m) && PromotionWords.Any(w => (m.Envelope?.Subject ?? string.Empty).Contains(w, StringComparison.OrdinalIgnoreCase)))),
        (BasicJunkCategory.Newsletter, m => m.Headers?.Contains("List-Id") == true),
        (BasicJunkCategory.MarketingBulk, IsBulk),
    ];

    private static readonly string[] FetchedHeaders = ["List-Unsubscribe", "List-Id", "Precedence", "Auto-Submitted", .. CampaignHeaders];

    private readonly ImapEmailConnection _connection;

    public ImapBasicCleaningService(ImapEmailConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
    }

    public async Task<BasicScanResult> ScanAsync(
        BasicScanOptions options,
        IProgress<BasicScanProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(progress);
        try
        {
            return await OnSessionAsync(async client =>
            {
                var protectedSenders = await ReadProtectedSendersAsync(client, progress, cancellationToken);
                var inbox = client.Inbox;
                await inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
                var request = new FetchRequest(
                    MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate,
                    FetchedHeaders);
                var candidates = new List<BasicJunkCandidate>();
                int scanned = 0, protectedCount = 0;
                progress.Report(new BasicScanProgress(BasicScanPhase.Inbox, 0, 0, 0, 0, inbox.Count));
                for (var start = 0; start < inbox.Count; start += BatchSize)
                {
                    var end = Math.Min(start + BatchSize, inbox.Count) - 1;
                    foreach (var message in await inbox.FetchAsync(start, end, request, cancellationToken))
                    {
                        scanned++;
                        var (category, evidence) = Rules.FirstOrDefault(rule => rule.Evidence(message));
                        if (evidence is null || !IsEnabled(options, category))
                        {
                            continue;
                        }

                        var sender = message.Envelope?.From.Mailboxes.FirstOrDefault();
                        if (protectedSenders.Contains(OrganizationIdentity.NormalizeAddress(sender?.Address)))
                        {
                            protectedCount++;
                            continue;
                        }

                        candidates.Add(new BasicJunkCandidate(
                            Guid.NewGuid(),
                            sender?.Name ?? string.Empty,
                            sender?.Address ?? string.Empty,
                            message.Envelope?.Subject ?? string.Empty,
                            message.InternalDate ?? message.Envelope?.Date,
                            category,
                            inbox.FullName,
                            inbox.UidValidity,
                            message.UniqueId.Id));
                    }

                    progress.Report(new BasicScanProgress(BasicScanPhase.Inbox, scanned, candidates.Count, protectedCount, scanned, inbox.Count));
                }

                return new BasicScanResult(scanned, protectedCount, candidates);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not (OperationCanceledException or BasicCleaningException))
        {
            throw new BasicCleaningException(MapFailure(exception), exception);
        }
    }

    public async Task<BasicTrashResult> MoveToTrashAsync(
        BasicJunkCandidate[] candidates,
        IProgress<BasicTrashProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(progress);
        var moved = new List<Guid>();
        BasicTrashResult Result(BasicCleaningFailureKind? failure) =>
            new(candidates.Length, moved.Count, candidates.Length - moved.Count, moved.ToArray(), failure);

        try
        {
            return await OnSessionAsync(async client =>
            {
                // Without UIDPLUS the server can't name the UIDs it moved.
                if (!client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                {
                    return Result(BasicCleaningFailureKind.TrashOperationUnavailable);
                }

                var trash = ImapOrganizationService.FindSpecialFolder(client, SpecialFolder.Trash);
                if (trash is null)
                {
                    return Result(BasicCleaningFailureKind.TrashUnavailable);
                }

                progress.Report(new BasicTrashProgress(0, candidates.Length, "Moving the confirmed messages to Trash"));
                foreach (var group in candidates.GroupBy(candidate => candidate.FolderFullName))
                {
                    var folder = await client.GetFolderAsync(group.Key, cancellationToken);
                    await folder.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
                    if (group.Any(candidate => candidate.FolderUidValidity != folder.UidValidity))
                    {
                        return Result(BasicCleaningFailureKind.InboxChanged);
                    }

                    foreach (var batch in group.Chunk(BatchSize))
                    {
                        var uids = batch.Select(candidate => new UniqueId(candidate.MessageUid)).ToList();
                        var map = await folder.MoveToAsync(uids, trash, cancellationToken);
                        var confirmed = map.Source.Select(uid => uid.Id).ToHashSet();
                        moved.AddRange(batch.Where(candidate => confirmed.Contains(candidate.MessageUid)).Select(candidate => candidate.CandidateId));
                        progress.Report(new BasicTrashProgress(moved.Count, candidates.Length, $"Moved {moved.Count:N0} of {candidates.Length:N0} messages to Trash"));
                    }
                }

                return Result(null);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Result(BasicCleaningFailureKind.OperationCancelled);
        }
        catch (Exception exception)
        {
            return Result(exception is BasicCleaningException failure ? failure.FailureKind : MapFailure(exception));
        }
    }

    /// <summary>
    /// Runs the operation on the current session's client, holding the connection's gate so no
    /// other operation uses the session meanwhile.
    /// </summary>
    private Task<T> OnSessionAsync<T>(Func<ImapClient, Task<T>> operation, CancellationToken cancellationToken) =>
        _connection.OnSessionAsync((client, _) => operation(client), _ => new BasicCleaningException(BasicCleaningFailureKind.ConnectionInterrupted), cancellationToken);

    /// <summary>
    /// The addresses the user has written to (To, Cc and Bcc of the Sent folder), read-only.
    /// </summary>
    private static async Task<HashSet<string>> ReadProtectedSendersAsync(
        ImapClient client,
        IProgress<BasicScanProgress> progress,
        CancellationToken cancellationToken)
    {
        progress.Report(new BasicScanProgress(BasicScanPhase.ProtectedSenders, 0, 0, 0, 0, 0));
        try
        {
            return await ImapOrganizationService.ReadSentRecipientsAsync(
                client, (read, total) => progress.Report(new BasicScanProgress(BasicScanPhase.ProtectedSenders, 0, 0, 0, read, total)), cancellationToken)
                ?? throw new BasicCleaningException(BasicCleaningFailureKind.ProtectionIncomplete);
        }
        catch (Exception exception) when (exception is ImapCommandException or FolderNotFoundException)
        {
            throw new BasicCleaningException(BasicCleaningFailureKind.ProtectionIncomplete, exception);
        }
    }

    private static bool IsBulk(IMessageSummary message) => message.Headers is { } headers && OrganizationMessageClassifier.IsBulk(headers);

    private static bool IsAutoSubmitted(IMessageSummary message) =>
        message.Headers?["Auto-Submitted"]?.Trim().Equals("no", StringComparison.OrdinalIgnoreCase) == false;

    private static bool IsEnabled(BasicScanOptions options, BasicJunkCategory category) => category switch
    {
        BasicJunkCategory.Advertising => options.AdvertisingPromotions,
        BasicJunkCategory.Newsletter => options.Newsletters,
        BasicJunkCategory.SocialNotification => options.SocialNotifications,
        _ => options.MarketingBulk
    };

    private static BasicCleaningFailureKind MapFailure(Exception exception) => exception switch
    {
        _ when ImapEmailConnection.IsTimeout(exception) => BasicCleaningFailureKind.OperationTimedOut,
        IOException or SocketException or ImapProtocolException or ServiceNotConnectedException or ServiceNotAuthenticatedException
            => BasicCleaningFailureKind.ConnectionInterrupted,
        _ => BasicCleaningFailureKind.Unknown
    };
}
