/*
 * Moves mail for candidates the user has already authorized through exact-sender preferences, and
 * mirrors the organization service's progress into bound view-model properties. The planner turns
 * Candidates into requests. Progress counters are reset and scan recovery is invalidated before
 * the state switches to Moving. The service result must pass count-consistency checks. On success,
 * moved candidates are removed, then audit data and run statistics are recorded and persisted. A
 * count mismatch, a capture failure, cancellation or an exception goes through HandleMoveFailure
 * and returns an outcome flagged as needing recovery.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace EmailJanitor.Desktop.ViewModels
{
    public sealed partial class OrganizationViewModel
    {
        /// <summary>
        /// Returns None when nothing was attempted: no account, Pro disabled, no authorized
        /// requests, or failed recovery invalidation. Every other exit appends the review notice.
        /// </summary>
        private async Task<ScheduledAuthorizedMoveOutcome> RunScheduledAuthorizedMovesAsync()
        {
            var account = Account;
            if (account is null || !IsProEnabled)
            {
                return ScheduledAuthorizedMoveOutcome.None;
            }

            // Requests come only from the current Candidates. An empty list returns before any
            // progress field is touched.
            var requests = ScheduledAuthorizedMovePlanner.CreateAuthorizedRequests(Candidates);
            if (requests.Count == 0)
            {
                return ScheduledAuthorizedMoveOutcome.None;
            }

            // Identifies this run in the statistics built after a successful move.
            var runId = Guid.NewGuid();
            // Captured before the run so each exit path passes the same earlier notice to
            // AppendScheduledAuthorizedReviewNotice.
            var priorReviewNotice = ReviewNotice;
            // Resets the display so both totals equal the request count; for 5 requests, MoveTotal
            // and OperationTotal are 5 with nothing completed.
            MoveProgress = 0;
            MoveProcessed = 0;
            IsMoveVerificationPhase = false;
            MoveTotal = requests.Count;
            MoveFailedOrSkipped = 0;
            CurrentMoveItem = 0;
            CurrentMoveStatus = "Moving previously authorized sender mail";
            CurrentMoveSender = string.Empty;
            CurrentMoveSubject = string.Empty;
            CurrentMoveDestination = string.Empty;
            CurrentMoveFailed = false;
            OperationCompleted = 0;
            OperationTotal = requests.Count;
            ProgressStage = "Applying exact-sender From now on preferences";
            // Runs before any mail moves. If it fails, the method returns while the state is still
            // not Moving. ConfigureAwait(true) keeps the following property writes on the captured
            // context.
            if (!await InvalidateScanRecoveryBeforeMoveAsync().ConfigureAwait(true))
            {
                return ScheduledAuthorizedMoveOutcome.None;
            }

            State = OrganizationUiState.Moving;
            // Disposes the previous source before replacing it. Linking to _lifetime.Token means
            // ending the view model's lifetime also cancels the move.
            _operationCancellation?.Dispose();
            _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // Each report overwrites every displayed move field, so the display reflects only the
            // latest update.
            var progress = new DispatcherProgress<OrganizationMoveProgress>(Dispatcher.CurrentDispatcher, update =>
            {
                MoveProgress = update.EffectiveVerified;
                MoveProcessed = update.EffectiveProcessed;
                IsMoveVerificationPhase = update.State == OrganizationMoveProgressState.Verifying;
                MoveTotal = update.Total;
                MoveFailedOrSkipped = update.FailedOrSkipped;
                CurrentMoveItem = update.CurrentItem;
                CurrentMoveStatus = update.State == OrganizationMoveProgressState.RetryingReconciliation
                    ? "Continuing authorized moves automatically"
                    : update.Stage;
                CurrentMoveSender = update.CurrentSender ?? string.Empty;
                CurrentMoveSubject = update.CurrentSubject ?? string.Empty;
                CurrentMoveDestination = update.CurrentDestination ?? string.Empty;
                CurrentMoveFailed = update.State == OrganizationMoveProgressState.Failed;
                // Counts verified items while verifying and processed items otherwise, plus
                // failures. For example, 3 verified and 1 skipped during verification gives 4.
                OperationCompleted = update.State == OrganizationMoveProgressState.Verifying
                    ? update.EffectiveVerified + update.FailedOrSkipped
                    : update.EffectiveProcessed + update.FailedOrSkipped;
                OperationTotal = update.Total;
                ProgressStage = CurrentMoveStatus;
            });
            try
            {
                var result = await _organizationService.OrganizeAsync(requests, progress, _operationCancellation.Token);
                // The result is accepted only if all counts agree. For 5 requests with 3 moved and
                // 1 skipped, 3 + 1 ≠ 5, so the run is treated as failed.
                if (!result.Completed
                    || result.Requested != requests.Count
                    || result.Moved + result.Skipped != requests.Count
                    || result.MovedCandidateIds.Count != result.Moved)
                {
                    // Keeps the service's failure kind when it reports one, and otherwise records
                    // VerificationFailed.
                    HandleMoveFailure(result with { FailureKind = result.FailureKind ?? OrganizationFailureKind.VerificationFailed });
                    AppendScheduledAuthorizedReviewNotice(result.Moved, result.Skipped, priorReviewNotice);
                    return new ScheduledAuthorizedMoveOutcome(
                        result.Requested, result.Moved, result.Skipped, AuthorizedRecoveryRequired: true);
                }

                // Must run before ProposedCount is read at the end, so that count reflects only
                // leftover candidates.
                RemoveMovedCandidates(result.MovedCandidateIds);
                MoveProgress = result.Moved;
                MoveProcessed = result.Moved + result.Skipped;
                IsMoveVerificationPhase = false;
                MoveFailedOrSkipped = result.Skipped;
                OperationCompleted = result.Moved + result.Skipped;
                MovedCount = result.Moved;
                SkippedCount = result.Skipped;
                _completionCounts = result.DestinationCounts;
                SetBillsFifoArchivedCount(result.BillsFifoArchived);
                SetInboxRemainder(result.InboxRemainder);
                // CompletionDetail gets an explicit notification because its inputs were just set
                // through fields and setters.
                OnPropertyChanged(nameof(CompletionDetail));
                if (result.Moved > 0)
                {
                    // A capture failure turns an otherwise consistent run into one needing
                    // recovery, even though its candidates were already removed.
                    if (!TryCaptureRunDestinationMessages(requests, result))
                    {
                        HandleMoveFailure(result with { FailureKind = OrganizationFailureKind.VerificationFailed });
                        AppendScheduledAuthorizedReviewNotice(result.Moved, result.Skipped, priorReviewNotice);
                        return new ScheduledAuthorizedMoveOutcome(result.Requested, result.Moved, result.Skipped, AuthorizedRecoveryRequired: true);
                    }

                    SetScheduledMovedAudit(result.VerifiedMoves);

                    // The record copy drops the message list for statistics; result.InboxRemainder
                    // itself keeps its messages.
                    var statisticsRemainder = result.InboxRemainder is null
                        ? null
                        : result.InboxRemainder with { Messages = null };
                    // Destination counts are copied into a new case-insensitive dictionary, so the
                    // statistics do not share the result's instance.
                    var statistics = new OrganizationRunStatistics(
                        runId,
                        DateTimeOffset.UtcNow,
                        requests.Count,
                        result.Moved,
                        GetTrashCount(result.DestinationCounts),
                        new Dictionary<string, int>(result.DestinationCounts, StringComparer.OrdinalIgnoreCase),
                        statisticsRemainder,
                        result.BillsFifoArchived);
                    ApplyCurrentRunStatistics(statistics);
                    // Uses the lifetime token, not the operation token, so persisting can still
                    // run after the move's own source is gone.
                    await PersistCompletedStatisticsSafelyAsync(account.AccountId, statistics, _lifetime.Token);
                }

                ProposedCount = Candidates.Count;
                OnCandidateChanged();
                AppendScheduledAuthorizedReviewNotice(result.Moved, result.Skipped, priorReviewNotice);
                // Leftover candidates send the screen to review. With no candidates left, a run
                // that moved something counts as completed, and a run that moved nothing goes back
                // to Ready.
                State = Candidates.Count > 0
                    ? OrganizationUiState.Review
                    : result.Moved > 0
                        ? OrganizationUiState.Completed
                        : OrganizationUiState.Ready;
                return new ScheduledAuthorizedMoveOutcome(
                    result.Requested, result.Moved, result.Skipped, AuthorizedRecoveryRequired: false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation reports every request as neither moved nor skipped, with kind
                // Canceled, and asks for recovery.
                HandleMoveFailure(new OrganizationMoveResult(
                    requests.Count,
                    0,
                    0,
                    Array.Empty<Guid>(),
                    new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                    OrganizationFailureKind.Canceled,
                    null,
                    null,
                    0));
                AppendScheduledAuthorizedReviewNotice(0, 0, priorReviewNotice);
                return new ScheduledAuthorizedMoveOutcome(requests.Count, 0, 0, AuthorizedRecoveryRequired: true);
            }
            catch
            {
                // Any other exception is reported the same way but with kind
                // ApplicationNotRunning.
                HandleMoveFailure(new OrganizationMoveResult(
                    requests.Count,
                    0,
                    0,
                    Array.Empty<Guid>(),
                    new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                    OrganizationFailureKind.ApplicationNotRunning,
                    null,
                    null,
                    0));
                AppendScheduledAuthorizedReviewNotice(0, 0, priorReviewNotice);
                return new ScheduledAuthorizedMoveOutcome(requests.Count, 0, 0, AuthorizedRecoveryRequired: true);
            }
            finally
            {
                // Always clears the source so the next operation creates its own, then refreshes
                // command availability for the new state.
                _operationCancellation?.Dispose();
                _operationCancellation = null;
                RefreshCommands();
            }
        }
    }
}
