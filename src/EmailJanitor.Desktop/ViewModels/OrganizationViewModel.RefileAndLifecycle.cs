/*
 * Corrects a completed organization run after the server confirms that messages were refiled, and
 * binds or unbinds the view model as accounts, Pro access and the app lifetime change. A refile
 * correction goes through ApplyServerConfirmedRefile, which validates the receipts against the
 * run's per-destination counts and message lists and then rewrites them.
 * ApplyInMemoryLifetimeRefile applies the same shift to the lifetime totals, and
 * PersistCorrectedStatisticsSafelyAsync saves the corrected run. Background loads and saves are
 * chained into task fields that DisposeAsync awaits. Each load or save is also stamped with a
 * version counter, so Activate, Deactivate and UpdateProStatus can invalidate one that is still
 * running by incrementing that counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EmailJanitor.Imap;
using EmailJanitor.Abstractions;
using EmailJanitor.Windows;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// Owns one bounded organization workflow for one already-connected account.
/// </summary>
public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Every check that can throw runs before any field is changed, so a rejected correction leaves
    /// the run's counts and message lists as they were. Example: with Newsletters=5 and Trash=3,
    /// two receipts moving to Trash give Newsletters=3, Trash=5 and Trashed=5.
    /// </summary>
    private OrganizationRunStatistics ApplyServerConfirmedRefile(
        string sourceDestination,
        string targetDestination,
        IReadOnlyCollection<OrganizationMovedMessageReceipt> verifiedMoves)
    {
        if (_lastCompletedRun is null)
        {
            throw new InvalidOperationException(
                "The completed run is no longer available for correction.");
        }

        if (!_runDestinationMessages.TryGetValue(
                sourceDestination,
                out var sourceMessages))
        {
            throw new InvalidOperationException(
                "The source destination is no longer available in this completed run.");
        }

        var movedIds = verifiedMoves
            .Select(move => move.CandidateId)
            .ToHashSet();

        // The first test catches receipts that repeat a candidate ID. The second requires each
        // moved ID to match exactly one message in the visible source list, so a receipt for a
        // message shown elsewhere is rejected.
        if (movedIds.Count != verifiedMoves.Count ||
            sourceMessages.Count(message => movedIds.Contains(message.CandidateId)) != movedIds.Count)
        {
            throw new InvalidOperationException(
                "The server-confirmed correction does not match the visible completed-run source list.");
        }

        // Every receipt must have landed in the requested target, compared case-insensitively like
        // the dictionary keys.
        if (verifiedMoves.Any(move =>
                !string.Equals(
                    move.DestinationDisplayName,
                    targetDestination,
                    StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "The corrected destination does not match the server-confirmed move receipt.");
        }

        // The counts are copied, not edited in place, so the completed run record keeps its
        // original counts until the corrected copy passes IsConsistent.
        var updatedCounts = new Dictionary<string, int>(
            _lastCompletedRun.DestinationCounts,
            StringComparer.OrdinalIgnoreCase);

        // The source key must exist and hold at least the moved count, which keeps every remaining
        // count non-negative.
        if (!updatedCounts.TryGetValue(sourceDestination, out var sourceCount) ||
            sourceCount < movedIds.Count)
        {
            throw new InvalidOperationException(
                "The completed-run source count cannot be reconciled with the server-confirmed correction.");
        }

        sourceCount -= movedIds.Count;
        // A destination that drops to zero is removed rather than kept at 0. Moving 2 out of a
        // count of 2 deletes the key.
        if (sourceCount == 0)
        {
            updatedCounts.Remove(sourceDestination);
        }
        else
        {
            updatedCounts[sourceDestination] = sourceCount;
        }

        // A target not yet in the run reads as 0, so a first move into it creates the key with the
        // moved count.
        updatedCounts.TryGetValue(targetDestination, out var targetCount);
        // checked turns an int overflow into an OverflowException instead of a negative total.
        updatedCounts[targetDestination] = checked(
            targetCount + movedIds.Count);

        // Trashed is recomputed from the updated counts, so a move into or out of Trash also
        // changes the trash total.
        var correctedRun = _lastCompletedRun with
        {
            Trashed = GetTrashCount(updatedCounts),
            DestinationCounts = updatedCounts
        };

        if (!correctedRun.IsConsistent)
        {
            throw new InvalidOperationException(
                "The corrected run totals are not internally consistent.");
        }

        var remainingSourceMessages = sourceMessages
            .Where(message => !movedIds.Contains(message.CandidateId))
            .ToArray();

        _ = _runDestinationMessages.TryGetValue(
                targetDestination,
                out var targetMessages);

        // Any moved IDs already listed under the target are dropped before the receipts are
        // appended, so a message never appears twice. The merged list is ordered newest first,
        // with ties broken by sender name, ignoring case.
        var mergedTargetMessages =
            (targetMessages?.Where(message => !movedIds.Contains(message.CandidateId)).ToList()
             ?? [])
            .Concat(verifiedMoves.Select(move =>
                new OrganizationRunMessageViewModel(move, OnRunMessageSelectionChanged)))
            .OrderByDescending(message => message.ReceivedAt)
            .ThenBy(message => message.SenderName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An emptied source list is removed, so RefreshCurrentDrilldownAfterRefile finds no entry
        // and closes the drilldown.
        if (remainingSourceMessages.Length == 0)
        {
            _runDestinationMessages.Remove(sourceDestination);
        }
        else
        {
            _runDestinationMessages[sourceDestination] = remainingSourceMessages;
        }

        _runDestinationMessages[targetDestination] = mergedTargetMessages;
        _completionCounts = updatedCounts;

        ApplyCurrentRunStatistics(correctedRun);
        ApplyInMemoryLifetimeRefile(
            sourceDestination,
            targetDestination,
            movedIds.Count);

        return correctedRun;
    }

    /// <summary>
    /// Unlike the run correction, this method never throws on a mismatch. It skips the update when
    /// nothing moved, when there is no lifetime activity, or when the lifetime source count is
    /// smaller than the moved count.
    /// </summary>
    private void ApplyInMemoryLifetimeRefile(
        string sourceDestination,
        string targetDestination,
        int movedCount)
    {
        if (movedCount <= 0 || !_lifetimeStatistics.HasActivity)
        {
            return;
        }

        var updatedLifetimeCounts = new Dictionary<string, long>(
            _lifetimeStatistics.DestinationCounts,
            StringComparer.OrdinalIgnoreCase);

        // A missing source reads as 0, so it falls into the early return below whenever movedCount
        // is positive.
        updatedLifetimeCounts.TryGetValue(sourceDestination, out var sourceCount);
        if (sourceCount < movedCount)
        {
            return;
        }

        sourceCount -= movedCount;
        if (sourceCount == 0)
        {
            updatedLifetimeCounts.Remove(sourceDestination);
        }
        else
        {
            updatedLifetimeCounts[sourceDestination] = sourceCount;
        }

        updatedLifetimeCounts.TryGetValue(targetDestination, out var targetCount);
        updatedLifetimeCounts[targetDestination] = checked(
            targetCount + movedCount);

        // The lifetime trash total is summed as a long with checked addition and recomputed after
        // the shift, the same way GetTrashCount does for the run.
        var updatedTrashCount = updatedLifetimeCounts
            .Where(pair => string.Equals(
                pair.Key,
                "Trash",
                StringComparison.OrdinalIgnoreCase))
            .Aggregate(
                0L,
                (total, pair) => checked(total + pair.Value));

        _lifetimeStatistics = _lifetimeStatistics with
        {
            Trashed = updatedTrashCount,
            DestinationCounts = updatedLifetimeCounts
        };

        // The destination list is rebuilt before the notifications are raised, so the review and
        // summary properties read the new totals.
        RefreshLifetimeDestinationStatistics();
        RaiseStatisticsProperties();
    }

    /// <summary>
    /// Failures are reported through StatisticsStatus rather than thrown, because the corrected
    /// totals are already shown in memory.
    /// </summary>
    private async Task PersistCorrectedStatisticsSafelyAsync(
        string accountId,
        OrganizationRunStatistics correctedRun,
        CancellationToken cancellationToken)
    {
        try
        {
            // The linked source cancels on the caller's token or after three seconds, whichever
            // comes first, and it is disposed when the try block ends.
            using var persistenceTimeout = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            persistenceTimeout.CancelAfter(TimeSpan.FromSeconds(3));

            var persisted = await _statisticsStore.UpdateLastCompletedRunAsync(
                    accountId,
                    correctedRun,
                    persistenceTimeout.Token);

            // The stored snapshot replaces the in-memory lifetime numbers while keeping the
            // current run as displayed.
            ApplyStatisticsSnapshot(persisted, preserveCurrentRun: true);
            if (!_senderMemorySaveFailed)
            {
                // The status is cleared only when no sender-memory save failure is being reported,
                // so that message is not wiped by this success.
                StatisticsStatus = string.Empty;
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The application lifecycle intentionally stopped work.
        }
        catch
        {
            // A three-second timeout lands here too: its OperationCanceledException matches the
            // filter above only when the app lifetime itself was cancelled.
            StatisticsStatus =
                "The correction finished successfully, but the updated lifetime statistics could not be saved locally. The corrected totals shown here are still valid.";
        }
    }

    /// <summary>
    /// Acts only while the drilldown shows the source destination of the refile. Other
    /// destinations' lists are left alone.
    /// </summary>
    private void RefreshCurrentDrilldownAfterRefile(string sourceDestination)
    {
        if (!IsRunDestinationDrilldownOpen ||
            !string.Equals(
                SelectedRunDestination,
                sourceDestination,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // When no messages remain, the drilldown is closed and its selection, refile options and
        // headline are reset together.
        if (!_runDestinationMessages.TryGetValue(
                sourceDestination,
                out var remainingMessages) ||
            remainingMessages.Count == 0)
        {
            IsRunDestinationDrilldownOpen = false;
            SelectedRunDestination = string.Empty;
            SelectedRunDestinationMessages.Clear();
            RefileDestinationOptions.Clear();
            SelectedRefileDestination = null;
            OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
            return;
        }

        SelectedRunDestinationMessages.Clear();
        // The flag stays set while each message is deselected and re-added, and the finally block
        // clears it even if adding fails. OnRunMessageSelectionChanged then runs once after the
        // loop.
        _isBulkRunSelectionUpdate = true;
        try
        {
            foreach (var message in remainingMessages)
            {
                message.IsSelected = false;
                SelectedRunDestinationMessages.Add(message);
            }
        }
        finally
        {
            _isBulkRunSelectionUpdate = false;
        }

        OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
        OnRunMessageSelectionChanged();
    }

    /// <summary>
    /// A null kind or any kind not listed falls to the generic message, which still states that no
    /// unverified move was counted.
    /// </summary>
    private static string BuildRefileFailureMessage(
        OrganizationFailureKind? failureKind)
    {
        return failureKind switch
        {
            OrganizationFailureKind.Cancelled =>
                "The correction was stopped. No unconfirmed move was added to the run summary.",
            OrganizationFailureKind.Disconnected =>
                "The email account could not be reconnected long enough to confirm the correction.",
            OrganizationFailureKind.Rejected =>
                "The selected destination folder could not be opened safely, so no unconfirmed correction was reported.",
            OrganizationFailureKind.FolderFingerprintChanged =>
                "The source folder changed before the correction could be confirmed. Reopen the completed run before trying again.",
            OrganizationFailureKind.FolderVerificationFailed =>
                "E-Mail Janitor could not prove the corrected folder state on the server, so the run summary was not changed for that move.",
            OrganizationFailureKind.Unsupported =>
                "This provider does not support the safe server move required for this correction.",
            OrganizationFailureKind.EntitlementRequired =>
                "Pro access is required to correct completed Organization moves.",
            _ =>
                "The correction could not be confirmed safely, so no unverified move was added to the run summary."
        };
    }

    /// <summary>
    /// Destinations with a zero or negative count are omitted. The rest are ordered by count,
    /// highest first, then by name ignoring case.
    /// </summary>
    private void RefreshLifetimeDestinationStatistics()
    {
        LifetimeDestinationStatistics.Clear();
        foreach (var pair in _lifetimeStatistics.DestinationCounts
                     .Where(pair => pair.Value > 0)
                     .OrderByDescending(pair => pair.Value)
                     .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            LifetimeDestinationStatistics.Add(
                new OrganizationDestinationStatisticViewModel(
                    pair.Key,
                    pair.Value));
        }
    }

    /// <summary>
    /// The review texts are refreshed first, then change notifications are raised for the run and
    /// lifetime summary properties that depend on the statistics.
    /// </summary>
    private void RaiseStatisticsProperties()
    {
        RefreshReviewAnomaly();
        RefreshReviewLowConfidence();
        RefreshReviewDestinationMix();
        RefreshReviewPlanCoverage();
        RefreshReviewHighVolume();
        RefreshReviewSenderMemorySummary();
        RefreshReviewManualOverride();
        RefreshReviewProtectedNote();
        RefreshReviewTrashNote();
        RefreshReviewSenderRuleCoverage();
        RefreshReviewUncertainShareNote();
        OnPropertyChanged(nameof(RunSelectedCount));
        OnPropertyChanged(nameof(RunOrganizedCount));
        OnPropertyChanged(nameof(RunTrashCount));
        OnPropertyChanged(nameof(RunBillsFifoArchivedCount));
        OnPropertyChanged(nameof(HasRunBillsFifoArchived));
        OnPropertyChanged(nameof(RunBillsFifoArchivedText));
        OnPropertyChanged(nameof(RunInboxRemainingText));
        OnPropertyChanged(nameof(RunDestinationCount));
        OnPropertyChanged(nameof(RunDestinationSummary));
        OnPropertyChanged(nameof(HasRunDestinationStatistics));
        OnPropertyChanged(nameof(HasLifetimeStatistics));
        OnPropertyChanged(nameof(LifetimeRunsCompleted));
        OnPropertyChanged(nameof(LifetimeOrganizedCount));
        OnPropertyChanged(nameof(LifetimeTrashCount));
        OnPropertyChanged(nameof(LifetimeDestinationCount));
        OnPropertyChanged(nameof(LifetimeLastRunText));
    }

    /// <summary>
    /// Only the key equal to "Trash" ignoring case counts, so a folder with a longer name
    /// containing Trash is not added.
    /// </summary>
    private static int GetTrashCount(IReadOnlyDictionary<string, int> destinationCounts) => destinationCounts
        .Where(pair => string.Equals(
            pair.Key,
            "Trash",
            StringComparison.OrdinalIgnoreCase))
        .Sum(pair => pair.Value);

    /// <summary>
    /// A null summary also clears the preview snapshots and the proposed remainder list. A non-null
    /// summary leaves them untouched.
    /// </summary>
    private void SetInboxRemainder(OrganizationInboxRemainderSummary? summary)
    {
        _inboxRemainder = summary;
        if (summary is null)
        {
            _inboxPreviewSnapshots = [];
            ProposedInboxRemainder.Clear();
            OnPropertyChanged(nameof(ProposedInboxHeadline));
            OnPropertyChanged(nameof(ProposedInboxDetail));
        }

        InboxRemainderMessages.Clear();
        // Per-message rows are shown only when the summary says its details are complete.
        // Otherwise the list stays empty and only the counts are reported.
        if (summary?.HasCompleteMessageDetails == true && summary.Messages is not null)
        {
            foreach (var message in summary.Messages)
            {
                InboxRemainderMessages.Add(
                    new OrganizationInboxRemainderMessageViewModel(message));
            }
        }

        OnPropertyChanged(nameof(HasInboxRemainderSummary));
        OnPropertyChanged(nameof(InboxRemainderHeadline));
        OnPropertyChanged(nameof(InboxRemainderDetail));
        OnPropertyChanged(nameof(HasInboxRemainderMessages));
        OnPropertyChanged(nameof(InboxRemainderMessagesHeadline));
        OnPropertyChanged(nameof(IsInboxRemainderMessageDetailUnavailable));
    }

    /// <summary>
    /// Example: 5 remaining, with 1 protected and 2 left unselected, gives the singular protected
    /// sentence, the sentence about next-day mail, and then "2 were left unselected." Reasons are
    /// joined with "; ", and zero counts are skipped.
    /// </summary>
    private string BuildInboxRemainderDetail(OrganizationInboxRemainderSummary? summary)
    {
        if (summary is null)
        {
            return string.Empty;
        }

        if (summary.ServerVisibleRemaining == 0)
        {
            return "No server-visible messages remain in Inbox from or after this run.";
        }

        var parts = new List<string>();

        // The pluralization checks for exactly 1, and the cutoff text comes from the account's
        // loaded _dailyCutoff.
        if (summary.CurrentDayProtected > 0)
        {
            parts.Add(
                $"{summary.CurrentDayProtected:N0} message{(summary.CurrentDayProtected == 1 ? string.Empty : "s")} left in Inbox as current-day / next-day protected mail under your {CurrentDayCutoffTimeInput.Format(_dailyCutoff)} cutoff.");
            parts.Add(
                "Mail received after the cutoff is treated as next-day email and stays in Inbox for the following organization run.");
        }

        var reasons = new List<string>();
        void AddReason(int count, string description)
        {
            if (count > 0) reasons.Add($"{count:N0} {description}");
        }

        AddReason(summary.ArrivedOrAppearedAfterScan, "arrived or appeared after the scan");
        AddReason(summary.LeftUnselected, "were left unselected");
        AddReason(summary.MissingReceivedDate, "were left in Inbox because the provider did not supply a received date");
        AddReason(summary.ExcludedJunkOrClutter, "were excluded as advertising or bulk clutter");
        AddReason(summary.DeletedFlagged, "were already marked deleted on the server");
        AddReason(summary.MissingSenderMetadata, "could not be proposed because sender details were unavailable");
        AddReason(summary.OtherFromOriginalSnapshot, "remained for another server-side reason");

        if (reasons.Count > 0)
        {
            parts.Add(string.Join("; ", reasons) + ".");
        }

        // This fallback covers a server count above zero when every reason count is zero.
        return parts.Count == 0
            ? "The server reports remaining Inbox mail, but no retained-message reason was available."
            : string.Join(" ", parts);
    }

    /// <summary>Binds the surface to the mailbox already opened by the Home session.</summary>
    public void Activate(ConnectedAccountContext account, bool proEnabled)
    {
        ArgumentNullException.ThrowIfNull(account);

        // The Pro flag is updated before the same-session check, so re-activating the same session
        // can still change entitlement.
        IsProEnabled = proEnabled;
        if (Account?.SessionId == account.SessionId)
        {
            return;
        }

        // A visible combined review, move or undo only takes the new account
        // binding; nothing is cancelled or reloaded.
        if (_isCombinedReviewSession && (IsReview || IsMoving || IsUndoBusy))
        {
            Account = account;
            return;
        }

        // Keep the visible queued scan: change the account binding without
        // cancelling or reloading review-safety state.
        if (PreserveQueuedScanScreen)
        {
            // Unlike a full rebind, this path loads settings but not statistics, and nothing is
            // reset.
            Account = account;
            BeginCustomFolderLoad(account);
            BeginContentRuleLoad(account);
            BeginDailyCutoffLoad(account);
            BeginDailyScheduleLoad(account);
            return;
        }

        // Cancellation is cooperative: each workflow still reports through its
        // normal cancelled state and never claims that an interrupted proposal
        // or partial run was successful.
        CancelOperation();
        Account = account;
        // IsUndoBusy is not part of this check because undo was handled above. Here the work has
        // already been cancelled, and only the settings are reloaded.
        if (_isCombinedReviewSession && (IsReview || IsMoving))
        {
            // Keep the visible combined review screen intact and only reload
            // the account's settings.
            BeginCustomFolderLoad(account);
            BeginContentRuleLoad(account);
            BeginDailyCutoffLoad(account);
            BeginDailyScheduleLoad(account);
            return;
        }

        // Organization statistics are local app records. Clear the previous
        // account's numbers before the selected account's numbers load.
        ClearStatisticsSnapshot();
        ResetForAnotherScan();
        BeginCustomFolderLoad(account);
        BeginContentRuleLoad(account);
        BeginStatisticsLoad(account);
        BeginDailyCutoffLoad(account);
        BeginDailyScheduleLoad(account);
    }

    /// <summary>
    /// Resets completed, empty and failed results for a fresh scan unless a
    /// workflow is busy, no account is bound or Pro access is off.
    /// </summary>
    public void PrepareForDisplay()
    {
        // Busy, unbound or non-Pro states are left exactly as they are.
        if (IsBusy || Account is null || !IsProEnabled)
        {
            return;
        }

        if (IsCompleted || IsEmpty || IsError)
        {
            ResetForAnotherScan();
        }
    }

    /// <summary>Keeps the Pro button model state in sync with entitlement changes.</summary>
    public void UpdateProStatus(bool proEnabled)
    {
        // Turning Pro on only sets the flag. Everything below runs only when access is turned off.
        IsProEnabled = proEnabled;
        if (!proEnabled)
        {
            FolderEmpty.CancelOperation();
            CancelOperation();
            // Incrementing each version makes any in-flight load or save stale, so checks such as
            // IsCurrentDailyCutoffLoad make it skip its UI updates.
            _customFolderLoadVersion++;
            _contentRuleLoadVersion++;
            _statisticsLoadVersion++;
            _dailyCutoffLoadVersion++;
            _dailyCutoffSaveVersion++;
            _dailyScheduleLoadVersion++;
            _dailyScheduleSaveVersion++;

            if (Account is { } scheduledAccount)
            {
                var disableTask = DisableClosedAppScheduleTaskSafelyAsync(
                    scheduledAccount.AccountId);
                // The disable task is chained into the schedule save task, so DisposeAsync waits
                // for it as well.
                _dailyScheduleSaveTask = Task.WhenAll(
                    _dailyScheduleSaveTask,
                    disableTask);
            }
            IsCustomFolderLoading = false;
            IsContentRuleLoading = false;
            IsContentRuleSaving = false;
            ContentRules.Clear();
            NewContentRuleTerms = string.Empty;
            SelectedContentRuleDestination = null;
            ClearContentRuleStatus();
            IsDailyCutoffLoading = false;
            IsDailyCutoffSaving = false;
            IsDailyScheduleLoading = false;
            IsDailyScheduleSaving = false;
            DailyCutoffStatus = string.Empty;
            DailyScheduleStatus = string.Empty;
            _dailyCutoff = _dailyCutoffStore.DefaultCutoff;
            ApplyDailyCutoffToUi(_dailyCutoff);
            ResetDailyScheduleUi();
            ResetMailboxBrowser();
            // Account is cleared before the statistics and review state, so version checks that
            // compare sessions also fail.
            Account = null;
            ClearStatisticsSnapshot();
            _isCombinedReviewSession = false;
            _reviewAccountDisplayNames.Clear();
            Candidates.Clear();
            ResetReviewDestinationFilter();
            IsConfirmationOpen = false;
            IsCancelReviewConfirmationOpen = false;
            IsFirstRunNoticeOpen = false;
            ResetSenderMemoryReviewSession();
            ClearScheduledMovedAudit();
            IsCustomFolderDeleting = false;
            CancelRemoveCustomFolder();
            ResetDestinationOptions();
            NewCustomFolderName = string.Empty;
            ClearCustomFolderStatus();
            State = OrganizationUiState.Ready;
        }
    }

    /// <summary>Stops a screen handoff without implying success or partial mail movement.</summary>
    public void Deactivate()
    {
        // Same teardown as turning Pro off, except that the folder-empty operation and the
        // closed-app schedule are left running, and counts are also reset.
        CancelOperation();
        _customFolderLoadVersion++;
        _contentRuleLoadVersion++;
        _statisticsLoadVersion++;
        _dailyCutoffLoadVersion++;
        _dailyCutoffSaveVersion++;
        _dailyScheduleLoadVersion++;
        _dailyScheduleSaveVersion++;
        ResetMailboxBrowser();
        Account = null;
        ClearStatisticsSnapshot();
        _isCombinedReviewSession = false;
        _reviewAccountDisplayNames.Clear();
        Candidates.Clear();
        ResetReviewDestinationFilter();
        ResetDestinationOptions();
        NewCustomFolderName = string.Empty;
        ClearCustomFolderStatus();
        IsCustomFolderLoading = false;
        IsContentRuleLoading = false;
        IsContentRuleSaving = false;
        ContentRules.Clear();
        NewContentRuleTerms = string.Empty;
        SelectedContentRuleDestination = null;
        ClearContentRuleStatus();
        IsDailyCutoffLoading = false;
        IsDailyCutoffSaving = false;
        IsDailyScheduleLoading = false;
        IsDailyScheduleSaving = false;
        DailyCutoffStatus = string.Empty;
        DailyScheduleStatus = string.Empty;
        _dailyCutoff = _dailyCutoffStore.DefaultCutoff;
        ApplyDailyCutoffToUi(_dailyCutoff);
        ResetDailyScheduleUi();
        State = OrganizationUiState.Ready;
        IsConfirmationOpen = false;
        IsCancelReviewConfirmationOpen = false;
        IsFirstRunNoticeOpen = false;
        ResetSenderMemoryReviewSession();
        ClearScheduledMovedAudit();
        IsCustomFolderDeleting = false;
        CancelRemoveCustomFolder();
        ResetCounts();
    }

    public async ValueTask DisposeAsync()
    {
        // Pending learning writes are awaited before the lifetime token is cancelled.
        await _learningWrites;
        _lifetime.Cancel();
        FolderEmpty.CancelOperation();
        // The folder-empty operation is cancelled and then awaited before the other workflows are
        // cancelled.
        await FolderEmpty.ActiveOperation;
        CancelOperation();
        CancelMailboxRead();
        CancelReviewPreviewRead();

        try
        {
            // Each task field accumulates its work through Task.WhenAll, so this waits for every
            // load and save started during the view model's life.
            await Task.WhenAll(
                _customFolderLoadTask,
                _customFolderMutationTask,
                _contentRuleLoadTask,
                _contentRuleMutationTask,
                _statisticsLoadTask,
                _dailyCutoffLoadTask,
                _dailyCutoffSaveTask,
                _dailyScheduleLoadTask,
                _dailyScheduleSaveTask).ConfigureAwait(false);
        }
        catch
        {
            // The lifetime token has been cancelled; an unexpected local
            // persistence fault must not interrupt closing the app.
        }

        // The token source is disposed last, after every task that used its token has finished.
        _lifetime.Dispose();
    }

    private void BeginDailyCutoffLoad(ConnectedAccountContext account)
    {
        // Pre-incrementing makes any earlier load stale, so only the latest call can apply a
        // cutoff or clear the loading flag.
        var loadVersion = ++_dailyCutoffLoadVersion;
        DailyCutoffStatus = string.Empty;
        IsDailyCutoffStatusError = false;
        IsDailyCutoffLoading = true;
        var task = LoadDailyCutoffAsync(account, loadVersion);
        _dailyCutoffLoadTask = Task.WhenAll(_dailyCutoffLoadTask, task);
    }

    private async Task LoadDailyCutoffAsync(
        ConnectedAccountContext account,
        int loadVersion)
    {
        try
        {
            var cutoff = await _dailyCutoffStore
                .LoadAsync(account.AccountId, _lifetime.Token);

            // A stale or unbound load discards its result, so a slow load for a previous account
            // cannot overwrite the current one.
            if (!IsCurrentDailyCutoffLoad(account, loadVersion))
            {
                return;
            }

            _dailyCutoff = cutoff;
            ApplyDailyCutoffToUi(cutoff);
            OnPropertyChanged(nameof(DailyCutoffHelperText));
            OnPropertyChanged(nameof(IsCurrentDayProtectionEnabled));
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (IsCurrentDailyCutoffLoad(account, loadVersion))
            {
                // On a load failure, the store's default cutoff is applied and an error status is
                // shown, but only for the current load.
                _dailyCutoff = _dailyCutoffStore.DefaultCutoff;
                ApplyDailyCutoffToUi(_dailyCutoff);
                OnPropertyChanged(nameof(DailyCutoffHelperText));
                SetDailyCutoffStatus(
                    "The saved current-day protection setting could not be loaded. The default is being used.",
                    isError: true);
            }
        }
        finally
        {
            // Only the current load clears the flag, so a newer load that is still running keeps
            // it set.
            if (IsCurrentDailyCutoffLoad(account, loadVersion))
            {
                IsDailyCutoffLoading = false;
            }
        }
    }

    /// <summary>
    /// Both the version and the session must match. Account is null after Deactivate or after Pro
    /// access is turned off.
    /// </summary>
    private bool IsCurrentDailyCutoffLoad(
        ConnectedAccountContext account,
        int loadVersion) => loadVersion == _dailyCutoffLoadVersion &&
                            Account is not null &&
                            Account.SessionId == account.SessionId;

    /// <summary>
    /// Drives the save command. The time parts must compose into a valid cutoff, and no cutoff load
    /// or save may be running.
    /// </summary>
    private bool CanSaveDailyCutoff() => IsReady &&
                                         IsAvailable &&
                                         !IsDailyCutoffLoading &&
                                         !IsDailyCutoffSaving &&
                                         CurrentDayCutoffTimeInput.TryCompose(
                                             DailyCutoffHourText,
                                             DailyCutoffMinuteText,
                                             DailyCutoffMeridiem,
                                             out _);

    private async Task SaveDailyCutoffAsync()
    {
        var account = Account;
        if (account is null)
        {
            return;
        }

        // The input is checked again here because it may have changed since the command's
        // can-execute check.
        if (!CurrentDayCutoffTimeInput.TryCompose(
                DailyCutoffHourText,
                DailyCutoffMinuteText,
                DailyCutoffMeridiem,
                out var cutoff))
        {
            SetDailyCutoffStatus(
                "Enter a valid time from 1:00 through 12:59 and choose AM or PM. The colon is already provided.",
                isError: true);
            return;
        }

        // This version is separate from the load version, so a new load does not invalidate a save
        // that is running.
        var saveVersion = ++_dailyCutoffSaveVersion;
        IsDailyCutoffSaving = true;
        try
        {
            var saveTask = _dailyCutoffStore.SaveAsync(
                account.AccountId,
                cutoff,
                _lifetime.Token);
            // The save is chained before it is awaited, so DisposeAsync waits for it even if this
            // method is still suspended.
            _dailyCutoffSaveTask = Task.WhenAll(_dailyCutoffSaveTask, saveTask);
            await saveTask;
            if (!IsCurrentDailyCutoffSave(account, saveVersion))
            {
                return;
            }

            // _dailyCutoff changes only after the store save succeeds. On failure, the previous
            // cutoff stays in effect.
            _dailyCutoff = cutoff;
            ApplyDailyCutoffToUi(cutoff);
            OnPropertyChanged(nameof(DailyCutoffHelperText));
            OnPropertyChanged(nameof(IsCurrentDayProtectionEnabled));
            // The status text depends on whether the saved time leaves current-day protection
            // enabled.
            SetDailyCutoffStatus(
                IsCurrentDayProtectionEnabled
                    ? "Current-day protection saved at " +
                      CurrentDayCutoffTimeInput.Format(_dailyCutoff) +
                      " for this account."
                    : "Current-day protection is disabled for this account. Change 12:00 AM to any other time and save to turn it back on.",
                isError: false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (IsCurrentDailyCutoffSave(account, saveVersion))
            {
                SetDailyCutoffStatus(
                    "The Daily cutoff could not be saved. The previous setting is still in use.",
                    isError: true);
            }
        }
        finally
        {
            if (IsCurrentDailyCutoffSave(account, saveVersion))
            {
                IsDailyCutoffSaving = false;
            }
        }
    }

    private bool IsCurrentDailyCutoffSave(
        ConnectedAccountContext account,
        int saveVersion) => saveVersion == _dailyCutoffSaveVersion &&
                            Account is not null &&
                            Account.SessionId == account.SessionId;

    /// <summary>
    /// Any edit clears the old status and re-evaluates the save command, because CanSaveDailyCutoff
    /// depends on the entered time.
    /// </summary>
    private void OnDailyCutoffTimeInputChanged()
    {
        DailyCutoffStatus = string.Empty;
        IsDailyCutoffStatusError = false;
        OnPropertyChanged(nameof(DailyCutoffTimeText));
        SaveDailyCutoffCommand.NotifyCanExecuteChanged();
    }
}
