/*
 * Moves user-confirmed organization candidates that can span several mail accounts, one source
 * group at a time, and drives the view model's progress, review and completion states along the
 * way. Candidates are grouped by account and source folder, the matching account is activated, and
 * each group is sent to the organization service, whose result is checked before counts, receipts
 * and per-account statistics are added up. After every group succeeds, statistics are persisted,
 * and the run ends in Review when any message was skipped; otherwise destinations are captured and
 * it ends in Completed. Any failed check, cancellation or exception is routed to HandleMoveFailure
 * with the counts gathered so far.
 */
using System.Threading;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    private async Task ConfirmCombinedOrganizeAsync(IReadOnlyList<OrganizationCandidateViewModel> selectedViewModels)
    {
        // An empty selection only closes the confirmation; State is left unchanged and no error is
        // shown.
        if (selectedViewModels.Count == 0) { IsConfirmationOpen = false; return; }
        if (ReviewAccountActivatorAsync == null) { IsConfirmationOpen = false; ErrorTitle = "The multi-account organization could not start"; ErrorDetail = "The account coordinator is unavailable. No messages moved."; State = OrganizationUiState.Error; return; }
        // Each group is one account plus one source folder, including its UID validity and
        // supplemental flag, so a single account can produce several groups. Groups are ordered by
        // account email ignoring case.
        var accountGroups = selectedViewModels.GroupBy(candidate => (candidate.SourceAccountId, candidate.SourceAccountEmail, candidate.Candidate.FolderFullName, candidate.Candidate.FolderUidValidity, candidate.Candidate.IsSupplementalSource)).OrderBy(group => group.Key.SourceAccountEmail, StringComparer.OrdinalIgnoreCase).ToArray();
        // Every progress field is reset before anything moves, so no value from an earlier run
        // shows. Both totals are the whole selection, not one group.
        IsConfirmationOpen = false; ReviewNotice = string.Empty; SetInboxRemainder(null); MoveProgress = 0; MoveProcessed = 0; IsMoveVerificationPhase = false; MoveTotal = selectedViewModels.Count; MoveFailedOrSkipped = 0; CurrentMoveItem = 0; CurrentMoveStatus = "Preparing confirmed messages"; CurrentMoveSender = string.Empty; CurrentMoveSubject = string.Empty; CurrentMoveDestination = string.Empty; CurrentMoveFailed = false; OperationCompleted = 0; OperationTotal = selectedViewModels.Count; ProgressStage = "Preparing the confirmed multi-account organization";
        // This runs before the cancellation source is created and outside the try, so returning
        // here skips the finally block.
        if (!await InvalidateScanRecoveryBeforeMoveAsync().ConfigureAwait(true)) { return; }
        // The operation token is linked to the view model's lifetime, so disposing the view model
        // also cancels the move.
        State = OrganizationUiState.Moving; _operationCancellation?.Dispose(); _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var movedCount = 0; var skippedCount = 0; var billsFifoArchivedCount = 0; var completedCount = 0;
        var completionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); var movedReceipts = new List<OrganizationMovedMessageReceipt>();
        var statisticsByAccount = new Dictionary<string, OrganizationRunStatistics>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var group in accountGroups)
            {
                _operationCancellation.Token.ThrowIfCancellationRequested();
                // A group with a blank email skips activation but must still pass the account
                // check below. A coordination failure reports no moved ids, even when earlier
                // groups did move messages.
                if (!string.IsNullOrWhiteSpace(group.Key.SourceAccountEmail) && !await ReviewAccountActivatorAsync(group.Key.SourceAccountEmail).ConfigureAwait(true)) { HandleMoveFailure(new OrganizationMoveResult(selectedViewModels.Count, movedCount, skippedCount, Array.Empty<Guid>(), completionCounts, OrganizationFailureKind.CoordinationFailed)); return; }
                var account = Account;
                // Account is read after activation; if it is not the group's account, the move
                // stops before any request for this group is sent.
                if (account == null || !string.Equals(account.AccountId, group.Key.SourceAccountId, StringComparison.OrdinalIgnoreCase)) { HandleMoveFailure(new OrganizationMoveResult(selectedViewModels.Count, movedCount, skippedCount, Array.Empty<Guid>(), completionCounts, OrganizationFailureKind.SourceFolderChanged)); return; }
                var moveRequests = group.Select(candidate => candidate.SelectedDestination.CreateMoveRequest(candidate.Candidate, candidate.Candidate.IsSupplementalSource)).ToArray();
                // Snapshots of the running totals let the progress callback add this group's
                // counts onto earlier groups.
                var completedBeforeAccount = completedCount; var movedBeforeAccount = movedCount; var skippedBeforeAccount = skippedCount;
                // Example: with 10 selected, an earlier group that moved 3 and skipped 1, and 5
                // requests here, Completed = 2 gives CurrentMoveItem = min(10, 4 + 2 + 1) = 7, the
                // item now in progress. At Completed = 5 no 1 is added, giving 9.
                var progress = new DispatcherProgress<OrganizationMoveProgress>(System.Windows.Threading.Dispatcher.CurrentDispatcher, update => { OperationCompleted = completedBeforeAccount + update.Completed; OperationTotal = selectedViewModels.Count; MoveTotal = selectedViewModels.Count; MoveProcessed = movedBeforeAccount + skippedBeforeAccount + update.Completed; MoveProgress = movedBeforeAccount + Math.Max(0, update.Moved); MoveFailedOrSkipped = skippedBeforeAccount + Math.Max(0, update.Skipped); CurrentMoveItem = Math.Min(selectedViewModels.Count, movedBeforeAccount + skippedBeforeAccount + update.Completed + (update.Completed < moveRequests.Length ? 1 : 0)); CurrentMoveStatus = update.StatusText; CurrentMoveSender = update.SenderDisplay; CurrentMoveSubject = update.SubjectDisplay; CurrentMoveDestination = update.DestinationDisplay; CurrentMoveFailed = update.Failed; IsMoveVerificationPhase = update.Phase is OrganizationMoveProgressPhase.Copying or OrganizationMoveProgressPhase.Verifying or OrganizationMoveProgressPhase.Cleanup; ProgressStage = update.Phase switch { OrganizationMoveProgressPhase.Renewal => "Continuing the message move", OrganizationMoveProgressPhase.Copying => "Copying messages into their destinations", OrganizationMoveProgressPhase.Verifying => "Verifying destination and source checksums", OrganizationMoveProgressPhase.Cleanup => "Removing retained verified copies", OrganizationMoveProgressPhase.Skipped => "Skipping an unconfirmed message", OrganizationMoveProgressPhase.Failure => "Preserving a failed move", _ => "Continuing the confirmed organization" }; CurrentMoveStatus = update.PassiveStatus; });
                var groupResult = await _organizationService.OrganizeAsync(moveRequests, progress, _operationCancellation.Token).ConfigureAwait(true);
                // These two calls run before the result is checked and use the lifetime token, so
                // moves the service reports are recorded even when the group is then rejected or
                // the operation was cancelled.
                await PersistConfirmedSenderMemoryAsync(account.AccountId, moveRequests, groupResult.MovedCandidateIds, _lifetime.Token).ConfigureAwait(true);
                await RemoveConflictingLegacyTrashPreferencesAsync(account.AccountId, moveRequests, groupResult.MovedCandidateIds, _lifetime.Token).ConfigureAwait(true);
                // The result must be complete and consistent: e.g. with 5 requests, Moved 4 and
                // Skipped 1 pass only if exactly 4 moved ids are returned. A missing failure kind
                // is reported as RenewalFailed.
                if (!groupResult.Completed || groupResult.Requested != moveRequests.Length || groupResult.Moved + groupResult.Skipped != moveRequests.Length || groupResult.MovedCandidateIds.Count != groupResult.Moved) { HandleMoveFailure(groupResult with { FailureKind = groupResult.FailureKind ?? OrganizationFailureKind.RenewalFailed }); return; }
                // Each move needs a verified receipt; these receipts later become the run's moved
                // ids.
                if (groupResult.VerifiedMoves == null || groupResult.VerifiedMoves.Count != groupResult.Moved) { HandleMoveFailure(groupResult with { FailureKind = OrganizationFailureKind.RenewalFailed }); return; }
                // Moved candidates leave the list at once; skipped ones stay for the review path
                // below.
                movedReceipts.AddRange(groupResult.VerifiedMoves); RemoveMovedCandidates(groupResult.MovedCandidateIds); movedCount += groupResult.Moved; skippedCount += groupResult.Skipped; completedCount += groupResult.Moved + groupResult.Skipped; billsFifoArchivedCount += groupResult.BillsFifoArchived;
                foreach (var entry in groupResult.DestinationCounts) { completionCounts[entry.Key] = completionCounts.TryGetValue(entry.Key, out var existing) ? existing + entry.Value : entry.Value; }
                // The inbox remainder is kept without its message list.
                var remainder = groupResult.InboxRemainder is { } value ? value with { Messages = null } : null;
                // Selected here is the group's request count, not the whole selection.
                var accountStatistics = new OrganizationRunStatistics(Guid.NewGuid(), DateTimeOffset.UtcNow, moveRequests.Length, groupResult.Moved, GetTrashCount(groupResult.DestinationCounts), new Dictionary<string, int>(groupResult.DestinationCounts, StringComparer.OrdinalIgnoreCase), remainder, groupResult.BillsFifoArchived);
                // Several groups from the same account are merged into one statistics entry. The
                // first group's RunId is kept, and selected, organized, trashed, archived and
                // destination counts are summed.
                if (statisticsByAccount.TryGetValue(account.AccountId, out var existingStatistics))
                {
                    var mergedCounts = new Dictionary<string, int>(existingStatistics.DestinationCounts, StringComparer.OrdinalIgnoreCase);
                    foreach (var entry in accountStatistics.DestinationCounts) { mergedCounts[entry.Key] = mergedCounts.GetValueOrDefault(entry.Key) + entry.Value; }
                    accountStatistics = accountStatistics with { RunId = existingStatistics.RunId, Selected = existingStatistics.Selected + accountStatistics.Selected, Organized = existingStatistics.Organized + accountStatistics.Organized, Trashed = existingStatistics.Trashed + accountStatistics.Trashed, BillsFifoArchived = existingStatistics.BillsFifoArchived + accountStatistics.BillsFifoArchived, DestinationCounts = mergedCounts };
                }
                statisticsByAccount[account.AccountId] = accountStatistics;
            }
            // Statistics are written only after all groups pass. Any early return or exception
            // skips this loop.
            foreach (var entry in statisticsByAccount) { await PersistCompletedStatisticsSafelyAsync(entry.Key, entry.Value, _lifetime.Token).ConfigureAwait(true); }
            // ProposedCount is whatever is left in Candidates after moved items were removed.
            MovedCount = movedCount; SkippedCount = skippedCount; MoveProgress = movedCount; MoveProcessed = completedCount; MoveFailedOrSkipped = skippedCount; OperationCompleted = completedCount; _completionCounts = completionCounts; SetBillsFifoArchivedCount(billsFifoArchivedCount); ProposedCount = Candidates.Count; OnPropertyChanged(nameof(CompletionDetail));
            // Skipped messages stay in Candidates for review or retry. The run ends in Review if
            // any remain, otherwise in Empty, and the destination capture and completion steps
            // below are not reached.
            if (skippedCount > 0) { ReviewNotice = $"{movedCount:N0} messages were confirmed in their destination folders. {skippedCount:N0} could not be confirmed and remain here for review or retry. No new scan is required."; RefreshReviewDestinationFilter(); OnCandidateChanged(); State = Candidates.Count > 0 ? OrganizationUiState.Review : OrganizationUiState.Empty; return; }
            // Moved ids come from the verified receipts gathered across all groups.
            var result = new OrganizationMoveResult(selectedViewModels.Count, movedCount, skippedCount, movedReceipts.Select(receipt => receipt.CandidateId).ToArray(), completionCounts, null, null, movedReceipts);
            // Requests are rebuilt from the full selection to capture run destination messages; if
            // capture fails, the run is reported as RenewalFailed even though messages already
            // moved.
            var selectedRequests = selectedViewModels.Select(item => item.SelectedDestination.CreateMoveRequest(item.Candidate, item.Candidate.IsSupplementalSource)).ToArray(); if (!TryCaptureRunDestinationMessages(selectedRequests, result)) { HandleMoveFailure(result with { FailureKind = OrganizationFailureKind.RenewalFailed }); return; }
            // Run statistics span every account, with summed destination counts and no inbox
            // remainder.
            ApplyCurrentRunStatistics(new OrganizationRunStatistics(Guid.NewGuid(), DateTimeOffset.UtcNow, selectedViewModels.Count, movedCount, GetTrashCount(completionCounts), completionCounts, null, billsFifoArchivedCount));
            // Candidates are cleared only after the legacy-folder offer is awaited.
            await OfferEmptyLegacyFolderRemovalAsync(selectedViewModels.Select(item => item.Candidate).ToArray()).ConfigureAwait(true); Candidates.Clear(); ResetReviewDestinationFilter(); ProposedCount = 0; State = OrganizationUiState.Completed;
        }
        catch (OperationCanceledException) { HandleMoveFailure(new OrganizationMoveResult(selectedViewModels.Count, movedCount, skippedCount, Array.Empty<Guid>(), completionCounts, OrganizationFailureKind.Cancelled)); }
        catch { HandleMoveFailure(new OrganizationMoveResult(selectedViewModels.Count, movedCount, skippedCount, Array.Empty<Guid>(), completionCounts, OrganizationFailureKind.Unexpected)); }
        finally { _operationCancellation?.Dispose(); _operationCancellation = null; RefreshCommands(); }
    }
}
