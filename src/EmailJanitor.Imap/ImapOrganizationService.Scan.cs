/*
 * Builds organization proposals from an IMAP mailbox without changing it. ScanForOrganizationAsync
 * first collects everyone the account has written to from the Sent folder. It then scans the Inbox
 * and, if the options ask for it, the other received-mail folders. Each folder's message summaries
 * are fetched in batches before any are classified. A message that has no reason to stay has its
 * body read and is classified, then becomes a candidate. PrepareSpamTrashAsync separately turns
 * the eligible messages in the Junk folder into Trash proposals. A single ScanRun carries the
 * options, the protected and own addresses, the current-day boundary, the collected candidates and
 * the counters, and it reports progress.
 */
using System.Net;
using System.Text.RegularExpressions;
using EmailJanitor.Abstractions;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;

namespace EmailJanitor.Imap;

/// <summary>
/// The read-only Organization scan and the Spam cleanup plan. Folders are opened with EXAMINE and
/// read with BODY.PEEK, so a scan changes no flag and moves nothing.
/// </summary>
public sealed partial class ImapOrganizationService
{
    /// <summary>
    /// Messages fetched per FETCH command: a folder of 600 is read as indexes 0–249, 250–499 and
    /// 500–599.
    /// </summary>
    private const int FetchBatchSize = 250;
    /// <summary>
    /// Maximum number of characters kept from a trimmed body. This text feeds the classifier, the
    /// content rules and SearchBodyText.
    /// </summary>
    private const int BodyTextLength = 4000;

    /// <summary>
    /// The only headers requested with each summary, so summary.Headers holds just these.
    /// CreateCandidateAsync reads them by name, and IsBulk receives the whole list.
    /// </summary>
    private static readonly string[] EvidenceHeaders =
    [
        "Authentication-Results", "List-Id", "List-Unsubscribe", "Precedence", "X-Spam-Flag", "X-Spam-Status",
        "Sender", "Importance", "X-Priority"
    ];

