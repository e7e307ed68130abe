/*
 * Turns the view model's run, undo, refile and lifetime-statistics state into the strings, counts
 * and visibility flags that the organization screens bind to. Most members are computed properties
 * over shared fields such as _lastCompletedRun, _completionCounts, _runDestinationMessages,
 * _undoRestoreTargets and _lifetimeStatistics, so they are only current when a setter or a Raise
 * helper announces a change. The private Apply and Clear methods swap those fields from a
 * statistics snapshot or a finished run, rebuild the destination cards, and then raise the
 * dependent properties, in that order.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// The Trash sentence is added only when at least one selected candidate targets Trash and also
    /// has a proposed folder. The hidden-selection sentence warns that filtered-out selections move
    /// too.
    /// </summary>
    public string ConfirmationDetail => $"The selected messages will move into {SelectedDestinationCount:N0} destination{(SelectedDestinationCount == 1 ? "" : "s")}, including your provider's real Trash when selected. "
            + "Unselected messages stay in Inbox. E-Mail Janitor completes the selected moves, checks the results, and only then reports completion."
            + (Candidates.Any(candidate => candidate.IsSelected
                && candidate.SelectedDestination.IsTrash
                && candidate.Candidate.ProposedFolder.HasValue)
                ? " Confirmed Trash choices use your provider's real Trash folder and are remembered for future mail from the same sender with the same classified message type."
                : "")
            + (HasHiddenReviewSelections
                ? $" {HiddenReviewSelectedCount:N0} selected emails are hidden by your current filters and will also move. Cancel and choose Select only shown if you want to exclude them."
                : "");

    public string CompletionHeadline => MovedCount == 1
        ? "1 message organized"
        : $"{MovedCount:N0} messages organized";

    public string CompletionDetail
    {
        get
        {
            // Destinations are sorted by name, ignoring case, so the summary order does not depend
            // on dictionary order; for example {Trash: 2, bills: 5} becomes " bills 5 · Trash 2.".
            var destinations = _completionCounts
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => $"{pair.Key} {pair.Value:N0}")
                .ToArray();
            var destinationSummary = destinations.Length == 0 ? string.Empty : " " + string.Join(" · ", destinations) + ".";
            var billsSummary = _billsFifoArchivedCount <= 0
                ? string.Empty
                : $" Bills FIFO archived {_billsFifoArchivedCount:N0} older bill{(_billsFifoArchivedCount == 1 ? "" : "s")} after a newer bill in the same stream was server-confirmed. "
                + "Current-year mail and every message outside the Bills folder—including protected folders—were left untouched.";
            // When a recorded run has more selected than organized messages, the gap is reported
            // as restored by Undo and the MovedCount text below is skipped. For example, Selected
            // 10 and Organized 7 gives "7 of 10 messages remain organized after Undo. 3 messages
            // were restored…".
            if (_lastCompletedRun is { Selected: var selected } run && selected > run.Organized)
            {
                var restored = selected - run.Organized;
                return run.Organized == 0
                    ? $"All {restored:N0} message{(restored == 1 ? "" : "s")} from this run were restored successfully. No selected messages from this run remain organized.{billsSummary}"
                    : $"{run.Organized:N0} of {selected:N0} messages remain organized after Undo. {restored:N0} message{(restored == 1 ? " was" : "s were")} restored to the recorded previous folder.{destinationSummary}{billsSummary}";
            }

            // Without that undo gap, the text depends on MovedCount and SkippedCount. Skipped
            // messages are reported separately and are not counted as moved.
            return MovedCount <= 0
                ? "No messages finished moving."
                : SkippedCount > 0
                    ? $"{MovedCount:N0} message{(MovedCount == 1 ? " finished" : "s finished")} moving to the chosen folders. {SkippedCount:N0} could not be confirmed and were not counted as moved.{destinationSummary}{billsSummary}"
                    : $"All {MovedCount:N0} selected message{(MovedCount == 1 ? " finished" : "s finished")} moving to the chosen folders.{destinationSummary}{billsSummary}";
        }
    }
    public bool HasInboxRemainderSummary => _inboxRemainder is not null;
    public string InboxRemainderHeadline => _inboxRemainder is null
        ? string.Empty
        : _inboxRemainder.ServerVisibleRemaining == 0
            ? "Inbox remainder tracked · 0"
: $"Inbox remainder tracked · {_inboxRemainder.ServerVisibleRemaining:N0}";
    public string InboxRemainderDetail => BuildInboxRemainderDetail(_inboxRemainder);
    /// <summary>
    /// The per-message list is shown only when the summary claims complete details and the loaded
    /// list has exactly as many entries as the server count. Any mismatch counts as unavailable
    /// rather than as a partial list.
    /// </summary>
    public bool HasInboxRemainderMessages =>
        _inboxRemainder is { ServerVisibleRemaining: > 0 } summary
        && summary.HasCompleteMessageDetails
        && InboxRemainderMessages.Count == summary.ServerVisibleRemaining;
    public string InboxRemainderMessagesHeadline => HasInboxRemainderMessages
        ? $"Left in Inbox today · {InboxRemainderMessages.Count:N0}"
        : string.Empty;
    /// <summary>
    /// Set for a non-zero remainder whose message list can't be shown, so the view can explain why
    /// no list appears.
    /// </summary>
    public bool IsInboxRemainderMessageDetailUnavailable =>
        _inboxRemainder is { ServerVisibleRemaining: > 0 } && !HasInboxRemainderMessages;
    /// <summary>
    /// The Run* values read from the last recorded run when there is one. Otherwise they fall back
    /// to the live completion counters (MovedCount, _completionCounts, _billsFifoArchivedCount),
    /// and the selected count falls back to 0.
    /// </summary>
    public int RunSelectedCount => _lastCompletedRun?.Selected ?? 0;
    public int RunOrganizedCount => _lastCompletedRun?.Organized ?? MovedCount;
    public int RunTrashCount => _lastCompletedRun?.Trashed ?? GetTrashCount(_completionCounts);
    public int RunBillsFifoArchivedCount => _lastCompletedRun?.BillsFifoArchived ?? _billsFifoArchivedCount;
    public bool HasRunBillsFifoArchived => RunBillsFifoArchivedCount > 0;
    public string RunBillsFifoArchivedText => !HasRunBillsFifoArchived
        ? string.Empty
        : $"Bills FIFO archived {RunBillsFifoArchivedCount:N0} older bill{(RunBillsFifoArchivedCount == 1 ? "" : "s")} after a newer same-stream bill was server-confirmed. "
        + "Current-year mail and protected folders were left untouched.";
    /// <summary>
    /// Falls back from the run's recorded Inbox count to the tracked remainder summary, and then to
    /// an em dash when neither is known.
    /// </summary>
    public string RunInboxRemainingText => _lastCompletedRun?.InboxRemaining?.ToString("N0") ?? (_inboxRemainder is null ? "—" : _inboxRemainder.ServerVisibleRemaining.ToString("N0"));
    /// <summary>
    /// Only destinations with a positive count are counted, so a zero entry left in the dictionary
    /// does not inflate the summary.
    /// </summary>
    public int RunDestinationCount => _lastCompletedRun?.DestinationCounts.Count(pair => pair.Value > 0)
        ?? _completionCounts.Count(pair => pair.Value > 0);
    public string RunDestinationSummary => $"{RunDestinationCount:N0} destination{(RunDestinationCount == 1 ? "" : "s")}";
    public bool HasRunDestinationStatistics => RunDestinationStatistics.Count != 0;
    public bool IsRunDestinationDrilldownOpen
    {
        get => _isRunDestinationDrilldownOpen;
        private set
        {
            // Opening or closing the drilldown swaps which panels are visible. It also changes
            // what the run-review commands may do, so each of them re-queries CanExecute here.
            if (SetProperty(ref _isRunDestinationDrilldownOpen, value))
            {
                OnPropertyChanged(nameof(IsCompletionSummaryVisible));
                OnPropertyChanged(nameof(IsPersistentLastRunSummaryVisible));
                OnPropertyChanged(nameof(IsPersistentLastRunDrilldownVisible));
                BackToCompletionSummaryCommand.NotifyCanExecuteChanged();
                SelectAllRunMessagesCommand.NotifyCanExecuteChanged();
                ClearRunMessageSelectionCommand.NotifyCanExecuteChanged();
                RequestRefileCommand.NotifyCanExecuteChanged();
                ConfirmRefileCommand.NotifyCanExecuteChanged();
                RequestUndoSelectedCommand.NotifyCanExecuteChanged();
                RequestUndoLastRunCommand.NotifyCanExecuteChanged();
            }
        }
    }
    public bool IsCompletionSummaryVisible => !IsRunDestinationDrilldownOpen;
    /// <summary>
    /// Reports true only when the stored per-destination message lists fully match the recorded
    /// run. That way the review never offers a list that disagrees with the counts.
    /// </summary>
    public bool HasPersistentLastRunReview
    {
        get
        {
            if (_lastCompletedRun is null || _lastCompletedRun.Organized <= 0)
            {
                return false;
            }

            var destinations = _lastCompletedRun.DestinationCounts
                .Where(pair => pair.Value > 0)
                .ToArray();
            // For example, Organized 5 with counts {Bills: 3, Trash: 2, Misc: 0} keeps two
            // destinations that sum to 5. The message map must then hold exactly two keys, and the
            // lists must have 3 and 2 entries to pass the check below.
            if (destinations.Length == 0
                || destinations.Sum(pair => pair.Value) != _lastCompletedRun.Organized
                || _runDestinationMessages.Count != destinations.Length)
            {
                return false;
            }

            return destinations.All(pair => _runDestinationMessages.TryGetValue(pair.Key, out var messages)
                && messages.Count == pair.Value);
        }
    }
    /// <summary>
    /// The persistent review appears only while the screen is in its Ready or Empty state. The
    /// drilldown flag then picks either the summary or the drilldown.
    /// </summary>
    public bool IsPersistentLastRunReviewVisible => (IsReady || IsEmpty) && HasPersistentLastRunReview;
    public bool IsPersistentLastRunSummaryVisible => IsPersistentLastRunReviewVisible && !IsRunDestinationDrilldownOpen;
    public bool IsPersistentLastRunDrilldownVisible => IsPersistentLastRunReviewVisible && IsRunDestinationDrilldownOpen;
    public string SelectedRunDestination
    {
        get => _selectedRunDestination;
        private set
        {
            // The headline and refile wording both embed the destination name, so they are
            // refreshed with it.
            if (SetProperty(ref _selectedRunDestination, value))
            {
                OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
                OnPropertyChanged(nameof(RefileConfirmationDetail));
            }
        }
    }
    public string SelectedRunDestinationHeadline => SelectedRunDestinationMessages.Count == 1
        ? $"{SelectedRunDestination} · 1 message"
        : $"{SelectedRunDestination} · {SelectedRunDestinationMessages.Count:N0} messages";
    public int SelectedRunMessageCount => SelectedRunDestinationMessages.Count(message => message.IsSelected);
    public string SelectedRunMessageSummary => SelectedRunMessageCount == 1
        ? "1 message selected"
        : $"{SelectedRunMessageCount:N0} messages selected";
    public ProFolderOption? SelectedRefileDestination
    {
        get => _selectedRefileDestination;
        // Public, unlike the other setters here, so the view can bind the refile target directly.
        // A change updates the confirmation text and the two refile commands' CanExecute.
        set
        {
            if (SetProperty(ref _selectedRefileDestination, value))
            {
                OnPropertyChanged(nameof(RefileConfirmationTitle));
                OnPropertyChanged(nameof(RefileConfirmationDetail));
                RequestRefileCommand.NotifyCanExecuteChanged();
                ConfirmRefileCommand.NotifyCanExecuteChanged();
            }
        }
    }
    public string RefileStatus
    {
        get => _refileStatus;
        private set
        {
            if (SetProperty(ref _refileStatus, value))
            {
                OnPropertyChanged(nameof(HasRefileStatus));
            }
        }
    }
    public bool HasRefileStatus => !string.IsNullOrWhiteSpace(RefileStatus);
    public bool IsRefileStatusError
    {
        get => _isRefileStatusError;
        private set => SetProperty(ref _isRefileStatusError, value);
    }
    public string RefileActionLabel => IsPostRunCorrectionBusy ? "Moving…" : "Move selected";
    public string RefileConfirmationTitle => SelectedRunMessageCount == 1
        ? "Move this message?"
        : $"Move {SelectedRunMessageCount:N0} messages?";
    public string RefileConfirmationDetail
    {
        get
        {
            // With no destination chosen yet, the wording uses a generic folder phrase instead of
            // leaving a blank.
            var destination = SelectedRefileDestination?.DisplayName ?? "the selected folder";
            return $"Move the selected mail from {SelectedRunDestination} to {destination}? "
                + "E-Mail Janitor will update this run only after the move finishes successfully.";
        }
    }
    /// <summary>
    /// A message counts as undoable only if it is flagged available and a previous-folder target is
    /// recorded for its candidate id. A flag alone is not enough.
    /// </summary>
    public int UndoAvailableCount => _runDestinationMessages.Values
        .SelectMany(messages => messages)
        .Count(message => message.IsUndoAvailable
            && _undoRestoreTargets.ContainsKey(message.CandidateId));
    public bool HasUndoAvailable => UndoAvailableCount > 0;
    public string UndoActionLabel => IsUndoBusy ? "Undoing…" : "Undo selected";
    public string UndoLastRunActionLabel => IsUndoBusy ? "Undoing…" : "Undo last run";
    public string UndoStatus
    {
        get => _undoStatus;
        private set
        {
            if (SetProperty(ref _undoStatus, value))
            {
                OnPropertyChanged(nameof(HasUndoStatus));
            }
        }
    }
    public bool HasUndoStatus => !string.IsNullOrWhiteSpace(UndoStatus);
    public bool IsUndoStatusError
    {
        get => _isUndoStatusError;
        private set => SetProperty(ref _isUndoStatusError, value);
    }
    public int UndoCompleted
    {
        get => _undoCompleted;
        private set
        {
            if (SetProperty(ref _undoCompleted, value))
            {
                OnPropertyChanged(nameof(UndoProgressText));
            }
        }
    }
    public int UndoTotal
    {
        get => _undoTotal;
        private set
        {
            if (SetProperty(ref _undoTotal, value))
            {
                OnPropertyChanged(nameof(UndoProgressText));
            }
        }
    }
    /// <summary>
    /// Completed is capped at the total so the text can't overshoot; for example, 12 completed of
    /// 10 shows "10 of 10 restored". A total of 0 or less hides the text.
    /// </summary>
    public string UndoProgressText => UndoTotal <= 0
        ? string.Empty
        : $"{Math.Min(UndoCompleted, UndoTotal):N0} of {UndoTotal:N0} restored";
    /// <summary>
    /// _isUndoWholeRunRequest chooses between whole-run and selected-message wording, and UndoTotal
    /// chooses singular or plural.
    /// </summary>
    public string UndoConfirmationTitle => !_isUndoWholeRunRequest
        ? UndoTotal == 1 ? "Undo this message?" : $"Undo {UndoTotal:N0} selected messages?"
        : UndoTotal == 1 ? "Undo this run?" : $"Undo {UndoTotal:N0} messages from this run?";

    public string UndoConfirmationDetail
    {
        get
        {
            // Looks up the pending ids' restore targets and drops ids without a target or with a
            // blank name. Names are de-duplicated ignoring case. Exactly one remaining name is
            // named in the text; zero or several fall back to the generic per-message wording.
            var destinations = _pendingUndoCandidateIds
                .Select(candidateId => _undoRestoreTargets.TryGetValue(candidateId, out var target) ? target.DisplayName : null)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var restoreDescription = destinations.Length == 1
                ? "restore the selected mail to " + destinations[0]
                : "restore each selected message to its recorded previous folder";
            return "E-Mail Janitor will " + restoreDescription + ". "
                + "A message is only counted after the restore finishes successfully. If a restore cannot be confirmed, it stays available to retry.";
        }
    }

    public string UndoConfirmLabel => _isUndoWholeRunRequest ? "Confirm undo last run" : "Confirm undo selected";

    /// <summary>
    /// The lifetime values come straight from _lifetimeStatistics, which only
    /// ApplyStatisticsSnapshot and ClearStatisticsSnapshot replace.
    /// </summary>
    public bool HasLifetimeStatistics => _lifetimeStatistics.HasActivity;
    public long LifetimeRunsCompleted => _lifetimeStatistics.CompletedRuns;
    public long LifetimeOrganizedCount => _lifetimeStatistics.Organized;
    public long LifetimeTrashCount => _lifetimeStatistics.Trashed;
    public int LifetimeDestinationCount => _lifetimeStatistics.DestinationCounts.Count(pair => pair.Value > 0);
    /// <summary>
    /// The stored UTC time is converted to local time and shown in the general short date/time
    /// format.
    /// </summary>
    public string LifetimeLastRunText => _lifetimeStatistics.LastCompletedAtUtc is { } completedAtUtc
        ? $"Last completed {completedAtUtc.ToLocalTime():g}"
        : "No completed Organization runs recorded yet";
    public bool HasStatisticsStatus => !string.IsNullOrWhiteSpace(StatisticsStatus);
    public string StatisticsStatus
    {
        get => _statisticsStatus;
        private set
        {
            if (SetProperty(ref _statisticsStatus, value))
            {
                OnPropertyChanged(nameof(HasStatisticsStatus));
            }
        }
    }

    /// <summary>
    /// Lifetime totals are always replaced. With preserveCurrentRun set, the in-memory last run,
    /// its Bills FIFO count and its destination cards are kept, so a freshly completed run is not
    /// overwritten by an older snapshot.
    /// </summary>
    private void ApplyStatisticsSnapshot(OrganizationStatisticsSnapshot snapshot, bool preserveCurrentRun)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        _lifetimeStatistics = snapshot.Lifetime;
        if (!preserveCurrentRun)
        {
            _lastCompletedRun = snapshot.LastCompletedRun;
            // The Bills count is reset from the snapshot's run, or to 0 when it has none, so
            // CompletionDetail does not keep a stale figure.
            SetBillsFifoArchivedCount(_lastCompletedRun?.BillsFifoArchived ?? 0);
        }

        RefreshLifetimeDestinationStatistics();
        if (!preserveCurrentRun)
        {
            RefreshRunDestinationStatistics(_lastCompletedRun?.DestinationCounts);
        }

        // Raised last, after every field and collection has been updated, so bindings read a
        // consistent state.
        RaiseStatisticsProperties();
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// Records a just-finished run as the last completed run and rebuilds its cards. The lifetime
    /// totals are left unchanged.
    /// </summary>
    private void ApplyCurrentRunStatistics(OrganizationRunStatistics run)
    {
        ArgumentNullException.ThrowIfNull(run);

        _lastCompletedRun = run;
        SetBillsFifoArchivedCount(run.BillsFifoArchived);
        RefreshRunDestinationStatistics(run.DestinationCounts);
        RaiseStatisticsProperties();
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// Resets all statistics to empty, including status text and both card collections, and closes
    /// any open drilldown before raising the changes.
    /// </summary>
    private void ClearStatisticsSnapshot()
    {
        _lifetimeStatistics = OrganizationLifetimeStatistics.Empty;
        _lastCompletedRun = null;
        SetBillsFifoArchivedCount(0);
        StatisticsStatus = string.Empty;
        RunDestinationStatistics.Clear();
        LifetimeDestinationStatistics.Clear();
        ClearRunDestinationDrilldown();
        RaiseStatisticsProperties();
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// Rebuilds the run destination cards from scratch. A null dictionary leaves the list empty but
    /// still raises the flags, so the view hides the section.
    /// </summary>
    private void RefreshRunDestinationStatistics(IReadOnlyDictionary<string, int>? destinationCounts)
    {
        RunDestinationStatistics.Clear();
        if (destinationCounts is null)
        {
            OnPropertyChanged(nameof(HasRunDestinationStatistics));
            RaisePersistentLastRunReviewProperties();
            return;
        }

        // Zero counts are dropped, and cards are ordered by count (highest first) and then by
        // name, ignoring case. For example, {Bills: 3, archive: 3, Trash: 5, X: 0} yields Trash 5,
        // archive 3, Bills 3.
        foreach (var pair in destinationCounts
            .Where(pair => pair.Value > 0)
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A card can open its message list only when the stored list for that destination has
            // exactly the card's count. Otherwise the card shows the count without a drilldown.
            var canOpenMessages = _runDestinationMessages.TryGetValue(pair.Key, out var messages)
                && messages.Count == pair.Value;
            // Each card receives OpenRunDestinationDrilldown as its callback, so opening a card
            // routes back into this view model.
            RunDestinationStatistics.Add(new OrganizationRunDestinationCardViewModel(
                pair.Key,
                pair.Value,
                canOpenMessages,
                OpenRunDestinationDrilldown));
        }

        OnPropertyChanged(nameof(HasRunDestinationStatistics));
        RaisePersistentLastRunReviewProperties();
    }
}
