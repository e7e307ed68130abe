/*
 * Runs a scan of the connected mailbox and turns the result into a reviewable list of move
 * candidates, while keeping a table of per-mailbox scan counters. ScanAsync clears earlier review
 * state and creates a linked cancellation source. It applies progress reports to the shared count
 * properties and the active counter row, then calls the organization service. Sender memory,
 * mixed-sender flags and learning suggestions then choose each candidate's destination. Init,
 * Begin, Update and Finish counter methods share the active-row field, and the queued-connection
 * methods replace the same _operationCancellation field that ScanAsync uses.
 */
using System.ComponentModel;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Controls;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.Views;
using Microsoft.Win32;

namespace EmailJanitor.Desktop.ViewModels;
public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// applyUserContentRules controls content rules and legacy folder cleanup. With
    /// deferConnectionFailure set, a network or temporary server failure leaves the reconnect
    /// notice showing and records the kind in DeferredQueueScanFailure, instead of showing the
    /// error screen.
    /// </summary>
    private async Task ScanAsync(bool applyUserContentRules, bool deferConnectionFailure = false)
    {
        // Captured before any await so that, after the service returns, a change of account or
        // SessionId can be detected and the stale result thrown away.
        var scanAccount = Account;
        if (scanAccount is null)
        {
            return;
        }
        // Cleanup is authorized only when content rules are applied and IncludeOtherFolders is on.
        // The same value is passed into the scan options below.
        _legacyFolderCleanupAuthorized = applyUserContentRules && IncludeOtherFolders;
        // A queued scan that preserves its screen keeps the counter rows the queue set up.
        // Otherwise the table is rebuilt with a single row for this account, marked active with
        // zero counts.
        if (!PreserveQueuedScanScreen)
        {
            InitializeMailboxScanCounters([scanAccount.EmailAddress], []);
            BeginMailboxScanCounters(scanAccount.EmailAddress, retrying: false);
        }
        // Drops everything left from a previous review, combined or single, so no old candidate,
        // notice or preview survives into this scan.
        _isCombinedReviewSession = false;
        _reviewAccountDisplayNames.Clear();
        ClearReviewPreview();
        Candidates.Clear();
        ResetReviewDestinationFilter();
        IsConfirmationOpen = false;
        IsCancelReviewConfirmationOpen = false;
        IsFirstRunNoticeOpen = false;
        ResetSenderMemoryReviewSession();
        ClearScheduledMovedAudit();
        ReviewNotice = string.Empty;
        ErrorTitle = string.Empty;
        ErrorDetail = string.Empty;
        ResetCounts();
        _inboxPreviewSnapshots = [];
        ProposedInboxRemainder.Clear();
        ScanPhase = OrganizationScanPhase.AccountOperation;
        ProgressStage = "Building sender protection. Preparing the sent-mail protection check.";
        State = OrganizationUiState.Scanning;
        // Any earlier source is disposed before it is replaced. Linking to _lifetime means ending
        // the view model's lifetime also cancels the scan.
        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // The dispatcher is taken from the thread that starts the scan, so progress updates are
        // applied through it rather than on the service's thread.
        var progress = new DispatcherProgress<OrganizationScanProgress>(
            Dispatcher.CurrentDispatcher,
            update =>
            {
                // On a phase change the completed count is zeroed first, so the new phase does not
                // briefly show the old phase's completion.
                if (ScanPhase != update.Phase)
                {
                    ScanPhase = update.Phase;
                    OperationCompleted = 0;
                    OperationTotal = update.OperationTotal;
                }
                // The detail goes into the backing field, and ProgressDetail is raised by hand so
                // the bound text and the composed ProgressStage both pick it up.
                _scanProgressDetail = update.Detail;
                OnPropertyChanged(nameof(ProgressDetail));
                ScannedCount = update.Scanned;
                ProposedCount = update.Proposed;
                ProtectedCount = update.Protected;
                JunkSkippedCount = update.JunkSkipped;
                CurrentDayProtectedCount = update.CurrentDayProtected;
                OperationTotal = update.OperationTotal;
                OperationCompleted = update.OperationCompleted;
                ProgressStage = $"{ProgressHeading}. {ProgressDetail}.";
                // Copies the counts just set into the active mailbox row and raises the totals.
                UpdateMailboxScanCounters();
            });

        try
        {
            // ConfigureAwait(true) keeps the rest of the method on the UI context, since it sets
            // bound properties. A failed rule load stops the scan as a LocalRuleFailure before the
            // mailbox is touched.
            await _contentRuleLoadTask.ConfigureAwait(true);
            if (_contentRuleLoadFailed)
            {
                throw new OrganizationException(OrganizationFailureKind.LocalRuleFailure);
            }
            if (applyUserContentRules)
            {
                EnsureInteractiveRuleDestinations();
            }
            // The known-folder list joins the stored custom folders with every interactive rule's
            // destination, even when rules are not applied, and removes duplicates
            // case-insensitively. Example: store ["Receipts"] plus a rule destination "receipts"
            // gives the single entry "Receipts", because Distinct keeps the first one. The
            // own-address list is null when no provider is set.
            var result = await _organizationService.ScanForOrganizationAsync(
                new OrganizationScanOptions(
                    _dailyCutoff,
                    applyUserContentRules ? GetInteractiveContentRules() : [],
                    applyUserContentRules,
                    OwnEmailAddressesProvider?.Invoke(),
                    (await _customFolderStore.LoadAsync(
                        scanAccount.AccountId, _operationCancellation.Token))
                        .Concat(GetInteractiveContentRules().Select(rule => rule.DestinationName))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                    _legacyFolderCleanupAuthorized),
                progress,
                _operationCancellation.Token);

            // The final result replaces the last progress counts. JunkSkippedCount takes the
            // result's JunkProposed value.
            ScannedCount = result.Scanned;
            ProposedCount = result.Candidates.Count;
            ProtectedCount = result.Protected;
            JunkSkippedCount = result.JunkProposed;
            CurrentDayProtectedCount = result.CurrentDayProtected;
            UpdateMailboxScanCounters();
            SetInboxRemainder(result.InboxRemainder);
            OperationCompleted = result.Scanned;
            // The total never drops below the scanned count. Example: progress total 500 with 520
            // scanned gives 520.
            OperationTotal = Math.Max(OperationTotal, result.Scanned);
            // Cancellation is checked after the service returns. A disconnected account or a new
            // SessionId is also raised as cancellation, so the outer handler discards the result.
            _operationCancellation.Token.ThrowIfCancellationRequested();
            if (Account is null || Account.SessionId != scanAccount.SessionId)
            {
                throw new OperationCanceledException(_operationCancellation.Token);
            }
            var learnedSenderMemory = await LoadSenderMemorySafelyAsync(scanAccount.AccountId, _operationCancellation.Token);
            // First throws when DestinationOptions holds no trash option, so the list is expected
            // to contain one.
            var trashOption = DestinationOptions.First(option => option.IsTrash);
            // Mark senders whose remembered decisions are mixed or disagree with each other.
            var scanCandidates = result.Candidates.ToList();
            // A sender is flagged when any remembered decision is marked mixed or when the
            // memories hold more than one distinct ApprovedIntent. With no memories the distinct
            // count is 0, so the sender is skipped. Flagged records are replaced by index because
            // with creates a new value.
            foreach (var group in scanCandidates.GroupBy(candidate => candidate.SenderAddress))
            {
                var memories = learnedSenderMemory.Values.Where(memory => memory.ExactFrom == group.Key).ToArray();
                if (!memories.Any(memory => memory.MixedAddress)
                    && memories.Select(memory => memory.ApprovedIntent).Distinct().Count() <= 1)
                {
                    continue;
                }
                foreach (var member in group.ToArray())
                {
                    scanCandidates[scanCandidates.IndexOf(member)] = member with { IsMixedSender = true };
                }
            }
            // Pending learning writes are awaited so that SuggestAsync runs after them.
            await _learningWrites;
            IReadOnlyDictionary<Guid, OrganizationLearningEngine.Suggestion> learnedProposals =
                new Dictionary<Guid, OrganizationLearningEngine.Suggestion>();
            // Any learning failure other than cancellation leaves the suggestions empty and sets a
            // notice. Cancellation is rethrown so the outer handler resets the screen.
            if (_learningEngine is not null)
            {
                try
                {
                    learnedProposals = await _learningEngine.SuggestAsync(
                        scanAccount.AccountId, scanCandidates, _operationCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    ReviewNotice = "Learning data could not be read. Standard classification was used.";
                }
            }
            // Candidates are added newest first. The trash option is the starting choice only for
            // trash recommendations; otherwise it is null.
            foreach (var raw in scanCandidates.OrderByDescending(candidate => candidate.ReceivedAt))
            {
            var candidate = raw;
            var selected = candidate.IsTrashRecommendation ? trashOption : null;
            var appliedMemory = false;
            // A content rule selects the option whose display name matches the rule destination
            // case-insensitively, or null when none matches. Memory and learning are then skipped
            // for that candidate.
            if (candidate.WasContentRuleApplied)
            {
                selected = DestinationOptions.FirstOrDefault(option =>
                    option.DisplayName.Equals(candidate.ContentRuleDestinationName, StringComparison.OrdinalIgnoreCase));
            }
            // Sender memory is keyed by account, sender and subject. It must match, allow a
            // correction and resolve to a destination. At classification step 14 it fills the
            // destination and marks the candidate as a memory fill. At other steps the destination
            // is kept and only wasSenderMemoryApplied is set, when CanAuthorize allows it.
            if (!candidate.WasContentRuleApplied
                && OrganizationSenderMemory.TryCreateMemoryKey(scanAccount.AccountId, candidate.SenderAddress, candidate.Subject, out var addressKey)
                && learnedSenderMemory.TryGetValue(addressKey, out var addressMemory)
                && OrganizationMemoryPolicy.Matches(addressMemory, candidate, scanAccount.AccountId)
                && OrganizationMemoryPolicy.CanSuggestCorrection(addressMemory, candidate)
                && TryResolveSenderMemoryDestination(addressMemory, out var addressDestination))
            {
                if (candidate.ClassificationStep == 14)
                {
                    selected = addressDestination;
                    candidate = candidate with { WasMemoryFill = true };
                }
                else if (OrganizationMemoryPolicy.CanAuthorize(addressMemory, candidate))
                {
                    appliedMemory = true;
                }
            }
            // A learning suggestion overrides the memory outcome and clears appliedMemory. A null
            // destination selects the non-trash Updates option. A destination that cannot be
            // resolved changes nothing.
            if (!candidate.WasContentRuleApplied
                && learnedProposals.TryGetValue(candidate.CandidateId, out var learnedSuggestion))
            {
                if (learnedSuggestion.Destination is not null
                    && TryResolveSenderMemoryDestination(learnedSuggestion.Destination, out var learnedDestination))
                {
                    selected = learnedDestination;
                    candidate = candidate with
                    {
                        WasMemoryFill = true,
                        ClassificationReason = learnedSuggestion.Explanation
                    };
                    appliedMemory = false;
                }
                else if (learnedSuggestion.Destination is null)
                {
                    selected = DestinationOptions.First(option =>
                        option.Value == ProFolder.Updates && !option.IsTrash);
                    candidate = candidate with
                    {
                        ClassificationReason = learnedSuggestion.Explanation
                    };
                    appliedMemory = false;
                }
            }
            // Stores the final version of the candidate, after any with changes, under its id. A
            // repeated id overwrites the earlier entry.
            _learningCandidateContext[candidate.CandidateId] = candidate;

            Candidates.Add(new OrganizationCandidateViewModel(
                candidate,
                DestinationOptions,
                OnCandidateChanged,
                OnCandidateDestinationChanged,
                selected,
                wasSenderMemoryApplied: appliedMemory,
                sourceAccountEmail: scanAccount.EmailAddress,
                sourceAccountId: scanAccount.AccountId));
            }

            // Example: with 1 current-day message the notice reads "1 current-day message stays in
            // Inbox."; with 12 it reads "12 current-day messages stay in Inbox." A learning notice set
            // above stays ahead of it.
            ReviewNotice = result.CurrentDayProtected <= 0
                ? ReviewNotice
                : (HasReviewNotice ? ReviewNotice + "\n" : string.Empty) +
                  $"{result.CurrentDayProtected:N0} current-day message{(result.CurrentDayProtected == 1 ? " stays" : "s stay")} in Inbox.\n" +
                  $"Mail after {CurrentDayCutoffTimeInput.Format(_dailyCutoff)} is treated as next-day email and stays in Inbox for the following organization run.";
            // The single-account preview holds exactly one snapshot of the list just built.
            // CaptureRecoveryReviews later refreshes its candidates from the live list.
            _inboxPreviewSnapshots =
            [
                CaptureCurrentReviewSnapshot(scanAccount.EmailAddress)
            ];
            // Filters, selection totals and indicators are refreshed once, after every candidate
            // is added, rather than per item.
            RefreshReviewDestinationFilter();
            OnCandidateChanged();
            RefreshSenderReputationIndicators();
            RefreshDestinationConflictIndicators();
            RefreshSenderMemorySummaryRules();
            State = Candidates.Count == 0 ? OrganizationUiState.Empty : OrganizationUiState.Review;
        }
        catch (OperationCanceledException)
        {
            // Covers user cancellation, lifetime shutdown and a session change. The partial list
            // is cleared and the screen returns to Ready.
            ResetCounts();
            Candidates.Clear();
            ResetReviewDestinationFilter();
            State = OrganizationUiState.Ready;
        }
        catch (OrganizationException exception) when (exception.FailureKind is OrganizationFailureKind.ScanCancelled)
        {
            // Stage-entry cancellation arrives as an application error; it is not
            // a mailbox failure and must return to a safe, unchanged screen.
            ResetCounts();
            // Unlike the plain cancellation handler, the destination filter is not reset here.
            Candidates.Clear();
            State = OrganizationUiState.Ready;
        }
        catch (OrganizationException exception)
            when (deferConnectionFailure
                  && IsReconnectableScanFailure(exception.FailureKind))
        {
            // The state stays Scanning with the reconnect notice, so the queue that passed
            // deferConnectionFailure can retry and read the recorded kind.
            DeferredQueueScanFailure = exception.FailureKind;
            ShowQueuedReconnectNotice();
        }
        catch (OrganizationException exception)
        {
            SetScanFailure(exception.FailureKind);
        }
        catch
        {
            // Any other exception is shown as UnexpectedError.
            SetScanFailure(OrganizationFailureKind.UnexpectedError);
        }
        finally
        {
            // Runs on every path. With the source nulled, RefreshCommands re-evaluates the
            // commands without an operation in progress.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Throws when no account is connected or the email is blank. The stored email is trimmed.
    /// Counters come from the row matching the email as passed, case-insensitively, and are null
    /// when no row matches.
    /// </summary>
    public OrganizationReviewSnapshot CaptureCurrentReviewSnapshot(string accountEmail)
    {
        var account = Account ?? throw new InvalidOperationException("No connected account is available.");
        ArgumentException.ThrowIfNullOrWhiteSpace(accountEmail);
        var candidates = Candidates
            .Select(candidate => new OrganizationReviewCandidateSnapshot(
                candidate.Candidate,
                candidate.DestinationOptions.ToArray(),
                candidate.SelectedDestination,
                candidate.WasSenderMemoryApplied,
                candidate.IsSelected))
            .ToArray();

        return new OrganizationReviewSnapshot(
            accountEmail.Trim(),
            account.AccountId,
            candidates,
            _inboxRemainder,
            MailboxScanCounters.FirstOrDefault(row =>
                row.AccountEmail.Equals(accountEmail, StringComparison.OrdinalIgnoreCase))?.Capture());
    }

    public bool HasFinishedScanTotals
    {
        get => _hasFinishedScanTotals;
        private set => SetProperty(ref _hasFinishedScanTotals, value);
    }

    /// <summary>
    /// These totals are computed on each read, so RefreshMailboxCounterTotals must raise them
    /// whenever a row changes.
    /// </summary>
    public int TotalMailboxScanned => MailboxScanCounters.Sum(row => row.ScannedCount);
    public int TotalMailboxProposed => MailboxScanCounters.Sum(row => row.ProposedCount);
    public int TotalMailboxCurrentDay => MailboxScanCounters.Sum(row => row.CurrentDayProtectedCount);
    public int TotalMailboxJunk => MailboxScanCounters.Sum(row => row.JunkSkippedCount);

    /// <summary>
    /// Builds one row per email, with duplicates differing only by case removed, so
    /// ["a@x","A@X","b@x"] gives two rows. Rows found in completed get their saved counts and a
    /// Scanned status. ToDictionary throws if two completed snapshots share an email ignoring case.
    /// </summary>
    public void InitializeMailboxScanCounters(
        IEnumerable<string> emails,
        IEnumerable<OrganizationReviewSnapshot> completed)
    {
        HasFinishedScanTotals = false;
        MailboxScanCounters.Clear();
        _activeMailboxCounters = null;
        var savedCounters = completed.ToDictionary(row => row.AccountEmail, StringComparer.OrdinalIgnoreCase);
        foreach (var email in emails.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var counters = new OrganizationMailboxScanCounters(email);
            if (savedCounters.TryGetValue(email, out var saved))
            {
                if (saved.ScanCounters is not null) counters.Update(saved.ScanCounters);
                counters.Status = saved.ScanCounters is null
                    ? "Scanned — earlier counts unavailable" : "Scanned";
            }
            MailboxScanCounters.Add(counters);
        }
        RefreshMailboxCounterTotals();
    }

    /// <summary>
    /// Clears the shared counts, then finds the row for the email or appends a new one, and zeroes
    /// it. Later progress updates write into this row.
    /// </summary>
    public void BeginMailboxScanCounters(string email, bool retrying)
    {
        HasFinishedScanTotals = false;
        ResetSharedScanCounters();
        _activeMailboxCounters = MailboxScanCounters.FirstOrDefault(row =>
            row.AccountEmail.Equals(email, StringComparison.OrdinalIgnoreCase));
        if (_activeMailboxCounters is null)
        {
            _activeMailboxCounters = new OrganizationMailboxScanCounters(email);
            MailboxScanCounters.Add(_activeMailboxCounters);
        }
        _activeMailboxCounters.Update(new OrganizationScanCounterSnapshot(0, 0, 0, 0));
        _activeMailboxCounters.Status = retrying ? "Reconnecting / scanning again" : "Preparing / scanning";
        RefreshMailboxCounterTotals();
    }

    public void ResetSharedScanCounters()
    {
        ScannedCount = 0;
        ProposedCount = 0;
        CurrentDayProtectedCount = 0;
        JunkSkippedCount = 0;
    }

    /// <summary>
    /// Does nothing without an active row. When succeeded is false, Proposed and Junk are zeroed
    /// and the scanned and current-day counts are kept. Example: 300 scanned, 40 proposed, 5 junk
    /// on failure gives 300 scanned, 0 proposed, 0 junk. The cancelled flag changes only the status
    /// text.
    /// </summary>
    public void FinishMailboxScanCounters(bool succeeded, bool cancelled = false)
    {
        if (_activeMailboxCounters is null)
        {
            return;
        }
        _activeMailboxCounters.Status = cancelled
            ? "Cancelled — partial scan"
            : succeeded ? "Scanned" : "Failed — partial scan";
        if (!succeeded)
        {
            _activeMailboxCounters.Update(_activeMailboxCounters.Capture() with { Proposed = 0, Junk = 0 });
        }
        RefreshMailboxCounterTotals();
    }

    private void UpdateMailboxScanCounters()
    {
        if (_activeMailboxCounters is null)
        {
            return;
        }
        _activeMailboxCounters.Update(
            new OrganizationScanCounterSnapshot(
                ScannedCount,
                ProposedCount,
                CurrentDayProtectedCount,
                JunkSkippedCount));
        RefreshMailboxCounterTotals();
    }

    private void RefreshMailboxCounterTotals()
    {
        OnPropertyChanged(nameof(TotalMailboxScanned));
        OnPropertyChanged(nameof(TotalMailboxProposed));
        OnPropertyChanged(nameof(TotalMailboxCurrentDay));
        OnPropertyChanged(nameof(TotalMailboxJunk));
    }

    public OrganizationFailureKind? LastScanFailureKind { get; private set; }
    public OrganizationFailureKind? DeferredQueueScanFailure { get; private set; }
    public bool PreserveQueuedScanScreen { get; set; }

    /// <summary>
    /// Only network failures and temporary server browsing failures count as reconnectable; every
    /// other kind goes to the error screen.
    /// </summary>
    public static bool IsReconnectableScanFailure(OrganizationFailureKind kind)
        => kind is OrganizationFailureKind.NetworkFailure
            or OrganizationFailureKind.TemporaryServerBrowsingFailure;

    /// <summary>
    /// Replaces the shared cancellation source and returns its token for the connection attempt.
    /// EndQueuedConnection disposes the source; ScanAsync also disposes any existing source before
    /// creating its own.
    /// </summary>
    public CancellationToken BeginQueuedConnection(bool reconnecting)
    {
        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        State = OrganizationUiState.Scanning;
        ProgressStage = reconnecting
            ? QueuedReconnectNotice
            : "Connecting to the selected mailbox. Nothing has moved.";
        return _operationCancellation.Token;
    }

    public void EndQueuedConnection()
    {
        _operationCancellation?.Dispose();
        _operationCancellation = null;
    }

    public void ShowQueuedReconnectNotice()
    {
        State = OrganizationUiState.Scanning;
        ProgressStage = QueuedReconnectNotice;
    }

    public void ShowQueuedScanFailure(OrganizationFailureKind kind)
    {
        SetScanFailure(kind);
    }

    /// <summary>
    /// Clears the review the same way ScanAsync does but leaves the mailbox counter table alone, so
    /// queued rows keep their status.
    /// </summary>
    public void PrepareForQueuedAccountScan()
    {
        _inboxPreviewSnapshots = [];
        ProposedInboxRemainder.Clear();
        _reviewAccountDisplayNames.Clear();
        ClearReviewPreview();
        Candidates.Clear();
        ResetReviewDestinationFilter();
        ResetSenderMemoryReviewSession();
        ResetCounts();
        ReviewNotice = string.Empty;
        _isCombinedReviewSession = false;
        State = OrganizationUiState.Ready;
    }
    public Func<Task>? BeforeConfirmedMovesAsync { get; set; }
    public Action? RecoveryReviewChanged { get; set; }

    /// <summary>
    /// Each stored snapshot keeps its header data but takes the current selections from live
    /// candidates whose SourceAccountId matches, case-insensitively. Edits made after the scan are
    /// therefore included.
    /// </summary>
    public OrganizationReviewSnapshot[] CaptureRecoveryReviews() =>
        _inboxPreviewSnapshots.Select(snapshot => snapshot with
        {
            Candidates = [.. Candidates
                .Where(item => string.Equals(
                    item.SourceAccountId, snapshot.AccountId, StringComparison.OrdinalIgnoreCase))
                .Select(item => new OrganizationReviewCandidateSnapshot(
                    item.Candidate, item.DestinationOptions.ToArray(), item.SelectedDestination,
                    item.WasSenderMemoryApplied, item.IsSelected))]
        }).ToArray();

    /// <summary>
    /// Returns true when no hook is set or the hook completes. Any exception from the hook shows
    /// the error screen and returns false, so no move should start.
    /// </summary>
    private async Task<bool> InvalidateScanRecoveryBeforeMoveAsync()
    {
        try
        {
            if (BeforeConfirmedMovesAsync is not null)
            {
                await BeforeConfirmedMovesAsync().ConfigureAwait(true);
            }
            return true;
        }
        catch (Exception)
        {
            ErrorTitle = "Organization could not start safely";
            ErrorDetail = "The saved scan checkpoint could not be cleared. No messages moved. Check available disk space and retry.";
            State = OrganizationUiState.Error;
            return false;
        }
    }
}
