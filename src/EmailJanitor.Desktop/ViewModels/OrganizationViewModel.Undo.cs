/*
 * Undoes a completed Organization run for the messages the user picked. It first checks the
 * pending selection against the run's review lists, restore targets and saved run totals. It then
 * moves the messages back on the server one group at a time and counts only restores the server
 * confirmed. Those confirmed restores update the review lists, the run and lifetime statistics,
 * and the persisted totals. The code shares state across calls through `_pendingUndoCandidateIds`,
 * `_undoRestoreTargets`, `_runDestinationMessages` and `_lastCompletedRun`, and
 * `_operationCancellation` lets a running Undo be cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Runs after the user confirms. Before anything touches the server, it aborts with a status
    /// message whenever the selection, the review lists or the saved totals no longer agree.
    /// </summary>
    private async Task ConfirmUndoAsync()
    {
        if (!CanConfirmUndo()) return;
        var undoAccount = Account ?? throw new InvalidOperationException("No connected account is available.");
        // Converting to a set merges duplicate pending IDs, so the count check below compares
        // against distinct IDs.
        var candidateIds = _pendingUndoCandidateIds.ToHashSet();
        var selectedMessages = EnumerateRunMessages()
            .Where(message => candidateIds.Contains(message.CandidateId) && message.IsUndoAvailable && _undoRestoreTargets.ContainsKey(message.CandidateId))
            .ToArray();
        // Every pending ID must still be listed, still undoable and still have a restore target.
        // For example, 5 pending IDs where one was already undone select only 4 messages, so the
        // confirmation is cancelled.
        if (selectedMessages.Length != candidateIds.Count || _lastCompletedRun is null)
        {
            UndoStatus = "The completed-run undo list changed before confirmation. Nothing unverified was reported as undone.";
            IsUndoStatusError = true;
            CancelUndoConfirmation();
            return;
        }
        // Restore targets are copied now because `ApplyServerConfirmedUndo` removes entries from
        // `_undoRestoreTargets` before the messages are marked undone.
        var restoreTargetsById = selectedMessages.ToDictionary(message => message.CandidateId, message => _undoRestoreTargets[message.CandidateId]);
        if (!TryResolveUndoSourceDestinations(candidateIds, out var undoSourceDestinations))
        {
            UndoStatus = "E-Mail Janitor could not safely match the saved run totals before Undo. Nothing was changed.";
            IsUndoStatusError = true;
            CancelUndoConfirmation();
            return;
        }
        // Trial run of the accounting over the whole selection, with its result unused. If the
        // saved totals cannot absorb this Undo, it stops before any server move.
        try { OrganizationRunAccounting.ApplyUndo(_lastCompletedRun, undoSourceDestinations, candidateIds); }
        catch
        {
            UndoStatus = "E-Mail Janitor could not safely prepare this Undo from the saved run totals. Nothing was changed.";
            IsUndoStatusError = true;
            CancelUndoConfirmation();
            return;
        }
        IsUndoConfirmationOpen = false;
        UndoTotal = selectedMessages.Length;
        UndoCompleted = 0;
        UndoStatus = selectedMessages.Length == 1 ? "Restoring 1 message…" : $"Restoring {selectedMessages.Length:N0} messages…";
        IsUndoStatusError = false;
        IsUndoBusy = true;
        // Any earlier source is disposed. The new source is linked to `_lifetime`, so ending the
        // view model's lifetime also cancels this Undo.
        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var messagesById = selectedMessages.ToDictionary(message => message.CandidateId);
        var verifiedRestoreReceipts = new Dictionary<Guid, OrganizationMovedMessageReceipt>();
        OrganizationFailureKind? lastFailure = null;
        var processedBeforeGroup = 0;
        try
        {
            // Messages that share an account, a current folder with its UID validity, and a
            // restore target form one group and one `OrganizeAsync` call. For example, 3 messages
            // in Newsletters and 2 in Trash, all bound for Inbox, make two groups.
            var groups = selectedMessages
                .Select(message => new
                {
                    Message = message,
                    Target = _undoRestoreTargets[message.CandidateId]
                })
                .GroupBy(item => new OrganizationUndoGroupKey(
                    item.Message.Receipt.AccountId,
                    item.Message.Receipt.DestinationFolderFullName,
                    item.Message.Receipt.DestinationUidValidity,
                    item.Target.FolderFullName,
                    item.Target.DisplayName))
                .ToArray();
            // A cancellation or failure in a later group still lets the restores the server
            // already confirmed be accounted for below before it is reported.
            ExceptionDispatchInfo? interruption = null;
            try
            {
                foreach (var group in groups)
                {
                    _operationCancellation.Token.ThrowIfCancellationRequested();
                    // A group from a different account needs that account activated first. The
                    // account ID is checked again after activation, and any failure stops all
                    // remaining groups as an authentication failure.
                    if (!string.Equals(Account?.AccountId, group.Key.AccountId, StringComparison.OrdinalIgnoreCase))
                    {
                        if (ReviewAccountActivatorAsync is null
                            || !_reviewAccountDisplayNames.TryGetValue(group.Key.AccountId, out var accountName)
                            || !await ReviewAccountActivatorAsync(accountName)
                            || !string.Equals(Account?.AccountId, group.Key.AccountId, StringComparison.OrdinalIgnoreCase))
                        {
                            lastFailure = OrganizationFailureKind.Authentication;
                            break;
                        }
                    }

                    var groupItems = group.ToArray();
                    // Captured per group so the progress callback shows a running total. If the
                    // first group held 3 messages and the second reports 1 processed, the status
                    // reads 4 of the total.
                    var groupBase = processedBeforeGroup;
                    var aggregateProgress = new DispatcherProgress<OrganizationMoveProgress>(System.Windows.Threading.Dispatcher.CurrentDispatcher, update =>
                    {
                        // Clamped so an over-reporting service never shows more than `UndoTotal`.
                        var displayProcessed = Math.Min(UndoTotal, groupBase + update.EffectiveProcessed);
                        var displayVerified = Math.Min(UndoTotal, groupBase + update.EffectiveVerified);
                        UndoStatus = update.State == OrganizationMoveProgressState.Verifying
                            ? $"Verifying restored mail on the server · {displayVerified:N0} of {UndoTotal:N0} checked"
                            : $"Restoring mail to its previous folder · {displayProcessed:N0} of {UndoTotal:N0} processed; server confirmation pending";
                    });
                    var requests = groupItems.Select(item => OrganizationMoveRequest.CreateRestore(
                        item.Message.Receipt.CreateCurrentSourceCandidate(),
                        item.Target.FolderFullName,
                        item.Target.DisplayName)).ToArray();
                    var result = await _organizationService.OrganizeAsync(requests, aggregateProgress, _operationCancellation.Token);
                    // Only receipts for IDs the service reports as moved count. If their number
                    // differs from `Moved`, or any receipt belongs to an unselected message, the
                    // group's receipts are dropped and the loop stops.
                    var verifiedMoves = (result.VerifiedMoves ?? Array.Empty<OrganizationMovedMessageReceipt>())
                        .Where(move => result.MovedCandidateIds.Contains(move.CandidateId)).ToArray();
                    if (verifiedMoves.Length != result.Moved || verifiedMoves.Any(move => !messagesById.ContainsKey(move.CandidateId)))
                    {
                        lastFailure = OrganizationFailureKind.VerificationFailed;
                        break;
                    }
                    foreach (var receipt in verifiedMoves)
                        verifiedRestoreReceipts[receipt.CandidateId] = receipt;
                    // Advances by the full group size even when only part of the group moved. This
                    // is why later progress uses this base and not the verified count.
                    processedBeforeGroup += groupItems.Length;
                    UndoCompleted = verifiedRestoreReceipts.Count;
                    // A partial or failed group still keeps its verified receipts, but no further
                    // groups are attempted.
                    if (!result.Succeeded || result.Moved != groupItems.Length)
                    {
                        lastFailure = result.FailureKind ?? OrganizationFailureKind.VerificationFailed;
                        break;
                    }
                }
            }
            catch (Exception exception) when (verifiedRestoreReceipts.Count > 0)
            {
                interruption = ExceptionDispatchInfo.Capture(exception);
            }

            if (verifiedRestoreReceipts.Count > 0)
            {
                var verifiedIds = verifiedRestoreReceipts.Keys.ToArray();
                // Real accounting, now limited to server-verified IDs, so unconfirmed messages
                // keep counting as organized.
                var correction = OrganizationRunAccounting.ApplyUndo(_lastCompletedRun, undoSourceDestinations, verifiedIds);
                foreach (var (candidateId, receipt) in verifiedRestoreReceipts)
                {
                    // Reaching this throw ends in the general handler below, which reports the
                    // restores counted so far.
                    if (!messagesById.TryGetValue(candidateId, out var message) || !restoreTargetsById.TryGetValue(candidateId, out var target))
                        throw new InvalidOperationException("A server-confirmed Undo receipt could not be matched to its completed-run message.");
                    message.MarkUndone(receipt, target.DisplayName);
                }
                ApplyServerConfirmedUndo(correction, verifiedIds);
                // A single-account session persists the corrected run for `undoAccount`. A
                // combined session reloads each account's stored last run and applies the Undo for
                // that account's messages separately.
                if (!_isCombinedReviewSession)
                    await PersistCorrectedStatisticsSafelyAsync(undoAccount.AccountId, correction.Run, _lifetime.Token);
                else
                {
                    foreach (var accountGroup in selectedMessages.Where(message => verifiedIds.Contains(message.CandidateId)).GroupBy(message => message.Receipt.AccountId))
                    {
                        var accountState = await _statisticsStore.LoadAsync(accountGroup.Key, _lifetime.Token);
                        if (accountState.LastCompletedRun is { } accountRun)
                        {
                            var accountIds = accountGroup.Select(message => message.CandidateId).ToArray();
                            // Every verified ID came from `candidateIds`, so each one has an entry
                            // in `undoSourceDestinations`.
                            var accountDestinations = accountIds.ToDictionary(id => id, id => undoSourceDestinations[id]);
                            var accountCorrection = OrganizationRunAccounting.ApplyUndo(accountRun, accountDestinations, accountIds);
                            await PersistCorrectedStatisticsSafelyAsync(accountGroup.Key, accountCorrection.Run, _lifetime.Token);
                        }
                    }
                }
                // Each destination the messages were restored from has its open drilldown
                // refreshed.
                foreach (var sourceDestination in correction.RestoredBySourceDestination.Keys)
                    RefreshCurrentDrilldownAfterRefile(sourceDestination);
            }

            UndoCompleted = verifiedRestoreReceipts.Count;
            RaiseUndoAvailabilityChanged();
            OnRunMessageSelectionChanged();
            // Rethrown only after the review, statistics and counts reflect the confirmed
            // restores. The outer handlers then report `UndoCompleted` as it now stands.
            interruption?.Throw();
            if (verifiedRestoreReceipts.Count == selectedMessages.Length)
            {
                var noun = selectedMessages.Length == 1 ? "message was" : "messages were";
                UndoStatus = $"{selectedMessages.Length:N0} {noun} restored to the recorded previous folder.";
                IsUndoStatusError = false;
            }
            else
            {
                // With 5 selected and 3 verified, this reads "3 of 5 … 2 messages remain".
                var remaining = selectedMessages.Length - verifiedRestoreReceipts.Count;
                UndoStatus = verifiedRestoreReceipts.Count > 0
                    ? $"{verifiedRestoreReceipts.Count:N0} of {selectedMessages.Length:N0} selected messages were restored successfully. {remaining:N0} {(remaining == 1 ? "message remains" : "messages remain")} available for a safe retry."
                    : BuildUndoFailureMessage(lastFailure);
                IsUndoStatusError = true;
            }
        }
        catch (OperationCanceledException)
        {
            // Reached either from cancellation in the first group or from a cancellation rethrown
            // after some restores were confirmed.
            UndoStatus = UndoCompleted > 0
                ? $"Undo was stopped after {UndoCompleted:N0} successful restore{(UndoCompleted == 1 ? string.Empty : "s")}. Remaining messages were not counted as undone."
                : "Undo was stopped. No unfinished restore was counted as successful.";
            IsUndoStatusError = true;
        }
        catch
        {
            UndoStatus = UndoCompleted > 0
                ? $"Undo ended after {UndoCompleted:N0} successful restore{(UndoCompleted == 1 ? string.Empty : "s")}. The remaining messages are still available to retry."
                : "E-Mail Janitor could not fully confirm the Undo. No uncertain restore was counted as successful.";
            IsUndoStatusError = true;
        }
        finally
        {
            // Runs on every path, so the next Undo always starts from a fresh selection and
            // without a leftover cancellation source.
            _pendingUndoCandidateIds.Clear();
            _isUndoWholeRunRequest = false;
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            IsUndoBusy = false;
            OnPropertyChanged(nameof(UndoConfirmationTitle));
            OnPropertyChanged(nameof(UndoConfirmationDetail));
            OnPropertyChanged(nameof(UndoConfirmLabel));
            RaiseUndoAvailabilityChanged();
            RefreshCommands();
        }
    }

    /// <summary>
    /// Flattens every destination's review list into one sequence of run messages.
    /// </summary>
    private IEnumerable<OrganizationRunMessageViewModel> EnumerateRunMessages()
        => _runDestinationMessages.Values.SelectMany(messages => messages);

    /// <summary>
    /// Maps each candidate to the review destination key whose list contains it. It fails when a
    /// candidate appears under two destinations, and it returns false when any candidate appears
    /// under none, which the count comparison detects.
    /// </summary>
    private bool TryResolveUndoSourceDestinations(IReadOnlyCollection<Guid> candidateIds, out IReadOnlyDictionary<Guid, string> sourceDestinations)
    {
        var expected = candidateIds.ToHashSet();
        var result = new Dictionary<Guid, string>();
        foreach (var (display, messages) in _runDestinationMessages)
            foreach (var message in messages)
                if (expected.Contains(message.CandidateId) && !result.TryAdd(message.CandidateId, display))
                {
                    sourceDestinations = new Dictionary<Guid, string>();
                    return false;
                }
        sourceDestinations = result;
        return result.Count == expected.Count;
    }

    /// <summary>
    /// All changes are staged and checked before `_runDestinationMessages` is modified. A mismatch
    /// therefore throws with the review lists unchanged, and only afterwards are the lists, restore
    /// targets, counts and statistics replaced.
    /// </summary>
    private void ApplyServerConfirmedUndo(OrganizationRunUndoCorrection correction, IReadOnlyCollection<Guid> verifiedCandidateIds)
    {
        ArgumentNullException.ThrowIfNull(correction);
        ArgumentNullException.ThrowIfNull(verifiedCandidateIds);
        var verifiedIds = verifiedCandidateIds.ToHashSet();
        // Rejects an empty set and repeated IDs, for example the same receipt ID passed twice.
        if (verifiedIds.Count != verifiedCandidateIds.Count || verifiedIds.Count == 0)
            throw new InvalidOperationException("Undo accounting requires distinct server-confirmed message IDs.");

        var updatedRunDestinations = new Dictionary<string, IReadOnlyList<OrganizationRunMessageViewModel>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (destination, restoredCount) in correction.RestoredBySourceDestination)
        {
            if (!_runDestinationMessages.TryGetValue(destination, out var existingMessages))
                throw new InvalidOperationException("A server-confirmed Undo destination is no longer available in the completed-run review.");
            var remaining = existingMessages.Where(message => !verifiedIds.Contains(message.CandidateId)).ToArray();
            // The number removed from a destination must equal the count the accounting says was
            // restored from it. For example, 2 verified IDs against a correction of 3 throws.
            if (existingMessages.Count - remaining.Length != restoredCount)
                throw new InvalidOperationException("The server-confirmed Undo receipts do not match the completed-run destination list.");
            updatedRunDestinations[destination] = remaining;
        }

        foreach (var (destination, messages) in updatedRunDestinations)
        {
            // A destination with nothing left is dropped from the review instead of being kept as
            // an empty list.
            if (messages.Count == 0)
                _runDestinationMessages.Remove(destination);
            else
                _runDestinationMessages[destination] = messages;
        }
        foreach (var candidateId in verifiedIds)
            _undoRestoreTargets.Remove(candidateId);

        // Completion counts and `MovedCount` are replaced from the corrected run, not adjusted in
        // place.
        _completionCounts = new Dictionary<string, int>(correction.Run.DestinationCounts, StringComparer.OrdinalIgnoreCase);
        MovedCount = correction.Run.Organized;
        ApplyCurrentRunStatistics(correction.Run);
        ApplyInMemoryLifetimeUndo(correction.RestoredBySourceDestination);
        OnPropertyChanged(nameof(CompletionDetail));
    }

    /// <summary>
    /// Subtracts the restored counts from a copy of the lifetime destination counts. If any
    /// destination holds fewer than the amount being restored, it returns and the lifetime totals
    /// stay unchanged.
    /// </summary>
    private void ApplyInMemoryLifetimeUndo(IReadOnlyDictionary<string, int> restoredBySourceDestination)
    {
        if (!_lifetimeStatistics.HasActivity || restoredBySourceDestination.Count == 0)
            return;

        var destinationCounts = new Dictionary<string, long>(_lifetimeStatistics.DestinationCounts, StringComparer.OrdinalIgnoreCase);
        foreach (var (destination, restored) in restoredBySourceDestination)
        {
            destinationCounts.TryGetValue(destination, out var current);
            if (current < restored)
                return;
            var reduced = current - restored;
            if (reduced is 0)
                destinationCounts.Remove(destination);
            else
                destinationCounts[destination] = reduced;
        }

        // Organized is rebuilt as the sum of the remaining counts and Trashed as the count under
        // "Trash". For example, Trash 10 and Archive 5 minus 3 restored from Trash gives Organized
        // 12 and Trashed 7. `checked` turns an overflow into an `OverflowException`.
        var organized = destinationCounts.Values.Aggregate(0L, static (total, count) => checked(total + count));
        var movedToTrash = destinationCounts
            .Where(pair => string.Equals(pair.Key, "Trash", StringComparison.OrdinalIgnoreCase))
            .Aggregate(0L, static (total, pair) => checked(total + pair.Value));
        _lifetimeStatistics = _lifetimeStatistics with
        {
            Organized = organized,
            Trashed = movedToTrash,
            DestinationCounts = destinationCounts
        };
        RefreshLifetimeDestinationStatistics();
        RaiseStatisticsProperties();
    }

    /// <summary>
    /// Chooses the status text when no restore was confirmed. A null or unlisted failure kind gets
    /// the general message.
    /// </summary>
    private static string BuildUndoFailureMessage(OrganizationFailureKind? failureKind) => failureKind switch
    {
        OrganizationFailureKind.Cancelled => "Undo was stopped. No unconfirmed restore was reported as successful.",
        OrganizationFailureKind.Authentication => "The email account could not be reconnected long enough to prove the restored server state.",
        OrganizationFailureKind.FolderUnavailable => "The recorded previous folder could not be opened. Nothing was treated as undone.",
        OrganizationFailureKind.MailboxChanged => "The source mailbox changed before undo could be proven. E-Mail Janitor stopped rather than guess.",
        OrganizationFailureKind.VerificationFailed => "E-Mail Janitor could not prove both sides of the restore on the server, so no unverified undo was reported.",
        OrganizationFailureKind.MoveUnavailable => "This provider does not support the safe server move required for Undo.",
        OrganizationFailureKind.Entitlement => "Pro access is required to undo a completed Organization run.",
        _ => "Undo could not be confirmed safely. No unverified restore was reported as successful."
    };

    /// <summary>
    /// Builds a short folder label: blank gives "previous folder", " inbox " gives "Inbox", and
    /// "Work/Projects" gives "Projects". A name made only of separators, such as "/", has no
    /// segment and is returned trimmed.
    /// </summary>
    private static string GetUndoRestoreDisplayName(string folderFullName)
    {
        if (string.IsNullOrWhiteSpace(folderFullName))
            return "previous folder";
        var trimmed = folderFullName.Trim();
        if (string.Equals(trimmed, "Inbox", StringComparison.OrdinalIgnoreCase))
            return "Inbox";
        var lastSegment = trimmed.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return !string.IsNullOrWhiteSpace(lastSegment) ? lastSegment : trimmed;
    }

    /// <summary>
    /// Notifies every binding and command whose state depends on how many messages can still be
    /// undone.
    /// </summary>
    private void RaiseUndoAvailabilityChanged()
    {
        OnPropertyChanged(nameof(UndoAvailableCount));
        OnPropertyChanged(nameof(HasUndoAvailable));
        OnPropertyChanged(nameof(UndoActionLabel));
        OnPropertyChanged(nameof(UndoLastRunActionLabel));
        RequestUndoSelectedCommand.NotifyCanExecuteChanged();
        RequestUndoLastRunCommand.NotifyCanExecuteChanged();
        ConfirmUndoCommand.NotifyCanExecuteChanged();
    }
}
