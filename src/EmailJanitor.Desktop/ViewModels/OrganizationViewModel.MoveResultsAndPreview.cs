/*
 * Finishes a move run and drives the read-only message preview in the review list. After a move,
 * confirmed candidate ids decide which sender-memory opt-ins are saved and which older Trash rules
 * are removed, and empty legacy folders are offered for deletion account by account.
 * HandleMoveFailure turns a partial OrganizationMoveResult into counters, a notice and the next UI
 * state. The preview path starts in BeginReviewPreviewLoad, continues in LoadReviewPreviewAsync,
 * and hands off through the shared _reviewPreviewCancellation field, which CancelReviewPreviewRead
 * and the load's finally block both reset.
 */
using System.Windows;
using System.Windows.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    // Only corrections for messages confirmed as moved in this run are learned.
    private async Task PersistConfirmedSenderMemoryAsync(
        string accountId,
        IReadOnlyCollection<OrganizationMoveRequest> selected,
        IReadOnlyCollection<Guid> movedCandidateIds,
        CancellationToken cancellationToken)
    {
        // Nothing is learned when no message was confirmed moved or when the user opted into no
        // sender correction.
        if (movedCandidateIds.Count == 0 || _senderMemoryOptInsByCandidateId.Count == 0)
        {
            return;
        }

        var movedIds = movedCandidateIds.ToHashSet();
        // ToDictionary throws ArgumentException if two selected requests share a CandidateId, so
        // each candidate must appear at most once in selected.
        var selectedByCandidateId = selected.ToDictionary(request => request.Candidate.CandidateId, request => request);
        // Keeps an opt-in only if its candidate moved, was part of this selection, and its
        // remembered destination matches where the message really went. Opt-ins are then grouped
        // by MemoryKey, and a key is saved only when every rule in it names the same destination,
        // ignoring case. For example, two rules for one key pointing at "Receipts" and "receipts"
        // save the last one, while one to "Receipts" and one to Trash save nothing for that key.
        var rulesToApply = _senderMemoryOptInsByCandidateId
            .Where(pair => movedIds.Contains(pair.Key) &&
                selectedByCandidateId.TryGetValue(pair.Key, out var request) &&
                SenderMemoryMatchesMoveRequest(pair.Value, request))
            .Select(pair => pair.Value)
            .GroupBy(rule => rule.MemoryKey, StringComparer.Ordinal)
            .Select(group => group.Select(rule => rule.DestinationIdentity)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() == 1 ? group.Last() : null)
            .Where(rule => rule is not null)
            .Cast<OrganizationSenderMemory>()
            .ToArray();
        if (rulesToApply.Length == 0)
        {
            return;
        }

        try
        {
            await _senderMemoryStore.ApplyAsync(accountId, rulesToApply, Array.Empty<string>(), cancellationToken);
        }
        catch
        {
            // The flag records that a confirmed move has a correction that did not persist.
            _senderMemorySaveFailed = true;
            StatisticsStatus = "Mail moved, but the exact-address correction could not be saved. Future scans will use Classify until the correction is saved.";
        }
    }

    private static bool SenderMemoryMatchesMoveRequest(
        OrganizationSenderMemory memory,
        OrganizationMoveRequest request)
    {
        // The memory must first match the candidate's account, sender address and subject. Only
        // then is the destination kind compared.
        if (!memory.Matches(request.Candidate.AccountId, request.Candidate.SenderAddress, request.Candidate.Subject))
        {
            return false;
        }

        // Trash is tested before the folder checks, so a Trash request can match only a Trash
        // memory, whatever folder fields it carries.
        if (request.IsTrashDestination)
        {
            return memory.DestinationKind == OrganizationSenderMemoryDestinationKind.Trash;
        }

        // A ProFolder destination must match a SystemFolder memory with the same folder. Anything
        // else is compared as a custom folder name, ignoring case.
        if (request.DestinationFolder is ProFolder destination)
        {
            return memory.DestinationKind == OrganizationSenderMemoryDestinationKind.SystemFolder &&
                memory.SystemFolder == destination;
        }

        return memory.DestinationKind == OrganizationSenderMemoryDestinationKind.CustomFolder &&
            string.Equals(memory.CustomFolderName, request.DestinationFolderName, StringComparison.OrdinalIgnoreCase);
    }

    // The helpers fail closed: Inbox mail must never be hidden from classification because
    // an older or currently unavailable Trash-rule file cannot be read.
    private async Task<IReadOnlySet<OrganizationTrashRule>> LoadLearnedTrashRulesSafelyAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _trashRuleStore.LoadAsync(accountId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller still stops. Every other failure falls
            // through to an empty set, and no learned Trash rule applies on that pass.
            throw;
        }
        catch
        {
            return new HashSet<OrganizationTrashRule>();
        }
    }

    private static OrganizationTrashRule CreateTrashRuleForClassifiedCandidate(OrganizationMoveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An unclassified candidate has no ProposedFolder to key a rule on. The caller below
        // filters such candidates out first, so this throw is not reached from there.
        if (request.Candidate.ProposedFolder is not { } folder)
        {
            throw new InvalidOperationException("Only classified organization candidates can create learned Trash rules.");
        }

        return OrganizationTrashRule.Create(request.Candidate.SenderAddress, folder);
    }

    private async Task RemoveConflictingLegacyTrashPreferencesAsync(
        string accountId,
        IReadOnlyCollection<OrganizationMoveRequest> selected,
        IReadOnlyCollection<Guid> movedCandidateIds,
        CancellationToken cancellationToken)
    {
        if (movedCandidateIds.Count == 0)
        {
            return;
        }

        var movedIds = movedCandidateIds.ToHashSet();
        // Picks moved messages that went somewhere other than Trash, were classified, and have a
        // matching sender-memory opt-in. For each one it builds the Trash rule that would have
        // sent that sender to Trash. ToHashSet collapses rules that compare equal before they are
        // passed on.
        var rulesToRemove = selected
            .Where(request => movedIds.Contains(request.Candidate.CandidateId) &&
                !request.IsTrashDestination &&
                request.Candidate.ProposedFolder is { } &&
                _senderMemoryOptInsByCandidateId.TryGetValue(request.Candidate.CandidateId, out var memory) &&
                SenderMemoryMatchesMoveRequest(memory, request))
            .Select(CreateTrashRuleForClassifiedCandidate)
            .ToHashSet()
            .ToArray();
        if (rulesToRemove.Length == 0)
        {
            return;
        }

        try
        {
            // Nothing is added here: the first collection is empty and only rulesToRemove is
            // passed.
            await _trashRuleStore.ApplyAsync(
                accountId,
                Array.Empty<OrganizationTrashRule>(),
                rulesToRemove,
                cancellationToken);
        }
        catch
        {
            // The move and sender correction are already confirmed. Remove no conflicting
            // legacy preference until Trash rules can be safely rewritten.
        }
    }

    private async Task OfferEmptyLegacyFolderRemovalAsync(IReadOnlyList<OrganizationCandidate> sources)
    {
        // Cleanup runs only when it was authorized, the service supports legacy folders, and a
        // selection callback is wired to ask the user.
        if (!_legacyFolderCleanupAuthorized ||
            _organizationService is not IOrganizationLegacyFolderService legacy ||
            SelectEmptyLegacyFoldersForRemoval is null)
        {
            return;
        }

        var deleted = 0;
        var skipped = 0;
        var failed = 0;
        var firstIssue = string.Empty;
        try
        {
            // Folders are handled per account, because the find and delete calls act on whichever
            // account is active.
            foreach (var group in sources.GroupBy(item => item.AccountId))
            {
                _operationCancellation!.Token.ThrowIfCancellationRequested();
                // Another account is activated through its email address taken from the inbox
                // preview snapshots. An account with no snapshot, no activator, or a declined
                // switch is skipped.
                if (Account?.AccountId != group.Key)
                {
                    var accountEmail = _inboxPreviewSnapshots
                        .FirstOrDefault(snapshot => snapshot.AccountId == group.Key)?.AccountEmail;
                    if (accountEmail is null || ReviewAccountActivatorAsync is null ||
                        !await ReviewAccountActivatorAsync(accountEmail))
                    {
                        continue;
                    }
                }

                // Checked again because a successful activation still has to leave Account on this
                // group's id before any folder is touched.
                if (Account?.AccountId != group.Key)
                {
                    continue;
                }

                var customFolders = await _customFolderStore.LoadAsync(group.Key, _operationCancellation.Token);
                var learnedContentRules = await _contentRuleStore.LoadAsync(group.Key, _operationCancellation.Token);
                // Custom folder names and content-rule destinations are merged, ignoring case,
                // into a keep list. The same list goes to both the find and the delete call.
                var keep = customFolders.Concat(learnedContentRules.Select(rule => rule.DestinationName))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var requested = group.Select(item => item.FolderFullName).Distinct(StringComparer.Ordinal).ToArray();
                var emptyFolders = (await legacy.FindEmptyLegacyFoldersAsync(
                        requested,
                        keep,
                        _operationCancellation.Token))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                if (emptyFolders.Length == 0)
                {
                    continue;
                }

                // The user picks from the verified empty folders. The allowed set then rejects any
                // returned name that was not in that list, compared ordinally.
                var approvedFolders = SelectEmptyLegacyFoldersForRemoval(Account.EmailAddress, emptyFolders);
                var allowed = new HashSet<string>(emptyFolders, StringComparer.Ordinal);
                foreach (var folder in approvedFolders.Distinct(StringComparer.Ordinal))
                {
                    _operationCancellation.Token.ThrowIfCancellationRequested();
                    if (!allowed.Contains(folder))
                    {
                        skipped += 1;
                        firstIssue = firstIssue.Length == 0 ? "A folder was not in the verified empty-folder list." : firstIssue;
                        continue;
                    }

                    // Each folder has its own try, so one failed deletion is counted and the loop
                    // moves on. Cancellation is rethrown to the outer handler.
                    try
                    {
                        var folderResult = await legacy.DeleteEmptyLegacyFolderAsync(folder, keep, _operationCancellation.Token);
                        switch (folderResult.Status)
                        {
                            case OrganizationFolderDeletionStatus.Deleted:
                                deleted += 1;
                                break;
                            case OrganizationFolderDeletionStatus.AlreadyAbsent:
                                skipped += 1;
                                // Only the first issue is kept for the notice. Later issues add to
                                // the counts only.
                                firstIssue = firstIssue.Length == 0 ? $"{folder} was already absent." : firstIssue;
                                break;
                            case OrganizationFolderDeletionStatus.NotEmpty:
                                skipped += 1;
                                firstIssue = firstIssue.Length == 0 ? $"{folder} received messages and was kept." : firstIssue;
                                break;
                            case OrganizationFolderDeletionStatus.NotSafeForRemoval:
                                skipped += 1;
                                firstIssue = firstIssue.Length == 0 ? $"{folder} is protected or has subfolders and was kept." : firstIssue;
                                break;
                            default:
                                failed += 1;
                                firstIssue = firstIssue.Length == 0 ? $"{folder} returned an unexpected deletion result." : firstIssue;
                                break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        failed += 1;
                        firstIssue = firstIssue.Length == 0 ? $"{folder} could not be deleted or verified." : firstIssue;
                    }
                }
            }

            // If no folder was attempted, ReviewNotice keeps its earlier text.
            if (deleted + skipped + failed > 0)
            {
                ReviewNotice = $"Empty-folder cleanup: {deleted} deleted, {skipped} skipped, {failed} failed." +
                    (firstIssue.Length > 0 ? " " + firstIssue : string.Empty);
            }
        }
        catch (OperationCanceledException)
        {
            // The counts cover only folders finished before cancellation.
            ReviewNotice = $"Empty-folder cleanup stopped: {deleted} deleted, {skipped} skipped, {failed} failed. Remaining folders were not processed.";
        }
        catch (Exception)
        {
            ReviewNotice = $"Messages were organized. Folder cleanup interrupted: {deleted} deleted, {skipped} skipped, {failed} failed. Unprocessed folders were kept.";
        }
    }

    private void HandleMoveFailure(OrganizationMoveResult result)
    {
        // Confirmed moves leave the list first, so ProposedCount and the later state choice
        // reflect only messages still in Inbox.
        RemoveMovedCandidates(result.MovedCandidateIds);
        ProposedCount = Candidates.Count;
        MoveProgress = result.Moved;
        // Math.Max stops the processed counter from moving backwards if progress reports already
        // went past the final result.
        MoveProcessed = Math.Max(MoveProcessed, result.Moved + result.Skipped);
        MoveTotal = result.Requested;
        MoveFailedOrSkipped = result.Skipped;
        OperationCompleted = result.Moved + result.Skipped;
        OperationTotal = result.Requested;
        MovedCount = result.Moved;
        SkippedCount = result.Skipped;
        _completionCounts = result.DestinationCounts;
        SetBillsFifoArchivedCount(result.BillsFifoArchived);
        OnCandidateChanged();

        // A result without a FailureKind is reported as Unexpected.
        var failure = result.FailureKind ?? OrganizationFailureKind.Unexpected;
        var detail = failure switch
        {
            OrganizationFailureKind.Cancelled =>
                "The operation was stopped. Messages that could not be confirmed as moved were not counted.",
            OrganizationFailureKind.ConnectionLost =>
                "Automatic reconnect could not restore the account. Reconnect before trying the remaining messages again.",
            OrganizationFailureKind.FolderUnavailable =>
                "A chosen destination folder could not be prepared safely. The remaining messages stayed in Inbox.",
            OrganizationFailureKind.InboxChanged =>
                "Inbox changed after the scan. Run a fresh organization scan before moving anything else.",
            OrganizationFailureKind.UnsupportedServer =>
                "Your email provider does not support the safe move method E-Mail Janitor requires.",
            OrganizationFailureKind.Unverified =>
                "E-Mail Janitor could not confirm the complete result. Check the account before trying again.",
            OrganizationFailureKind.PlanLimit =>
                "Pro access is no longer available, so the remaining messages were not moved.",
            _ =>
                "The remaining messages could not be organized safely. Nothing else was reported as moved."
        };

        // With Requested 10, Moved 3 and Skipped 1, handled is 4 and the notice starts "4 of 10
        // selected messages were handled", followed by "3 moves finished; 1 were skipped." and the
        // detail text. With 0 handled, only the detail is shown.
        var handled = result.Moved + result.Skipped;
        ReviewNotice = handled <= 0
            ? detail
            : $"{handled:N0} of {result.Requested:N0} selected messages were handled before the operation stopped. " +
              $"{result.Moved:N0} move{(result.Moved == 1 ? string.Empty : "s")} finished; " +
              $"{result.Skipped:N0} were skipped. {detail}";

        // Remaining candidates send the user back to Review to retry. An empty list shows the
        // error view, whose title depends on whether anything moved.
        if (Candidates.Count > 0)
        {
            State = OrganizationUiState.Review;
        }
        else
        {
            ErrorTitle = result.Moved > 0 ? "The organization result needs attention" : "No messages were confirmed as moved";
            ErrorDetail = detail;
            State = OrganizationUiState.Error;
        }
    }

    private void RemoveMovedCandidates(IReadOnlyCollection<Guid> movedCandidateIds)
    {
        if (movedCandidateIds.Count == 0)
        {
            return;
        }

        var moved = movedCandidateIds.ToHashSet();
        // Iterating backwards keeps the indexes still to be visited valid after each RemoveAt.
        for (var index = Candidates.Count - 1; index >= 0; index--)
        {
            if (moved.Contains(Candidates[index].Candidate.CandidateId))
            {
                Candidates.RemoveAt(index);
            }
        }
    }

    private void CancelConfirmation()
    {
        // Closing the confirmation also clears MoveSpamToTrash, so the option starts unchecked the
        // next time it opens.
        MoveSpamToTrash = false;
        IsConfirmationOpen = false;
    }

    private void BeginReviewPreviewLoad(OrganizationCandidateViewModel? candidate)
    {
        // Any earlier read is cancelled before the fields are reset, so a late result cannot
        // overwrite the new selection.
        CancelReviewPreviewRead();
        ReviewPreviewBody = string.Empty;
        ReviewPreviewStatus = string.Empty;
        IsReviewPreviewStatusError = false;
        if (candidate is null)
        {
            IsReviewPreviewLoading = false;
            return;
        }

        // Text captured during the scan is shown directly, with no server read.
        if (!string.IsNullOrWhiteSpace(candidate.Candidate.SearchBodyText))
        {
            IsReviewPreviewLoading = false;
            ReviewPreviewBody = candidate.Candidate.SearchBodyText!;
            ReviewPreviewStatus = "Read-only text from this message's scan. Nothing was changed.";
            return;
        }

        if (_mailboxReader is null)
        {
            IsReviewPreviewLoading = false;
            ReviewPreviewStatus = "Message preview is not available for this connection.";
            IsReviewPreviewStatusError = true;
            return;
        }

        // The source is linked to _lifetime, so closing the view also cancels the read. The local
        // copy lets the load compare its own source with the field later.
        _reviewPreviewCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var cancellation = _reviewPreviewCancellation;
        IsReviewPreviewLoading = true;
        ReviewPreviewStatus = "Loading the message body read-only…";
        // The task is not awaited. LoadReviewPreviewAsync catches its own exceptions and clears
        // the loading state itself.
        _ = LoadReviewPreviewAsync(candidate, cancellation);
    }

    private async Task LoadReviewPreviewAsync(
        OrganizationCandidateViewModel candidate,
        CancellationTokenSource cancellation)
    {
        try
        {
            var item = candidate.Candidate;
            // A read is attempted only outside a combined review session, and only when the
            // candidate's source account equals the active Account, ignoring case.
            if (_isCombinedReviewSession ||
                !string.Equals(Account?.AccountId, candidate.SourceAccountId, StringComparison.OrdinalIgnoreCase))
            {
                ReviewPreviewStatus = "Message text was unavailable during this mailbox's scan. Reconnect that mailbox and scan again to preview it safely.";
                IsReviewPreviewStatusError = true;
                return;
            }

            var preview = await _mailboxReader!.ReadMessagePreviewAsync(
                item.FolderFullName,
                item.FolderUidValidity,
                item.MessageUid,
                cancellation.Token).ConfigureAwait(true);

            // A result is dropped if this read was cancelled or the user selected another
            // candidate meanwhile.
            if (cancellation.IsCancellationRequested || !ReferenceEquals(SelectedReviewCandidate, candidate))
            {
                return;
            }

            ReviewPreviewBody = preview.BodyText;
            ReviewPreviewStatus = "Read-only preview loaded. Opening this preview did not mark the message read or move it.";
            IsReviewPreviewStatusError = false;
        }
        catch (OperationCanceledException)
        {
            // This selection changed or the view is closing.
        }
        catch (OrganizationException exception)
        {
            // The error paths use the same selection check, so a failure for an earlier candidate
            // never shows against the current one.
            if (!ReferenceEquals(SelectedReviewCandidate, candidate))
            {
                return;
            }

            ReviewPreviewStatus = exception.FailureKind switch
            {
                OrganizationFailureKind.InboxChanged =>
                    "This message changed or is no longer available at its scanned location. Run Organization again before moving it.",
                OrganizationFailureKind.ConnectionLost or OrganizationFailureKind.Timeout =>
                    "The message preview could not be loaded because the mail connection was interrupted. Nothing was changed.",
                _ =>
                    "The message preview could not be loaded. Nothing was changed."
            };
            IsReviewPreviewStatusError = true;
        }
        catch
        {
            if (!ReferenceEquals(SelectedReviewCandidate, candidate))
            {
                return;
            }

            ReviewPreviewStatus = "The message preview could not be loaded. Nothing was changed.";
            IsReviewPreviewStatusError = true;
        }
        finally
        {
            // Only the load that still owns the field clears the loading flag and the field. A
            // replaced load leaves both to its successor, but it always disposes its own source.
            if (ReferenceEquals(_reviewPreviewCancellation, cancellation))
            {
                IsReviewPreviewLoading = false;
                _reviewPreviewCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    private void ClearReviewPreview()
    {
        CancelReviewPreviewRead();
        // The backing field is set directly, so every dependent preview property is raised by hand
        // below.
        _selectedReviewCandidate = null;
        OnPropertyChanged(nameof(SelectedReviewCandidate));
        OnPropertyChanged(nameof(HasReviewPreviewSelection));
        OnPropertyChanged(nameof(ReviewPreviewSender));
        OnPropertyChanged(nameof(ReviewPreviewSubject));
        OnPropertyChanged(nameof(ReviewPreviewReceived));
        OnPropertyChanged(nameof(ReviewPreviewSourceFolder));
        ReviewPreviewBody = string.Empty;
        ReviewPreviewStatus = string.Empty;
        IsReviewPreviewStatusError = false;
        IsReviewPreviewLoading = false;
        ClearReviewPreviewCommand.NotifyCanExecuteChanged();
    }

    private void CancelReviewPreviewRead()
    {
        var cancellation = _reviewPreviewCancellation;
        // The field is cleared before Cancel, so the cancelled load's finally sees a different
        // reference and leaves IsReviewPreviewLoading to this caller.
        _reviewPreviewCancellation = null;
        if (cancellation is null)
        {
            return;
        }

        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void SelectReviewDestinationFilter(ReviewDestinationFilterChipViewModel? chip)
    {
        ArgumentNullException.ThrowIfNull(chip);
        // A null chip throws. Otherwise the chosen destination is stored and the review list is
        // filtered again.
        _selectedReviewDestinationFilter = chip.Destination;
        RefreshReviewDestinationFilter();
    }

    private void SelectReviewAccountFilter(ReviewAccountFilterChipViewModel? chip)
    {
        ArgumentNullException.ThrowIfNull(chip);
        // Account chips share the same refresh path as destination chips, so both filters are
        // applied together.
        _selectedReviewAccountFilter = chip.AccountId;
        RefreshReviewDestinationFilter();
    }
}
