/*
 * Reviews a finished organization run: it checks the server-verified moves, groups them by
 * destination folder, and lets the user open one destination and re-file or undo selected
 * messages. TryCaptureRunDestinationMessages fills _runDestinationMessages and _undoRestoreTargets
 * only when every count in the result agrees. Later steps read from those two dictionaries.
 * OpenRunDestinationDrilldown copies one destination's list into SelectedRunDestinationMessages,
 * and the selection, refile and undo commands work on that collection. Every selection change goes
 * through OnRunMessageSelectionChanged, which _isBulkRunSelectionUpdate mutes during loops.
 * Re-filing goes RequestRefile, then an optional sender-memory prompt, then the confirmation
 * dialog, then ConfirmRefileAsync; undo goes through OpenUndoConfirmation into
 * _pendingUndoCandidateIds.
 */
using System.ComponentModel;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Windows;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Returns false at the first failed check and leaves the earlier captured state unchanged, so
    /// the drilldown never shows a partly matched run. For example, Moved = 3 needs exactly 3
    /// verified moves, all among the selected requests, split across destinations exactly as
    /// DestinationCounts reports.
    /// </summary>
    private bool TryCaptureRunDestinationMessages(
        IReadOnlyCollection<OrganizationMoveRequest> selected,
        OrganizationMoveResult result)
    {
        // A missing receipt list, or one whose size differs from the reported move count, means
        // the moves cannot be itemized.
        if (result.VerifiedMoves == null || result.VerifiedMoves.Count != result.Moved)
        {
            return false;
        }

        var selectedIds = selected.Select(static request => request.Candidate.CandidateId).ToHashSet();
        // Every verified move must come from a request in this batch; a receipt for any other
        // candidate rejects the whole capture.
        if (result.VerifiedMoves.Any(move => !selectedIds.Contains(move.CandidateId)))
        {
            return false;
        }

        // Maps each selected candidate to the folder it came from, which undo needs to restore it.
        // A duplicate candidate ID in selected makes ToDictionary throw instead of returning
        // false.
        var selectedUndoTargets = selected.ToDictionary(
            static request => request.Candidate.CandidateId,
            request => new OrganizationUndoRestoreTarget(
                request.Candidate.FolderFullName,
                GetUndoRestoreDisplayName(request.Candidate.FolderFullName)));
        // A blank original folder would leave undo with nowhere to put the message back, so the
        // run is not captured.
        if (selectedUndoTargets.Count != selectedIds.Count || selectedUndoTargets.Values.Any(static target => string.IsNullOrWhiteSpace(target.FolderFullName)))
        {
            return false;
        }

        // Destination names are grouped case-insensitively, so "Archive" and "archive" share one
        // list. Each list is sorted newest first, with ties ordered by sender name, and every row
        // view model calls back into OnRunMessageSelectionChanged.
        var messagesByDestination = result.VerifiedMoves
            .GroupBy(static move => move.DestinationDisplayName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                static group => group.Key,
                group => (IReadOnlyList<OrganizationRunMessageViewModel>)group
                    .Select(move => new OrganizationRunMessageViewModel(move, OnRunMessageSelectionChanged))
                    .OrderByDescending(static message => message.ReceivedAt)
                    .ThenBy(static message => message.SenderName, StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                StringComparer.OrdinalIgnoreCase);

        // The grouped total must equal Moved. This repeats the first count check after grouping,
        // before the per-destination checks.
        if (messagesByDestination.Values.Sum(static messages => messages.Count) != result.Moved)
        {
            return false;
        }

        // Checks from the reported side. With counts {Archive: 2, Receipts: 1}, Archive must hold
        // exactly 2 messages and Receipts 1; destinations reported with 0 are skipped here.
        foreach (var destinationCount in result.DestinationCounts.Where(static pair => pair.Value > 0))
        {
            if (!messagesByDestination.TryGetValue(destinationCount.Key, out var messages) || messages.Count != destinationCount.Value)
            {
                return false;
            }
        }

        // Checks from the grouped side. Any group whose destination is missing from
        // DestinationCounts, or whose size differs, fails, and that includes a group for a
        // destination reported with 0.
        if (messagesByDestination.Any(pair => !result.DestinationCounts.TryGetValue(pair.Key, out var expectedCount) || expectedCount != pair.Value.Count))
        {
            return false;
        }

        // The shared dictionaries are replaced only after every check has passed.
        _runDestinationMessages.Clear();
        foreach (var destination in messagesByDestination)
        {
            _runDestinationMessages[destination.Key] = destination.Value;
        }

        _undoRestoreTargets.Clear();
        foreach (var target in selectedUndoTargets)
        {
            _undoRestoreTargets[target.Key] = target.Value;
        }

        // Undo progress from an earlier run does not apply to the newly captured one.
        UndoStatus = string.Empty;
        IsUndoStatusError = false;
        UndoCompleted = 0;
        UndoTotal = 0;
        RaiseUndoAvailabilityChanged();
        RaisePersistentLastRunReviewProperties();
        return true;
    }

    /// <summary>
    /// Last-run actions are allowed only with Pro enabled, an account connected, a persisted review
    /// present, and the UI in a resting state.
    /// </summary>
    private bool CanInteractWithLastRun()
        => IsProEnabled && Account != null && HasPersistentLastRunReview && State is OrganizationUiState.Ready or OrganizationUiState.Review or OrganizationUiState.Empty or OrganizationUiState.Completed;

    private void OpenRunDestinationDrilldown(string? destination)
    {
        if (!CanInteractWithLastRun() || IsBusy || string.IsNullOrWhiteSpace(destination) || !_runDestinationMessages.TryGetValue(destination, out var messages))
        {
            return;
        }

        // Looks up the destination count from the last completed run case-insensitively. A missing
        // destination gives a default pair with Value 0, and a null run gives 0 through the
        // null-conditional chain.
        var reportedCount = _lastCompletedRun?.DestinationCounts
            .FirstOrDefault(pair => string.Equals(pair.Key, destination, StringComparison.OrdinalIgnoreCase))
            .Value ?? 0;
        // A captured list that no longer matches the run's reported count is not opened.
        if (reportedCount <= 0 || messages.Count != reportedCount)
        {
            return;
        }

        RefileStatus = string.Empty;
        IsRefileStatusError = false;
        SelectedRunDestinationMessages.Clear();
        // Muting per-message callbacks lets the loop reset every row to unselected without raising
        // notifications once per row. A single refresh follows at the end.
        _isBulkRunSelectionUpdate = true;
        try
        {
            foreach (var message in messages)
            {
                message.IsSelected = false;
                SelectedRunDestinationMessages.Add(message);
            }
        }
        finally
        {
            _isBulkRunSelectionUpdate = false;
        }

        // Must be set before RefreshRefileDestinationOptions, which leaves the current destination
        // out of the choices.
        SelectedRunDestination = destination;
        RefreshRefileDestinationOptions();
        OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
        OnRunMessageSelectionChanged();
        // The panel is opened last, after its list, options and headline are already up to date.
        IsRunDestinationDrilldownOpen = true;
    }

    private void CloseRunDestinationDrilldown()
    {
        // Closing is refused while work is running or while an undo confirmation is open over the
        // drilldown.
        if (!IsRunDestinationDrilldownOpen || IsBusy || IsUndoConfirmationOpen)
        {
            return;
        }

        IsRefileConfirmationOpen = false;
        IsUndoConfirmationOpen = false;

        IsRunDestinationDrilldownOpen = false;
        SelectedRunDestination = string.Empty;
        SelectedRunDestinationMessages.Clear();
        RefileDestinationOptions.Clear();
        SelectedRefileDestination = null;
        OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
        OnRunMessageSelectionChanged();
    }

    /// <summary>
    /// Resets the review panels and dialogs, but unlike ClearRunDestinationDrilldown it keeps the
    /// captured messages, restore targets and undo progress. The last run therefore stays open for
    /// review.
    /// </summary>
    private void ResetRunDestinationReviewUi()
    {
        IsRefileConfirmationOpen = false;
        IsUndoConfirmationOpen = false;
        _pendingUndoCandidateIds.Clear();
        _isUndoWholeRunRequest = false;
        SelectedRunDestinationMessages.Clear();
        RefileDestinationOptions.Clear();
        SelectedRefileDestination = null;
        SelectedRunDestination = string.Empty;
        IsRunDestinationDrilldownOpen = false;
        RefileStatus = string.Empty;
        IsRefileStatusError = false;
        _pendingPostRunSenderMemory = null;
        OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
        OnRunMessageSelectionChanged();
        RaiseUndoAvailabilityChanged();
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// Drops all captured run data as well as the UI state, so no last-run drilldown or undo is
    /// possible until another capture succeeds.
    /// </summary>
    private void ClearRunDestinationDrilldown()
    {
        _runDestinationMessages.Clear();
        _undoRestoreTargets.Clear();
        _pendingUndoCandidateIds.Clear();
        UndoStatus = string.Empty;
        IsUndoStatusError = false;
        UndoCompleted = 0;
        UndoTotal = 0;
        SelectedRunDestinationMessages.Clear();
        RefileDestinationOptions.Clear();
        SelectedRefileDestination = null;
        SelectedRunDestination = string.Empty;
        IsRefileConfirmationOpen = false;
        IsUndoConfirmationOpen = false;
        _isUndoWholeRunRequest = false;
        IsRunDestinationDrilldownOpen = false;
        RefileStatus = string.Empty;
        IsRefileStatusError = false;
        _pendingPostRunSenderMemory = null;
        OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
        OnRunMessageSelectionChanged();
        RaiseUndoAvailabilityChanged();
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// Lists every destination except the one being reviewed and preselects the first one. The
    /// selection becomes null when no other destination exists, which keeps CanRequestRefile false.
    /// </summary>
    private void RefreshRefileDestinationOptions()
    {
        RefileDestinationOptions.Clear();
        foreach (var option in DestinationOptions.Where(
            option => !string.Equals(option.DisplayName, SelectedRunDestination, StringComparison.OrdinalIgnoreCase)))
        {
            RefileDestinationOptions.Add(option);
        }

        SelectedRefileDestination = RefileDestinationOptions.FirstOrDefault();
    }

    /// <summary>
    /// Called by each message row when its IsSelected changes. It refreshes the derived texts and
    /// every command whose CanExecute depends on the selection.
    /// </summary>
    private void OnRunMessageSelectionChanged()
    {
        if (_isBulkRunSelectionUpdate)
        {
            return;
        }

        OnPropertyChanged(nameof(SelectedRunMessageCount));
        OnPropertyChanged(nameof(SelectedRunMessageSummary));
        OnPropertyChanged(nameof(RefileConfirmationTitle));
        OnPropertyChanged(nameof(RefileConfirmationDetail));
        SelectAllRunMessagesCommand.NotifyCanExecuteChanged();
        ClearRunMessageSelectionCommand.NotifyCanExecuteChanged();
        RequestRefileCommand.NotifyCanExecuteChanged();
        ConfirmRefileCommand.NotifyCanExecuteChanged();
        RequestUndoSelectedCommand.NotifyCanExecuteChanged();
        RequestUndoLastRunCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Enabled only while at least one undoable message is still unselected.
    /// </summary>
    private bool CanSelectAllRunMessages()
        => IsRunDestinationDrilldownOpen && !IsBusy && SelectedRunDestinationMessages.Any(message => message.IsUndoAvailable && !message.IsSelected);

    private void SelectAllRunMessages()
    {
        _isBulkRunSelectionUpdate = true;
        try
        {
            // Selects every row in the open destination, whether or not undo is available for it.
            foreach (var message in SelectedRunDestinationMessages)
            {
                message.IsSelected = true;
            }
        }
        finally
        {
            _isBulkRunSelectionUpdate = false;
        }

        OnRunMessageSelectionChanged();
    }

    private bool CanClearRunMessageSelection()
        => IsRunDestinationDrilldownOpen && !IsBusy && SelectedRunMessageCount > 0;

    private void ClearRunMessageSelection()
    {
        _isBulkRunSelectionUpdate = true;
        try
        {
            foreach (var message in SelectedRunDestinationMessages)
            {
                message.IsSelected = false;
            }
        }
        finally
        {
            _isBulkRunSelectionUpdate = false;
        }

        OnRunMessageSelectionChanged();
    }

    /// <summary>
    /// Requires a target destination different from the open one; the names are compared
    /// case-insensitively.
    /// </summary>
    private bool CanRequestRefile()
        => CanInteractWithLastRun()
            && IsRunDestinationDrilldownOpen
            && !IsBusy
            && !IsAnyDialogOpen
            && SelectedRunMessageCount > 0
            && SelectedRefileDestination != null
            && !string.Equals(SelectedRefileDestination.DisplayName, SelectedRunDestination, StringComparison.OrdinalIgnoreCase);

    private void RequestRefile()
    {
        if (!CanRequestRefile())
        {
            return;
        }

        RefileStatus = string.Empty;
        IsRefileStatusError = false;
        // When the sender-memory prompt opens, the refile confirmation waits;
        // _continueRefileAfterSenderMemoryPrompt is set so the flow can go on after the prompt.
        if (TryOpenPostRunSenderMemoryPrompt())
        {
            return;
        }

        IsRefileConfirmationOpen = true;
    }

    /// <summary>
    /// Returns true only when it opens the prompt. The selected undoable messages must share one
    /// sender (trimmed, case-insensitive) and one non-empty subject fingerprint.
    /// </summary>
    private bool TryOpenPostRunSenderMemoryPrompt()
    {
        var account = Account;
        var destination = SelectedRefileDestination;
        if (account == null || destination == null)
        {
            return false;
        }

        var selected = SelectedRunDestinationMessages
            .Where(static message => message.IsSelected && message.IsUndoAvailable)
            .ToArray();
        if (selected.Length == 0)
        {
            return false;
        }

        var senders = selected
            .Select(static message => message.SenderAddress.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (senders.Length != 1)
        {
            return false;
        }

        // A subject with no fingerprint maps to an empty string. A mix of matched and unmatched
        // subjects therefore gives two distinct values, and all unmatched gives one empty value;
        // both cases fail below.
        var subjectFingerprints = selected
            .Select(static message => OrganizationMessagePattern.TryCreateFingerprint(message.Subject, out var fingerprint)
                ? fingerprint!
                : string.Empty)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (subjectFingerprints.Length != 1 || string.IsNullOrWhiteSpace(subjectFingerprints[0]))
        {
            return false;
        }

        var sender = senders[0];
        if (!OrganizationSenderMemory.TryCreateMemoryKey(account.AccountId, sender, selected[0].Subject, out var memoryKey))
        {
            return false;
        }

        // An earlier answer for this key is reused without asking again. A yes prepares the sender
        // memory to save with this refile, and a no clears it; either way the caller goes on to
        // the confirmation.
        if (_senderMemoryConsentByMemoryKey.TryGetValue(memoryKey, out var associateFolder))
        {
            _pendingPostRunSenderMemory = associateFolder
                ? CreateSenderMemory(sender, selected[0].Subject, destination)
                : null;
            return false;
        }

        // The prompt is built from the first selected run message, not from an organization
        // candidate.
        _senderMemoryPromptCandidate = null;
        _senderMemoryPromptRunMessage = selected[0];
        _senderMemoryPromptDestination = destination;
        _continueRefileAfterSenderMemoryPrompt = true;
        OnPropertyChanged(nameof(SenderMemoryPromptDetail));
        OnPropertyChanged(nameof(SenderMemoryPromptConfirmLabel));
        IsSenderMemoryPromptOpen = true;
        return true;
    }

    private bool CanConfirmRefile()
        => CanInteractWithLastRun()
            && IsRunDestinationDrilldownOpen
            && IsRefileConfirmationOpen
            && !IsBusy
            && SelectedRunMessageCount > 0
            && SelectedRefileDestination != null;

    private void CancelRefileConfirmation()
    {
        // Cancelling is ignored while a correction is in flight; leaving the dialog also drops any
        // sender memory prepared for it.
        if (IsPostRunCorrectionBusy) return;
        IsRefileConfirmationOpen = false;
        _pendingPostRunSenderMemory = null;
    }

    private async Task ConfirmRefileAsync()
    {
        if (!CanConfirmRefile())
        {
            return;
        }

        var account = Account ?? throw new InvalidOperationException("No connected account is available.");
        var destination = SelectedRefileDestination ?? throw new InvalidOperationException("No correction destination is selected.");
        var sourceDestination = SelectedRunDestination;
        // Takes every selected row, without the IsUndoAvailable filter that the sender-memory
        // prompt uses.
        var selectedMessages = SelectedRunDestinationMessages.Where(static message => message.IsSelected).ToArray();
        if (selectedMessages.Length == 0)
        {
            return;
        }

        IsRefileConfirmationOpen = false;
        IsRefileStatusError = false;
        RefileStatus = selectedMessages.Length == 1
            ? "Moving 1 message to " + destination.DisplayName + " and confirming it on the server…"
            : $"Moving {selectedMessages.Length:N0} messages to {destination.DisplayName} and confirming them on the server…";
        IsPostRunCorrectionBusy = true;

        // The previous token source is disposed, and the new one is linked to _lifetime so
        // disposing the view model also cancels the move.
        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var progress = new DispatcherProgress<OrganizationMoveProgress>(Dispatcher.CurrentDispatcher, update =>
        {
            var action = update.State == OrganizationMoveProgressState.Verifying
                ? "Confirming the corrected folder on the server"
                : "Moving the selected messages";
            // Shows the verified count while verifying and the processed count otherwise, capped
            // at the total, so an overshoot such as 7 of 5 is shown as 5 of 5.
            var completed = update.State == OrganizationMoveProgressState.Verifying
                ? update.EffectiveVerified
                : update.EffectiveProcessed;
            RefileStatus = $"{action} · {Math.Min(completed, update.Total):N0} of {update.Total:N0}";
        });

        try
        {
            var requests = selectedMessages.Select(message => destination.CreateMoveRequest(message.Receipt.CreateCurrentSourceCandidate(), true)).ToArray();
            var result = await _organizationService.OrganizeAsync(requests, progress, _operationCancellation.Token);
            // Only receipts whose candidate is listed as moved are counted. A null receipt list
            // counts as empty, so any reported move then causes the mismatch branch.
            var verifiedMoves = result.VerifiedMoves?
                .Where(move => result.MovedCandidateIds.Contains(move.CandidateId))
                .ToArray()
                ?? Array.Empty<OrganizationMovedMessageReceipt>();
            // When receipts and Moved disagree, nothing is persisted and the run summary is left
            // unchanged.
            if (verifiedMoves.Length != result.Moved)
            {
                RefileStatus = "E-Mail Janitor could not match this result to the completed run. No correction counts were changed.";
                IsRefileStatusError = true;
            }
            else
            {
                // Order: sender memory is saved first, then the moved messages are applied to the
                // in-memory run, then the corrected statistics are persisted. A partial success
                // still applies the moves that were verified.
                if (verifiedMoves.Length > 0)
                {
                    await PersistPostRunSenderMemorySafelyAsync(account.AccountId, verifiedMoves, destination, _lifetime.Token);
                    var correctedRun = ApplyServerConfirmedRefile(sourceDestination, destination.DisplayName, verifiedMoves);
                    await PersistCorrectedStatisticsSafelyAsync(account.AccountId, correctedRun, _lifetime.Token);
                }
                // Full success needs a success flag and every selected message moved. For example,
                // 5 selected with 3 moved reports "3 of 5 ... 2 messages were not reported as
                // corrected".
                if (result.Succeeded && result.Moved == selectedMessages.Length)
                {
                    RefileStatus = result.Moved == 1
                        ? "1 message was moved to " + destination.DisplayName + "."
                        : $"{result.Moved:N0} messages were moved to {destination.DisplayName}.";
                    IsRefileStatusError = false;
                }
                else
                {
                    var notCorrected = Math.Max(0, selectedMessages.Length - result.Moved);
                    RefileStatus = result.Moved <= 0
                        ? BuildRefileFailureMessage(result.FailureKind)
                        : $"{result.Moved:N0} of {selectedMessages.Length:N0} selected messages were moved to {destination.DisplayName}. {notCorrected:N0} {(notCorrected == 1 ? "message was" : "messages were")} not reported as corrected.";
                    IsRefileStatusError = true;
                }
                // Rebuilds the open list for the source destination, because the moved messages
                // now belong to the new destination.
                RefreshCurrentDrilldownAfterRefile(sourceDestination);
            }
        }
        catch (OperationCanceledException)
        {
            RefileStatus = "The correction was stopped. Only moves that finished successfully are reflected in the run summary.";
            IsRefileStatusError = true;
        }
        catch
        {
            RefileStatus = "E-Mail Janitor could not fully confirm the correction. No uncertain move was added to the run summary; check your email provider before trying again.";
            IsRefileStatusError = true;
        }
        finally
        {
            // Runs on every exit path: it frees the token source, clears the busy flag and
            // prepared memory, and re-evaluates the commands.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            IsPostRunCorrectionBusy = false;
            _pendingPostRunSenderMemory = null;
            OnRunMessageSelectionChanged();
        }
    }

    /// <summary>
    /// Undo of a selection works inside a drilldown and needs a restore target for at least one
    /// selected undoable message.
    /// </summary>
    private bool CanRequestUndoSelected()
        => CanInteractWithLastRun() && IsRunDestinationDrilldownOpen && !IsBusy && !IsAnyDialogOpen
            && SelectedRunDestinationMessages.Any(message => message.IsSelected && message.IsUndoAvailable && _undoRestoreTargets.ContainsKey(message.CandidateId));

    /// <summary>
    /// Whole-run undo is offered only while no drilldown is open.
    /// </summary>
    private bool CanRequestUndoLastRun()
        => CanInteractWithLastRun() && !IsRunDestinationDrilldownOpen && !IsBusy && !IsAnyDialogOpen && UndoAvailableCount > 0;

    private void RequestUndoSelected()
    {
        if (!CanRequestUndoSelected())
        {
            return;
        }

        var candidateIds = SelectedRunDestinationMessages
            .Where(message => message.IsSelected && message.IsUndoAvailable && _undoRestoreTargets.ContainsKey(message.CandidateId))
            .Select(static message => message.CandidateId)
            .ToArray();
        OpenUndoConfirmation(candidateIds, wholeRun: false);
    }

    private void RequestUndoLastRun()
    {
        if (!CanRequestUndoLastRun())
        {
            return;
        }

        // Collects undoable messages from every destination that have a restore target, with
        // duplicates removed.
        var candidateIds = EnumerateRunMessages()
            .Where(message => message.IsUndoAvailable && _undoRestoreTargets.ContainsKey(message.CandidateId))
            .Select(static message => message.CandidateId)
            .Distinct()
            .ToArray();
        OpenUndoConfirmation(candidateIds, wholeRun: true);
    }

    private void OpenUndoConfirmation(IReadOnlyCollection<Guid> candidateIds, bool wholeRun)
    {
        // An empty request opens no dialog and leaves any pending undo unchanged.
        if (candidateIds.Count == 0)
        {
            return;
        }

        _pendingUndoCandidateIds.Clear();
        foreach (var candidateId in candidateIds)
        {
            _pendingUndoCandidateIds.Add(candidateId);
        }

        _isUndoWholeRunRequest = wholeRun;
        // The total is read back from the pending collection after it has been filled, so the
        // progress total matches what will be undone.
        UndoTotal = _pendingUndoCandidateIds.Count;
        UndoCompleted = 0;
        UndoStatus = string.Empty;
        IsUndoStatusError = false;
        // Title, detail and button label are refreshed before the dialog opens, so it never shows
        // text from the previous request.
        OnPropertyChanged(nameof(UndoConfirmationTitle));
        OnPropertyChanged(nameof(UndoConfirmationDetail));
        OnPropertyChanged(nameof(UndoConfirmLabel));
        IsUndoConfirmationOpen = true;
    }

    private bool CanConfirmUndo()
        => CanInteractWithLastRun() && IsUndoConfirmationOpen && !IsUndoBusy && _pendingUndoCandidateIds.Count > 0;

    private void CancelUndoConfirmation()
    {
        // A running undo cannot be dismissed; cancelling otherwise discards the pending IDs and
        // resets the progress counters.
        if (IsUndoBusy)
        {
            return;
        }

        IsUndoConfirmationOpen = false;
        _pendingUndoCandidateIds.Clear();
        _isUndoWholeRunRequest = false;
        UndoTotal = 0;
        UndoCompleted = 0;
        OnPropertyChanged(nameof(UndoConfirmationTitle));
        OnPropertyChanged(nameof(UndoConfirmationDetail));
        OnPropertyChanged(nameof(UndoConfirmLabel));
    }
}
