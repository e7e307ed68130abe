/*
 * Runs the user's confirmed organization of the selected review rows. When MoveSpamToTrash is set,
 * it first asks each review account's service for Spam candidates, adds them as Trash-bound rows
 * and sends everything to the combined flow. Otherwise it builds move requests for one account,
 * resets the progress fields, and calls the organization service with a progress reporter bound to
 * the UI dispatcher. Once the service returns, it saves sender memory and legacy trash
 * preferences, then checks the result counts and ends in failure handling, a partial review, or a
 * completed run with saved statistics. Both phases share _operationCancellation, which is linked
 * to _lifetime and disposed in their finally blocks.
 */
using EmailJanitor.Abstractions;
using System.Windows.Threading;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    public async Task ConfirmOrganizeAsync()
    {
        // Snapshot taken before any Spam rows exist; the Spam rows are appended to it later
        // instead of querying Candidates again.
        var selected = Candidates.Where(candidate => candidate.IsSelected).ToArray();
        _senderMemorySaveFailed = false;
        if (MoveSpamToTrash)
        {
            try
            {
                _operationCancellation?.Dispose();
                // The previous source is disposed before being replaced, and linking to _lifetime
                // means cancelling the view model's lifetime also stops preparation.
                _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                _isPreparingSpam = true;
                OnPropertyChanged(nameof(IsPreparingSpam));
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanConfigureOtherFolders));
                // Set before any Spam row is found, so the check below routes to the combined flow
                // even when no account returns Spam candidates; neither the catch nor the finally
                // block clears it.
                _isCombinedReviewSession = true;
                RefreshCommands();
                var spamCandidates = new List<OrganizationCandidateViewModel>();
                // Account id, folder, UIDVALIDITY and UID together identify one message, so a Spam
                // message already in Review is not added twice.
                var existingCandidateIds = Candidates
                    .Select(item => (item.SourceAccountId, item.Candidate.FolderFullName, item.Candidate.FolderUidValidity, item.Candidate.MessageUid))
                    .ToHashSet();
                // Distinct compares the anonymous objects by both values, so one account id paired
                // with two different emails yields two sources.
                var candidateSources = _reviewAccountDisplayNames
                    .Select(pair => new { SourceAccountId = pair.Key, SourceAccountEmail = pair.Value })
                    .Concat(Candidates.Select(item => new { item.SourceAccountId, item.SourceAccountEmail }))
                    .Distinct()
                    .ToArray();
                foreach (var source in candidateSources)
                {
                    _operationCancellation.Token.ThrowIfCancellationRequested();
                    // A false result aborts preparation for every account, because rows gathered
                    // so far live only in spamCandidates.
                    if (ReviewAccountActivatorAsync is not null &&
                        !await ReviewAccountActivatorAsync(source.SourceAccountEmail).ConfigureAwait(true))
                    {
                        throw new InvalidOperationException("The source mailbox could not be connected. No new messages moved.");
                    }
                    // Preparing Spam requires the service to also implement the supplemental
                    // interface; this is checked on each source.
                    if (_organizationService is not IOrganizationSupplementalService supplementalService)
                    {
                        throw new InvalidOperationException("This connection cannot prepare the Spam cleanup. No new messages moved.");
                    }
                    var cutoff = await _dailyCutoffStore.LoadAsync(source.SourceAccountId, _operationCancellation.Token).ConfigureAwait(true);
                    var spamPlan = await supplementalService.PrepareSpamTrashAsync(
                        new OrganizationScanOptions(
                            cutoff,
                            GetInteractiveContentRules(),
                            true),
                        _operationCancellation.Token).ConfigureAwait(true);

                    foreach (var candidate in spamPlan.Candidates)
                    {
                        // HashSet.Add returns false for a key already present, which skips both
                        // existing Review rows and repeats within the plan, and it reserves the
                        // key for later accounts.
                        if (!existingCandidateIds.Add((source.SourceAccountId, candidate.FolderFullName, candidate.FolderUidValidity, candidate.MessageUid)))
                        {
                            continue;
                        }
                        // New rows preselect the Trash destination and carry their source account,
                        // so the combined flow can tell which mailbox each row belongs to.
                        spamCandidates.Add(new OrganizationCandidateViewModel(
                            candidate,
                            DestinationOptions,
                            OnCandidateChanged,
                            OnCandidateDestinationChanged,
                            ProFolderOption.Trash,
                            false,
                            source.SourceAccountEmail,
                            source.SourceAccountId));
                    }
                }
                // Rows are added only after every account has succeeded, so any exception leaves
                // Candidates exactly as it was, as the notice says.
                foreach (var spamCandidate in spamCandidates) Candidates.Add(spamCandidate);
                selected = selected.Concat(spamCandidates).ToArray();
            }
            catch (Exception ex)
            {
                // Cancellation gets a fixed message; any other failure shows the exception's own
                // message, and no move is started.
                ReviewNotice = ex is OperationCanceledException
                    ? "Spam cleanup preparation stopped. Nothing moved; your Review rows are unchanged."
                    : ex.Message;
                IsConfirmationOpen = false;
                return;
            }
            finally
            {
                // Runs on success and failure alike, so the busy flags never stay set after
                // preparation.
                _operationCancellation?.Dispose();
                _operationCancellation = null;
                _isPreparingSpam = false;
                OnPropertyChanged(nameof(IsPreparingSpam));
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanConfigureOtherFolders));
                RefreshCommands();
            }
        }
        // For example, with MoveSpamToTrash off but one selected row from a supplemental source,
        // the combined flow still handles the whole selection.
        if (_isCombinedReviewSession || selected.Any(item => item.Candidate.IsSupplementalSource))
        {
            _isCombinedReviewSession = true;
            await ConfirmCombinedOrganizeAsync(selected).ConfigureAwait(true);
            return;
        }
        var account = Account;
        if (account is null)
        {
            IsConfirmationOpen = false; return;
        }
        // Every row reaching this point has IsSupplementalSource false, because any true value
        // would have gone to the combined flow.
        var requests = Candidates.Where(candidate => candidate.IsSelected).Select(candidate => candidate.SelectedDestination.CreateMoveRequest(candidate.Candidate, candidate.Candidate.IsSupplementalSource)).ToArray();
        if (requests.Length == 0)
        {
            IsConfirmationOpen = false;
            return;
        }
        var runId = Guid.NewGuid();
        // Counters are reset before the first await, so the UI never shows figures from an earlier
        // run.
        IsConfirmationOpen = false; ReviewNotice = string.Empty;
        SetInboxRemainder(null);
        MoveProgress = 0;
        MoveProcessed = 0;
        IsMoveVerificationPhase = false;
        MoveTotal = requests.Length;
        MoveFailedOrSkipped = 0; CurrentMoveItem = 0;
        CurrentMoveStatus = "Preparing confirmed messages";
        CurrentMoveSender = string.Empty;
        CurrentMoveSubject = string.Empty;
        CurrentMoveDestination = string.Empty;
        CurrentMoveFailed = false;
        OperationCompleted = 0;
        OperationTotal = requests.Length;
        ProgressStage = "Preparing the confirmed organization";
        // If invalidation fails the method returns before State becomes Moving, and nothing is
        // sent to the service.
        if (!await InvalidateScanRecoveryBeforeMoveAsync().ConfigureAwait(true)) return;
        State = OrganizationUiState.Moving;
        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Binding to the current dispatcher delivers updates on the UI thread that started the
        // confirmation, where the bound properties are set.
        var progress = new DispatcherProgress<OrganizationMoveProgress>(
            Dispatcher.CurrentDispatcher,
            update =>
            {
                MoveProgress = update.EffectiveVerified;
                MoveProcessed = update.EffectiveProcessed;
                IsMoveVerificationPhase = update.State == OrganizationMoveProgressState.Verifying;
                MoveTotal = update.Total; MoveFailedOrSkipped = update.FailedOrSkipped;
                CurrentMoveItem = update.CurrentItem;
                var status = update.State == OrganizationMoveProgressState.Reconnecting
                    ? "Continuing automatically"
                    : update.Stage;
                CurrentMoveStatus = status;
                CurrentMoveSender = update.CurrentSender ?? string.Empty;
                CurrentMoveSubject = update.CurrentSubject ?? string.Empty;
                CurrentMoveDestination = update.CurrentDestination ?? string.Empty;
                CurrentMoveFailed = update.State == OrganizationMoveProgressState.Failed;
                // During verification the counter counts verified messages, otherwise processed
                // ones, plus failures; for example 40 verified and 2 failed shows 42 of Total.
                OperationCompleted = update.State == OrganizationMoveProgressState.Verifying
                    ? update.EffectiveVerified + update.FailedOrSkipped
                    : update.EffectiveProcessed + update.FailedOrSkipped;
                OperationTotal = update.Total;
                ProgressStage = status;
            });
        try
        {
            var result = await _organizationService.OrganizeAsync(requests, progress, _operationCancellation.Token).ConfigureAwait(true);
            // These saves run before the result check and use MovedCandidateIds, so a partial run
            // still records the messages that actually moved; they take _lifetime.Token, so
            // stopping the move does not cancel them.
            await PersistConfirmedSenderMemoryAsync(account.AccountId, requests, result.MovedCandidateIds, _lifetime.Token).ConfigureAwait(true);
            await RemoveConflictingLegacyTrashPreferencesAsync(account.AccountId, requests, result.MovedCandidateIds, _lifetime.Token).ConfigureAwait(true);
            // For example, 10 requests with Moved 8, Skipped 2 and 8 ids passes; with 7 ids it is
            // treated as a failure.
            if (!result.Completed || result.Requested != requests.Length || result.Moved + result.Skipped != requests.Length || result.MovedCandidateIds.Count != result.Moved)
            {
                // A missing FailureKind defaults to FinalVerification.
                HandleMoveFailure(result with {
                    FailureKind = result.FailureKind
                        ?? OrganizationFailureKind.FinalVerification
                });
                return;
            }
            RemoveMovedCandidates(result.MovedCandidateIds);
            MoveProgress = result.Moved;
            MoveProcessed = result.Moved + result.Skipped;
            IsMoveVerificationPhase = false;
            MoveFailedOrSkipped = result.Skipped;
            OperationCompleted = result.Moved + result.Skipped;
            MovedCount = result.Moved; SkippedCount = result.Skipped; _completionCounts = result.DestinationCounts;
            SetBillsFifoArchivedCount(result.BillsFifoArchived);
            SetInboxRemainder(result.InboxRemainder);
            OnPropertyChanged(nameof(CompletionDetail));
            // Skipped rows remain in Candidates; the view returns to Review while any rows are
            // left, otherwise to Completed.
            if (result.Skipped > 0)
            {
                ProposedCount = Candidates.Count;
                OnCandidateChanged();
                ReviewNotice = $"Processed all {result.Requested:N0} selected messages in one run. " +
                    $"{result.Moved:N0} were confirmed in their destination folders; " +
                    $"{result.Skipped:N0} could not be confirmed and remain here for review or retry. " +
                    "No new scan is required.";
                State = Candidates.Count > 0 ? OrganizationUiState.Review : OrganizationUiState.Completed;
                return;
            }
            if (!TryCaptureRunDestinationMessages(requests, result))
            {
                // The moves were verified, but the destination messages could not
                // be captured for the run report, so the run is not shown as completed.
                HandleMoveFailure(result with { FailureKind = OrganizationFailureKind.FinalVerification });
                return;
            }
            // The message list is removed from the remainder, so the saved statistics keep the
            // remainder without its messages.
            var remainder = result.InboxRemainder is null
                ? null
                : result.InboxRemainder with { Messages = null };
            var runStatistics = new OrganizationRunStatistics(
                runId,
                DateTimeOffset.UtcNow,
                requests.Length,
                result.Moved,
                GetTrashCount(result.DestinationCounts),
                new Dictionary<string, int>(result.DestinationCounts, StringComparer.OrdinalIgnoreCase),
                remainder,
                result.BillsFifoArchived);
            ApplyCurrentRunStatistics(runStatistics);
            await PersistCompletedStatisticsSafelyAsync(account.AccountId, runStatistics, _lifetime.Token).ConfigureAwait(true);
            await OfferEmptyLegacyFolderRemovalAsync(requests.Select(request => request.Candidate).ToArray()).ConfigureAwait(true);
            // Review rows are cleared only after the statistics are saved and the legacy folder
            // offer is finished.
            Candidates.Clear(); ResetReviewDestinationFilter(); ProposedCount = 0; State = OrganizationUiState.Completed;
        }
        catch (OperationCanceledException)
        {
            // If OrganizeAsync throws, the saves above are skipped and the failure reports zero
            // moved with the Cancelled kind.
            HandleMoveFailure(new(requests.Length, 0, 0, Array.Empty<Guid>(), new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase), OrganizationFailureKind.Cancelled));
        }
        catch
        {
            HandleMoveFailure(new(requests.Length, 0, 0, Array.Empty<Guid>(), new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase), OrganizationFailureKind.Unknown));
        }
        finally
        {
            // Disposed on every exit path, so the next run starts with a fresh token source.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            RefreshCommands();
        }
    }
}