    /// <summary>
    /// Finds an address-like token in a display name, for example a name that is itself written as
    /// an address, so IsMixedSender can compare it with the real From address.
    /// </summary>
    private static readonly Regex AddressInName = new(@"[^\s<>""'()]+@[^\s<>""'()]+", RegexOptions.CultureInvariant);
    /// <summary>
    /// The first alternative removes a script or style element together with its content; the
    /// backreference requires the matching closing tag, and Singleline lets the content span lines.
    /// The second alternative removes any other tag.
    /// </summary>
    private static readonly Regex HtmlMarkup = new(
        @"<(script|style)\b.*?</\1\s*>|<[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// The first alternative matches a line break together with the horizontal space before it and
    /// all whitespace after it; the second matches a run of horizontal space. For example, "a  \n\n
    /// b" becomes "a\nb" in HtmlToText.
    /// </summary>
    private static readonly Regex Spaces = new(@"[ \t\r\f\v]*\n\s*|[ \t\f\v]+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Validates its arguments, then runs ScanAsync on a session supplied by RunOnSessionAsync,
    /// passing TemporaryServerBrowsingFailure as the failure kind.
    /// </summary>
    public Task<OrganizationScanResult> ScanForOrganizationAsync(
        OrganizationScanOptions options,
        IProgress<OrganizationScanProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(progress);
        return RunOnSessionAsync(
            session => ScanAsync(session, new ScanRun(session.Account, options, progress), cancellationToken),
            cancellationToken,
            OrganizationFailureKind.TemporaryServerBrowsingFailure);
    }

    /// <summary>
    /// Same session handling as the scan, but ScanRun gets no progress sink, so every Report call
    /// inside the spam plan does nothing.
    /// </summary>
    public Task<OrganizationSpamTrashPlan> PrepareSpamTrashAsync(
        OrganizationScanOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        return RunOnSessionAsync(
            session => PrepareSpamAsync(session, new ScanRun(session.Account, options, null), cancellationToken),
            cancellationToken,
            OrganizationFailureKind.TemporaryServerBrowsingFailure);
    }

    /// <summary>
    /// The Sent folder must be read before any folder is scanned, because CreateCandidateAsync
    /// looks up ProtectedSenders for each candidate.
    /// </summary>
    private async Task<OrganizationScanResult> ScanAsync(ImapSession session, ScanRun scan, CancellationToken cancellationToken)
    {
        scan.Report(OrganizationScanPhase.AccountOperation, "Opening the mailbox", 0, 0);
        await ReadProtectedSendersAsync(session.Client, scan, cancellationToken).ConfigureAwait(false);
        // With isInbox true, ScanFolderAsync always returns a summary, which is why the
        // null-forgiving operators below hold.
        var remainder = await ScanFolderAsync(session.Client.Inbox, true, scan, cancellationToken).ConfigureAwait(false);
        // Records each Inbox UID with its stay reason, keyed together with the account and the
        // Inbox UIDVALIDITY that the UIDs belong to. UIDs are unique within a folder, so
        // ToDictionary finds no duplicate keys.
        _inboxScanReasons = (
            session.Account.AccountId,
            session.Client.Inbox.UidValidity,
            remainder!.Messages!.ToDictionary(message => message.MessageUid, message => message.Reason));
        // Other folders add candidates and counters only; the remainder summary they would build
        // is discarded.
        if (scan.Options.IncludeOtherFolders)
        {
            foreach (var folder in await FindOtherReceivedFoldersAsync(session.Client, scan.Options, cancellationToken).ConfigureAwait(false))
            {
                await ScanFolderAsync(folder, false, scan, cancellationToken).ConfigureAwait(false);
            }
        }

        return new OrganizationScanResult(
            scan.Scanned, scan.Protected, scan.Junk, scan.CurrentDay, scan.Candidates, remainder);
    }

    /// <summary>
    /// Everyone the account has written to (To, Cc, Bcc of the Sent folder), less its own
    /// addresses. A Sent folder that is missing or can't be read stops the scan as
    /// SentVerificationUnsafe; a dropped connection keeps its own kind.
    /// </summary>
    private static async Task ReadProtectedSendersAsync(ImapClient client, ScanRun scan, CancellationToken cancellationToken)
    {
        scan.Report(OrganizationScanPhase.SenderProtection, "Finding the Sent folder", 0, 0);
        try
        {
            var recipients = await ReadSentRecipientsAsync(
                client, (read, total) => scan.Report(OrganizationScanPhase.SentMailCheck, "Checking sent mail", read, total), cancellationToken).ConfigureAwait(false)
                ?? throw new OrganizationException(OrganizationFailureKind.SentVerificationUnsafe);
            // Own addresses are removed, so a message the user sent to themselves does not make
            // their own address a protected sender.
            scan.ProtectedSenders.UnionWith(recipients.Except(scan.OwnAddresses));
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Network, timeout and protocol failures keep their kind. Anything else, including the
            // OrganizationException thrown above for a missing Sent folder, becomes
            // SentVerificationUnsafe.
            var kind = ToOrganizationException(exception).FailureKind;
            throw new OrganizationException(
                kind is OrganizationFailureKind.NetworkFailure or OrganizationFailureKind.ProviderTimeOut or OrganizationFailureKind.ProtocolFailure
                    ? kind
                    : OrganizationFailureKind.SentVerificationUnsafe,
                exception);
        }
    }

    /// <summary>
    /// Everyone the account has written to (To, Cc, Bcc of the Sent folder the server marks),
    /// normalized, read with EXAMINE; reports (read, total) after each batch. Null when the server
    /// marks no Sent folder. Shared with Basic Clean.
    /// </summary>
    internal static async Task<HashSet<string>?> ReadSentRecipientsAsync(
        ImapClient client,
        Action<int, int> report,
        CancellationToken cancellationToken)
    {
        if (FindSpecialFolder(client, SpecialFolder.Sent) is not { } sent)
        {
            return null;
        }

        await OpenReadOnlyAsync(sent, cancellationToken).ConfigureAwait(false);
        // Addresses are normalized before they are added, so an ordinal comparison is enough.
        var recipients = new HashSet<string>(StringComparer.Ordinal);
        // Batches use 0-based message indexes up to the Count reported when the folder was opened.
        for (var start = 0; start < sent.Count; start += FetchBatchSize)
        {
            var end = Math.Min(start + FetchBatchSize, sent.Count) - 1;
            // OfType drops summaries that came back without an envelope.
            foreach (var envelope in (await sent.FetchAsync(start, end, MessageSummaryItems.Envelope, cancellationToken).ConfigureAwait(false))
                .Select(summary => summary.Envelope).OfType<Envelope>())
            {
                recipients.UnionWith(envelope.To.Mailboxes.Concat(envelope.Cc.Mailboxes).Concat(envelope.Bcc.Mailboxes)
                    .Select(recipient => OrganizationIdentity.NormalizeAddress(recipient.Address)));
            }

            // Reports how many messages have been read so far, for example (250, 600) after the
            // first batch.
            report(end + 1, sent.Count);
        }

        // Drops the empty entry so that an address normalizing to an empty string never counts as
        // a protected sender.
        recipients.Remove(string.Empty);
        return recipients;
    }

    /// <summary>
    /// Classifies every message of one folder that may leave it and returns, for the Inbox, every
    /// message with the reason it stays (proposals stay unless selected).
    /// </summary>
    private static async Task<OrganizationInboxRemainderSummary?> ScanFolderAsync(
        IMailFolder folder,
        bool isInbox,
        ScanRun scan,
        CancellationToken cancellationToken)
    {
        // The UIDVALIDITY returned here is stored on every candidate from this folder, together
        // with its UID.
        var uidValidity = await OpenReadOnlyAsync(folder, cancellationToken).ConfigureAwait(false);
        // BodyStructure is requested so that ReadBodyTextAsync can find the text or HTML part
        // later without fetching the whole message.
        var request = new FetchRequest(
            MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate |
            MessageSummaryItems.Flags | MessageSummaryItems.BodyStructure,
            EvidenceHeaders);
        // All summaries are fetched first, so the header-reading progress finishes before the
        // per-message phase starts.
        var summaries = new List<IMessageSummary>();
        for (var start = 0; start < folder.Count; start += FetchBatchSize)
        {
            var end = Math.Min(start + FetchBatchSize, folder.Count) - 1;
            summaries.AddRange(await folder.FetchAsync(start, end, request, cancellationToken).ConfigureAwait(false));
            scan.Report(
                isInbox ? OrganizationScanPhase.FetchingHeaders : OrganizationScanPhase.KeywordRules,
                isInbox ? "Reading Inbox headers" : $"Reading {folder.FullName}",
                end + 1,
                folder.Count);
        }

        var messages = new List<OrganizationInboxRemainderMessage>();
        // Every message gets a remainder reason. A message that may leave its folder becomes a
        // candidate and is recorded as NotSelected, because a proposal stays unless the user
        // selects it.
        for (var index = 0; index < summaries.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var summary = summaries[index];
            var from = summary.Envelope?.From.Mailboxes.FirstOrDefault();
            var address = OrganizationIdentity.NormalizeAddress(from?.Address);
            var reason = GetStayReason(summary, address, isInbox, scan);
            scan.Scanned++;
            if (reason is null)
            {
                scan.Report(
                    isInbox ? OrganizationScanPhase.ReadingContent : OrganizationScanPhase.KeywordRules,
                    isInbox ? $"Reading message {index + 1:N0} of {summaries.Count:N0}" : $"Checking {folder.FullName}",
                    index + 1,
                    summaries.Count);
                // GetStayReason returns null only for a non-empty address, which is what the
                // null-forgiving from relies on. Messages outside the Inbox are marked as
                // supplemental sources.
                scan.Add(await CreateCandidateAsync(folder, uidValidity, summary, from!, address, !isInbox, scan, cancellationToken)
                    .ConfigureAwait(false));
                reason = OrganizationInboxRemainderReason.NotSelected;
            }
            else if (reason == OrganizationInboxRemainderReason.ReceivedAfterCutoff)
            {
                // Only mail received after the cutoff is counted here; mail whose received date is
                // unverified is not counted.
                scan.CurrentDay++;
            }

            messages.Add(ToRemainderMessage(summary, reason.Value));
        }

        // For other folders, only the candidates and counters matter.
        if (!isInbox)
        {
            return null;
        }

        scan.Report(OrganizationScanPhase.InboxClassification, "Classifying your inbox", summaries.Count, summaries.Count);
        return ToRemainderSummary(messages);
    }

    /// <summary>One Inbox message that stays, with the reason it stays.</summary>
    private static OrganizationInboxRemainderMessage ToRemainderMessage(IMessageSummary summary, OrganizationInboxRemainderReason reason)
    {
        // When the display name is empty, the address is used as the name.
        var from = summary.Envelope?.From.Mailboxes.FirstOrDefault();
        var address = OrganizationIdentity.NormalizeAddress(from?.Address);
        return new OrganizationInboxRemainderMessage(
            summary.UniqueId.Id,
            from?.Name is { Length: > 0 } name ? name : address,
            address,
            summary.Envelope?.Subject ?? string.Empty,
            summary.InternalDate,
            reason);
    }

    /// <summary>The Inbox remainder: every message that stays, counted by its reason.</summary>
    private static OrganizationInboxRemainderSummary ToRemainderSummary(IReadOnlyList<OrganizationInboxRemainderMessage> messages)
    {
        // Each reason is counted with its own pass over the list. The reasons that ScanFolderAsync
        // never assigns are counted as 0.
        int Count(OrganizationInboxRemainderReason reason) => messages.Count(message => message.Reason == reason);
        return new OrganizationInboxRemainderSummary(
            messages.Count,
            Count(OrganizationInboxRemainderReason.ReceivedAfterCutoff),
            Count(OrganizationInboxRemainderReason.ArrivedAfterScan),
            Count(OrganizationInboxRemainderReason.NotSelected),
            Count(OrganizationInboxRemainderReason.ReceivedDateUnverified),
            0,
            Count(OrganizationInboxRemainderReason.MarkedDeleted),
            Count(OrganizationInboxRemainderReason.MetadataUnavailable),
            Count(OrganizationInboxRemainderReason.Excluded),
            true,
            messages);
    }

    /// <summary>
    /// Why a message is not proposed at all: already marked deleted, no sender, sent from one of
    /// the user's own addresses, or (in the Inbox, with current-day protection on) received after
    /// the cutoff or at a time the server did not give. Null when it may be proposed.
    /// </summary>
    private static OrganizationInboxRemainderReason? GetStayReason(
        IMessageSummary summary,
        string address,
        bool isInbox,
        ScanRun scan)
    {
        // The order of checks decides the reason. A deleted message from one of the user's own
        // addresses reports MarkedDeleted, not Excluded.
        if (summary.Flags?.HasFlag(MessageFlags.Deleted) == true)
        {
            return OrganizationInboxRemainderReason.MarkedDeleted;
        }

        if (address.Length == 0)
        {
            return OrganizationInboxRemainderReason.MetadataUnavailable;
        }

        if (scan.OwnAddresses.Contains(address))
        {
            return OrganizationInboxRemainderReason.Excluded;
        }

        // Outside the Inbox, or with current-day protection off, the received time is never
        // checked.
        if (!isInbox || scan.CurrentDayBoundary is not { } boundary)
        {
            return null;
        }

        // With a boundary of 06:00 today, mail received at 07:15 stays as ReceivedAfterCutoff,
        // mail received at 05:59 may be proposed, and mail without an internal date stays as
        // ReceivedDateUnverified.
        return summary.InternalDate is not { } received
            ? OrganizationInboxRemainderReason.ReceivedDateUnverified
            : received >= boundary ? OrganizationInboxRemainderReason.ReceivedAfterCutoff : null;
    }

    private static async Task<OrganizationCandidate> CreateCandidateAsync(
        IMailFolder folder,
        uint uidValidity,
        IMessageSummary summary,
        MailboxAddress from,
        string address,
        bool isSupplementalSource,
        ScanRun scan,
        CancellationToken cancellationToken)
    {
        // If the server returned no headers, an empty list makes every header lookup below return
        // null.
        var headers = summary.Headers ?? new HeaderList();
        var (bodyText, bodyFailed) = await ReadBodyTextAsync(folder, summary, cancellationToken).ConfigureAwait(false);
        // Importance is set by the Flagged flag, an Importance header of "high", or an X-Priority
        // that starts with 1 or 2. Spam evidence is X-Spam-Flag "YES", an X-Spam-Status starting
        // with "Yes", or a $Junk or Junk keyword. DMARC failure is searched across every
        // Authentication-Results header.
        var facts = new OrganizationMessageFacts(
            from.Name ?? string.Empty,
            address,
            summary.Envelope?.Subject ?? string.Empty,
            bodyText,
            summary.Flags?.HasFlag(MessageFlags.Flagged) == true ||
                string.Equals(headers["Importance"]?.Trim(), "high", StringComparison.OrdinalIgnoreCase) ||
                headers["X-Priority"]?.Trim() is ['1' or '2', ..],
            string.Equals(headers["X-Spam-Flag"]?.Trim(), "YES", StringComparison.OrdinalIgnoreCase) ||
                headers["X-Spam-Status"]?.TrimStart().StartsWith("Yes", StringComparison.OrdinalIgnoreCase) == true ||
                summary.Keywords?.Overlaps(["$Junk", "Junk"]) == true,
            headers.Any(header =>
                header.Field.Equals("Authentication-Results", StringComparison.OrdinalIgnoreCase) &&
                header.Value.Contains("dmarc=fail", StringComparison.OrdinalIgnoreCase)),
            IsMixedSender(from, address, headers["Sender"]),
            headers["List-Id"] is not null,
            OrganizationMessageClassifier.IsBulk(headers),
            scan.ProtectedSenders.Contains(address));

        var classification = OrganizationMessageClassifier.Classify(facts);
        var proposedFolder = classification.Folder;
        var isTrash = classification.IsTrash;
        // User content rules are matched against the subject, sender name, address and the
        // shortened body text.
        var rule = scan.Options.ApplyUserContentRules
            ? OrganizationMessageClassifier.MatchContentRule(scan.Options.Rules, facts.Subject, facts.SenderName, address, bodyText)
            : null;
        if (rule is { Rule: var contentRule })
        {
            // A rule's built-in destination (or Trash) becomes the proposal; a custom destination is
            // chosen by name in Review, so the built-in proposal only stays as its fallback.
            isTrash = !contentRule.DestinationIsCustom && contentRule.DestinationName.Trim().Equals(TrashDisplayName, StringComparison.OrdinalIgnoreCase);
            // The proposed folder is the first built-in folder whose display name equals the
            // rule's destination. If the destination is custom or matches no built-in name, the
            // classifier's folder is used, and Updates when the classifier gave none. A Trash
            // destination leaves no folder.
            proposedFolder = isTrash
                ? null
                : Enum.GetValues<ProFolder>().Cast<ProFolder?>().FirstOrDefault(value =>
                      !contentRule.DestinationIsCustom &&
                      ProFolderNames.GetDisplayName(value!.Value).Equals(contentRule.DestinationName.Trim(), StringComparison.OrdinalIgnoreCase))
                  ?? classification.Folder ?? ProFolder.Updates;
        }

        // Amount, due date and auto-pay are read only for bill, receipt and renewal intents; every
        // other intent gets the tuple's default values.
        var (amount, dueDate, autoPay) = classification.Intent is "bill" or "receipt" or "renewal"
            ? OrganizationMessageClassifier.ReadBillFacts(facts)
            : default;
        // An empty company name means the sender is not known, and CompanyLabel is then left null.
        var company = KnownCompanySenderLookup.TryGetCompanyName(address);
        return new OrganizationCandidate
        {
            CandidateId = Guid.NewGuid(),
            AccountId = scan.Account.AccountId,
            FolderFullName = folder.FullName,
            FolderUidValidity = uidValidity,
            MessageUid = summary.UniqueId.Id,
            SenderName = facts.SenderName.Length > 0 ? facts.SenderName : address,
            SenderAddress = address,
            Subject = facts.Subject,
            ReceivedAt = summary.InternalDate,
            ProposedFolder = proposedFolder,
            IsTrashRecommendation = isTrash,
            ClassificationIntent = classification.Intent,
            ClassificationReason = classification.Reason,
            ClassificationStep = classification.Step,
            CompanyLabel = company.Length > 0 ? company : null,
            Amount = amount,
            DueDate = dueDate,
            AutoPay = autoPay,
            WasContentRuleApplied = rule is not null,
            ContentRuleMatch = rule?.Term,
            ContentRuleDestinationName = rule?.Rule.DestinationName,
            WasContactProtected = facts.IsProtectedSender,
            IsMixedSender = facts.IsMixedSender,
            DmarcFailed = facts.DmarcFailed,
            BodyInspectionFailed = bodyFailed,
            IsSupplementalSource = isSupplementalSource,
            JunkCategory = classification.JunkCategory,
            SearchBodyText = bodyText.Length > 0 ? bodyText : null,
        };
    }

    /// <summary>
    /// The message's text body (an HTML-only body as plain text), shortened; failed when the
    /// message has no text body or the server won't give it.
    /// </summary>
    private static async Task<(string Text, bool Failed)> ReadBodyTextAsync(
        IMailFolder folder,
        IMessageSummary summary,
        CancellationToken cancellationToken)
    {
        // A text/plain part is preferred over HTML. A message with neither part is marked as a
        // failed body inspection.
        if ((summary.TextBody ?? summary.HtmlBody) is not BodyPart part)
        {
            return (string.Empty, true);
        }

        try
        {
            // Fetches only the chosen body part, by UID, not the whole message.
            var entity = await folder.GetBodyPartAsync(summary.UniqueId, part, cancellationToken).ConfigureAwait(false);
            var text = entity is TextPart textPart
                ? textPart.IsHtml ? HtmlToText(textPart.Text) : textPart.Text
                : string.Empty;
            text = text.Trim();
            // A 5,000-character body keeps only its first 4,000 characters after trimming.
            return (text.Length > BodyTextLength ? text[..BodyTextLength] : text, false);
        }
        catch (Exception exception) when (exception is ImapCommandException or MessageNotFoundException or FormatException or ParseException)
        {
            return (string.Empty, true);
        }
    }

    /// <summary>An HTML body as plain text, each run of spaces squeezed to one space or line break.</summary>
    private static string HtmlToText(string html) =>
        Spaces.Replace(WebUtility.HtmlDecode(HtmlMarkup.Replace(html, " ")), space => space.Value.Contains('\n') ? "\n" : " ");

    /// <summary>
    /// The display name shows another address than the real one, or the Sender header names
    /// another domain than From.
    /// </summary>
    private static bool IsMixedSender(MailboxAddress from, string address, string? senderHeader)
    {
        // For example, a display name that spells one address while the real From is a different
        // address counts as mixed. A name showing the same address does not.
        var shown = AddressInName.Match(from.Name ?? string.Empty);
        if (shown.Success && OrganizationIdentity.NormalizeAddress(shown.Value) is { Length: > 0 } named && named != address)
        {
            return true;
        }

        // The domains are compared as the text after the last '@', ordinally. A Sender on a
        // subdomain of the From domain therefore also counts as mixed.
        return MailboxAddress.TryParse(senderHeader ?? string.Empty, out var sender) &&
            OrganizationIdentity.NormalizeAddress(sender.Address) is { Length: > 0 } senderAddress &&
            !senderAddress[(senderAddress.LastIndexOf('@') + 1)..].Equals(address[(address.LastIndexOf('@') + 1)..], StringComparison.Ordinal);
    }

    /// <summary>
    /// The folders that hold received mail besides the Inbox: not special-use (Sent, Drafts, Trash,
    /// Junk, All Mail, Archive, ...), not a built-in or known destination, and selectable.
    /// </summary>
    private static async Task<IReadOnlyList<IMailFolder>> FindOtherReceivedFoldersAsync(
        ImapClient client,
        OrganizationScanOptions options,
        CancellationToken cancellationToken)
    {
        // Folder names to leave out: every built-in folder's display name, the known destinations
        // and the Archive name. They are compared case-insensitively against both the full path
        // and the leaf name.
        var skipped = new HashSet<string>(
            Enum.GetValues<ProFolder>().Select(ProFolderNames.GetDisplayName)
                .Concat(options.KnownDestinationFolders ?? [])
                .Append(ArchiveDisplayName),
            StringComparer.OrdinalIgnoreCase);
        // Folders flagged NoSelect or NonExistent cannot be opened, so they are left out.
        return (await ListFoldersAsync(client, cancellationToken).ConfigureAwait(false))
            .Where(folder =>
                (folder.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) == 0 &&
                !IsProtectedFolder(client, folder) &&
                !skipped.Contains(folder.FullName) &&
                !skipped.Contains(folder.Name))
            .ToArray();
    }

    /// <summary>
    /// Every Spam message as a Trash proposal, except mail marked deleted, mail after the current-day
    /// cutoff and mail that one of the user's content rules claims (by sender or subject).
    /// </summary>
    private static async Task<OrganizationSpamTrashPlan> PrepareSpamAsync(
        ImapSession session,
        ScanRun scan,
        CancellationToken cancellationToken)
    {
        // An account whose server marks no Junk folder gets an empty plan, not an error.
        var spam = FindSpecialFolder(session.Client, SpecialFolder.Junk);
        if (spam is null)
        {
            return new OrganizationSpamTrashPlan([]);
        }

        var uidValidity = await OpenReadOnlyAsync(spam, cancellationToken).ConfigureAwait(false);
        // Only envelope, date and flags are fetched; spam bodies and headers are never read.
        var request = new FetchRequest(
            MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate | MessageSummaryItems.Flags);
        var candidates = new List<OrganizationCandidate>();
        for (var start = 0; start < spam.Count; start += FetchBatchSize)
        {
            var end = Math.Min(start + FetchBatchSize, spam.Count) - 1;
            foreach (var summary in await spam.FetchAsync(start, end, request, cancellationToken).ConfigureAwait(false))
            {
                var from = summary.Envelope?.From.Mailboxes.FirstOrDefault();
                var address = OrganizationIdentity.NormalizeAddress(from?.Address);
                var subject = summary.Envelope?.Subject ?? string.Empty;
                // With current-day protection on, a message without a received date is also
                // skipped. Content rules are matched here on subject, sender name and address
                // only, without any body text.
                if (summary.Flags?.HasFlag(MessageFlags.Deleted) == true ||
                    (scan.CurrentDayBoundary is { } boundary && (summary.InternalDate is not { } received || received >= boundary)) ||
                    (scan.Options.ApplyUserContentRules &&
                     OrganizationMessageClassifier.MatchContentRule(scan.Options.Rules, subject, from?.Name ?? string.Empty, address) is not null))
                {
                    continue;
                }

                // Every spam proposal gets the same fixed classification: Trash, intent "spam",
                // step 1.
                candidates.Add(new OrganizationCandidate
                {
                    CandidateId = Guid.NewGuid(),
                    AccountId = scan.Account.AccountId,
                    FolderFullName = spam.FullName,
                    FolderUidValidity = uidValidity,
                    MessageUid = summary.UniqueId.Id,
                    SenderName = from?.Name is { Length: > 0 } name ? name : address,
                    SenderAddress = address,
                    Subject = subject,
                    ReceivedAt = summary.InternalDate,
                    IsTrashRecommendation = true,
                    ClassificationIntent = "spam",
                    ClassificationReason = "SPAM_THREAT_EVIDENCE",
                    ClassificationStep = 1,
                    IsSpamCleanup = true,
                    IsSupplementalSource = true,
                });
            }
        }

        // DistinctBy keeps the first candidate for each folder, UIDVALIDITY and UID combination.
        return new OrganizationSpamTrashPlan(
            candidates.DistinctBy(candidate => (candidate.FolderFullName, candidate.FolderUidValidity, candidate.MessageUid)).ToArray());
    }

    /// <summary>
    /// The state and counts of one scan.
    /// </summary>
    private sealed class ScanRun(
        ConnectedAccountContext account,
        OrganizationScanOptions options,
        IProgress<OrganizationScanProgress>? progress)
    {
        public ConnectedAccountContext Account => account;

        public OrganizationScanOptions Options => options;

        /// <summary>
        /// The user's own addresses, the connected one included; their mail stays in place.
        /// </summary>
        public HashSet<string> OwnAddresses { get; } = new(
            (options.OwnEmailAddresses ?? []).Append(account.EmailAddress)
                .Select(OrganizationIdentity.NormalizeAddress)
                .Where(address => address.Length > 0),
            StringComparer.Ordinal);

        /// <summary>
        /// Filled by ReadProtectedSendersAsync before any folder is scanned.
        /// </summary>
        public HashSet<string> ProtectedSenders { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Mail received at or after this moment is current-day mail; null when protection is off.
        /// </summary>
        public DateTimeOffset? CurrentDayBoundary { get; } = OrganizationCurrentDayPolicy.IsProtectionEnabled(options.DailyCutoff)
            ? OrganizationCurrentDayPolicy.GetCurrentDayBoundary(DateTimeOffset.Now, options.DailyCutoff, TimeZoneInfo.Local)
            : null;

        public List<OrganizationCandidate> Candidates { get; } = [];

        /// <summary>
        /// Incremented once for each message examined in any folder, whether it stays or becomes a
        /// candidate.
        /// </summary>
        public int Scanned { get; set; }

        /// <summary>
        /// Changed only through Add.
        /// </summary>
        public int Protected { get; private set; }

        public int Junk { get; private set; }

        /// <summary>
        /// Incremented by ScanFolderAsync for each Inbox message received after the cutoff.
        /// </summary>
        public int CurrentDay { get; set; }

        /// <summary>
        /// A candidate can count toward both totals: a protected sender whose message is still
        /// recommended for Trash adds one to Protected and one to Junk.
        /// </summary>
        public void Add(OrganizationCandidate candidate)
        {
            Candidates.Add(candidate);
            Protected += candidate.WasContactProtected || candidate.ClassificationIntent == "protected" ? 1 : 0;
            Junk += candidate.IsTrashRecommendation ? 1 : 0;
        }

        /// <summary>
        /// Sends a snapshot of the current counters with each progress step; this does nothing when
        /// no progress sink was given.
        /// </summary>
        public void Report(OrganizationScanPhase phase, string detail, int completed, int total) =>
            progress?.Report(new OrganizationScanProgress(
                phase, detail, Scanned, Candidates.Count, Protected, Junk, CurrentDay, completed, total));
    }
}
