/*
 * Turns scanned mailbox snapshots into the Review list and handles the sender-memory
 * (message-pattern) corrections made during Review. LoadCombinedReview rebuilds Candidates and all
 * review-session state from one or more snapshots. When the user changes a candidate's
 * destination, OnCandidateDestinationChanged queues a learning write and records a per-candidate
 * opt-in. The sender-memory prompt either remembers the pattern, applying it to matching
 * candidates or holding it for after the run, or keeps the correction one-time. Learning writes
 * are chained through _learningWrites so they run one after another.
 * PersistPostRunSenderMemorySafelyAsync feeds verified moves to learning and saves the pending
 * memory only when the destination still matches.
 */
using System.Collections.ObjectModel;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Rebuilds the whole review from the snapshots. Passing restored as true keeps
    /// combined-session mode even when there is only one snapshot.
    /// </summary>
    public void LoadCombinedReview(
        IReadOnlyCollection<OrganizationReviewSnapshot> snapshots,
        bool restored = false)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        HasFinishedScanTotals = true;
        // Preview, candidates, filter and sender-memory session are reset before anything is
        // added, so nothing from an earlier review carries into the new one.
        ClearReviewPreview();
        Candidates.Clear();
        ResetReviewDestinationFilter();
        ResetSenderMemoryReviewSession();
        _reviewAccountDisplayNames.Clear();
        _inboxPreviewSnapshots = [.. snapshots];
        // Snapshots with a blank id or email are skipped. A later snapshot with the same account
        // id overwrites the earlier display name.
        foreach (OrganizationReviewSnapshot snapshot in snapshots)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.AccountId) && !string.IsNullOrWhiteSpace(snapshot.AccountEmail))
            {
                _reviewAccountDisplayNames[snapshot.AccountId] = snapshot.AccountEmail;
            }
        }

        // The flag is set for the whole bulk build and cleared in finally, so it is reset even if
        // building a candidate throws.
        _isBulkSelectionUpdate = true;
        try
        {
            foreach (OrganizationReviewSnapshot accountReview in snapshots)
            {
                // Candidates are ordered newest first within each snapshot only. Snapshot order is
                // kept, so the list is not sorted by date across mailboxes.
                foreach (OrganizationReviewCandidateSnapshot item in accountReview.Candidates.OrderByDescending(item => item.Candidate.ReceivedAt))
                {
                    var options = new ObservableCollection<ProFolderOption>(item.DestinationOptions);
                    // Reference or value equality is tried first, with a case-insensitive
                    // display-name match as the fallback. If neither matches, First throws
                    // InvalidOperationException and the load stops.
                    var selectedOption = options.FirstOrDefault(option => option == item.SelectedDestination)
                        ?? options.First(option => string.Equals(option.DisplayName, item.SelectedDestination.DisplayName, StringComparison.OrdinalIgnoreCase));
                    Candidates.Add(new OrganizationCandidateViewModel(
                        item.Candidate,
                        options,
                        OnCandidateChanged,
                        OnCandidateDestinationChanged,
                        selectedOption,
                        item.WasSenderMemoryApplied,
                        accountReview.AccountEmail,
                        accountReview.AccountId)
                    {
                        IsSelected = item.IsSelected
                    });
                }
            }
            // A sender can have candidates with different classification intents
            // across the loaded scans. Mark those as mixed senders and drop the
            // sender-memory indicator for them.
            HashSet<string> mixedSenders = [.. Candidates
                .GroupBy(item => item.SenderAddress)
                .Where(group => group.Select(item => item.Candidate.ClassificationIntent).Distinct().Count() > 1)
                .Select(group => group.Key)];
            // Each mixed-sender candidate is replaced by a new view model with IsMixedSender set
            // and the sender-memory flag forced to false. Destination and selection are kept. For
            // example, a sender with one candidate of intent A and another of intent B has both
            // entries replaced.
            for (int index = 0; index < Candidates.Count; index++)
            {
                OrganizationCandidateViewModel original = Candidates[index];
                if (!mixedSenders.Contains(original.SenderAddress))
                {
                    continue;
                }

                var candidate = new OrganizationCandidateViewModel(
                    original.Candidate with { IsMixedSender = true },
                    original.DestinationOptions,
                    OnCandidateChanged,
                    OnCandidateDestinationChanged,
                    original.SelectedDestination,
                    false,
                    original.SourceAccountEmail,
                    original.SourceAccountId)
                {
                    IsSelected = original.IsSelected
                };
                Candidates[index] = candidate;
            }
        }
        finally
        {
            _isBulkSelectionUpdate = false;
        }
        // Combined mode is on when restored is true or when two or more snapshots were loaded.
        _isCombinedReviewSession = restored || snapshots.Count > 1;
        ProposedCount = Candidates.Count;
        // N0 formats the mailbox count with group separators and no decimals, for example 1,234. A
        // single snapshot clears the notice.
        ReviewNotice = snapshots.Count > 1
            ? $"Review combines {snapshots.Count:N0} scanned mailboxes. Use All or an email-address tab to review one mailbox at a time."
            : string.Empty;
        RefreshReviewDestinationFilter();
        // Totals are recomputed before the reputation, conflict and summary indicators are
        // refreshed. State is set last, to Empty when no candidates were loaded.
        OnCandidateChanged();
        RefreshSenderReputationIndicators();
        RefreshDestinationConflictIndicators();
        RefreshSenderMemorySummaryRules();
        State = Candidates.Count == 0 ? OrganizationUiState.Empty : OrganizationUiState.Review;
    }

    /// <summary>
    /// Maps the failure kind to user-facing text. Any kind not listed falls to the generic message,
    /// and State becomes Error only after both texts are set.
    /// </summary>
    private void SetScanFailure(OrganizationFailureKind failureKind)
    {
        LastScanFailureKind = failureKind;
        (string title, string detail) = failureKind switch
        {
            OrganizationFailureKind.ProSubscriptionRequired => (
                "Pro access is not available",
                "Organization stayed locked because a valid Pro registration key was not found."),
            OrganizationFailureKind.ProtectionRulesUnavailable => (
                "Saved protection rules could not be loaded",
                "Scanning stopped before any mail moved. Restore your saved rules, then reconnect and scan again."),
            OrganizationFailureKind.SentVerificationUnsafe => (
                "Protected senders could not be verified",
                "E-Mail Janitor stopped before classifying Inbox mail because the Sent folder could not be read safely. Nothing moved."),
            OrganizationFailureKind.ProtocolFailure => (
                "Your email connection was interrupted",
                "Return to Connection, verify the account, then run the organization scan again. Nothing moved."),
            OrganizationFailureKind.ProviderTimeOut => (
                "Your email provider did not finish the scan",
                "Check the connection and try again. Nothing moved."),
            _ => (
                "The organization scan could not finish safely",
                "No messages moved. Try again; if the problem continues, reconnect the account.")
        };
        ErrorTitle = title;
        ErrorDetail = detail;
        State = OrganizationUiState.Error;
    }

    /// <summary>
    /// Organize can be requested only in Review, with at least one selected candidate, while not
    /// busy and with no dialog open.
    /// </summary>
    private bool CanRequestOrganize() => IsReview && SelectedCount > 0 && !IsBusy && !IsAnyDialogOpen;

    private void RequestOrganize()
    {
        if (!CanRequestOrganize())
        {
            return;
        }

        // Opening the confirmation closes the cancel-review confirmation and resets
        // MoveSpamToTrash to false, so an earlier choice never carries into a new confirmation.
        IsCancelReviewConfirmationOpen = false;
        MoveSpamToTrash = false;
        IsConfirmationOpen = true;
    }

    public bool IsPreparingSpam => _isPreparingSpam;

    public bool MoveSpamToTrash
    {
        get => _moveSpamToTrash;
        set => SetProperty(ref _moveSpamToTrash, value);
    }

    /// <summary>
    /// Unlike CanRequestOrganize, this does not check IsAnyDialogOpen, because the confirmation it
    /// belongs to is itself open.
    /// </summary>
    private bool CanConfirmOrganize() => IsConfirmationOpen && SelectedCount > 0 && !IsBusy;

    private async Task PersistCompletedStatisticsSafelyAsync(string accountId, OrganizationRunStatistics run, CancellationToken cancellationToken)
    {
        try
        {
            // The linked source cancels on either the caller's token or a three-second limit, so a
            // slow statistics store cannot hold up completion.
            using var persistenceTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            persistenceTimeout.CancelAfter(TimeSpan.FromSeconds(3));
            ApplyStatisticsSnapshot(await _statisticsStore.RecordCompletedRunAsync(accountId, run, persistenceTimeout.Token), true);
            // The status is cleared only when no sender-memory save failed, so that failure
            // message is not wiped out by a successful statistics save.
            if (!_senderMemorySaveFailed)
            {
                StatisticsStatus = string.Empty;
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            StatisticsStatus = "This run is complete, but lifetime statistics could not be saved. The run totals shown here remain valid.";
        }
    }

    /// <summary>
    /// Cancellation is rethrown. Any other load failure returns an empty ordinal-keyed dictionary,
    /// so the scan continues with no remembered destinations.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, OrganizationSenderMemory>> LoadSenderMemorySafelyAsync(string accountId, CancellationToken cancellationToken)
    {
        try
        {
            return await _senderMemoryStore.LoadAsync(accountId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new Dictionary<string, OrganizationSenderMemory>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Resolves the stored destination against the current options. A system folder match excludes
    /// trash and custom options, and a custom folder is matched by case-insensitive display name. A
    /// memory without the needed field resolves to null, and the method then returns false.
    /// </summary>
    private bool TryResolveSenderMemoryDestination(OrganizationSenderMemory memory, out ProFolderOption? destination)
    {
        ArgumentNullException.ThrowIfNull(memory);
        destination = memory.DestinationKind switch
        {
            OrganizationSenderMemoryDestinationKind.SystemFolder when memory.SystemFolder.HasValue =>
                DestinationOptions.FirstOrDefault(option => !option.IsTrash && !option.IsCustom && option.Value == memory.SystemFolder.Value),
            OrganizationSenderMemoryDestinationKind.Trash =>
                DestinationOptions.FirstOrDefault(option => option.IsTrash),
            OrganizationSenderMemoryDestinationKind.CustomFolder when !string.IsNullOrWhiteSpace(memory.CustomFolderName) =>
                DestinationOptions.FirstOrDefault(option => option.IsCustom && string.Equals(option.DisplayName, memory.CustomFolderName, StringComparison.OrdinalIgnoreCase)),
            _ => null
        };
        return destination is not null;
    }

    private void OnCandidateDestinationChanged(OrganizationCandidateViewModel candidate, ProFolderOption previousDestination, ProFolderOption newDestination)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(previousDestination);
        ArgumentNullException.ThrowIfNull(newDestination);
        // _isApplyingSenderMemoryToCurrentReview is set while ApplySenderMemoryToCurrentReview
        // changes destinations, so those programmatic changes are not treated as user corrections.
        if (!IsReview || IsBusy || Account is null || _isApplyingSenderMemoryToCurrentReview)
        {
            return;
        }

        if (_learningEngine is not null && OrganizationSenderMemory.TryCreateMemoryKey(candidate.SourceAccountId, candidate.SenderAddress, candidate.Subject, out _))
        {
            var correction = CreateSenderMemory(candidate.SourceAccountId, candidate.SenderAddress, candidate.Subject, newDestination);
            // Generalization is on unless the user chose one-time for this key. No entry gives
            // true, an entry of true gives true, and an entry of false gives false.
            bool generalize = !_senderMemoryConsentByMemoryKey.TryGetValue(correction.MemoryKey, out bool consent) || consent;
            // Each write is chained onto the previous one, so corrections reach the learning
            // engine in the order they were made.
            _learningWrites = SaveLearningCorrectionAsync(_learningWrites, candidate.SourceAccountId, candidate.Candidate, correction, generalize);
        }

        RefreshReviewDestinationFilter();
        // Returning to the initial destination, a spam-cleanup candidate, or a sender and subject
        // that produce no memory key all drop any opt-in for this candidate.
        if (newDestination == candidate.InitialDestination ||
            candidate.Candidate.IsSpamCleanup ||
            !OrganizationSenderMemory.TryCreateMemoryKey(candidate.SourceAccountId, candidate.SenderAddress, candidate.Subject, out _))
        {
            _senderMemoryOptInsByCandidateId.Remove(candidate.Candidate.CandidateId);
            return;
        }

        var memory = CreateSenderMemory(candidate.SourceAccountId, candidate.SenderAddress, candidate.Subject, newDestination);
        // Only the latest correction is kept per candidate id, replacing any earlier one.
        _senderMemoryOptInsByCandidateId[candidate.Candidate.CandidateId] = OrganizationMemoryPolicy.CreateCorrection(memory, candidate.Candidate);
    }

    private async Task SaveLearningCorrectionAsync(Task previous, string accountId, OrganizationCandidate candidate, OrganizationSenderMemory destination, bool generalize = true)
    {
        // The previous write is awaited first, which keeps the chain strictly sequential.
        await previous;
        try
        {
            await _learningEngine.LearnCorrectionAsync(accountId, candidate, destination, _lifetime.Token, generalize);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Cancellation is ignored. Any other failure is only reported, and the destination
            // chosen in Review stays as it is.
            ReviewNotice = "This correction could not be saved for learning. Your current Review choice remains selected.";
        }
    }

    /// <summary>
    /// The prompt can be answered for either a Review candidate or a post-run message, but it
    /// always needs a destination and a connected account.
    /// </summary>
    private bool CanAnswerSenderMemoryPrompt() =>
        IsSenderMemoryPromptOpen &&
        !IsBusy &&
        (_senderMemoryPromptCandidate is not null || _senderMemoryPromptRunMessage is not null) &&
        _senderMemoryPromptDestination is not null &&
        Account is not null;

    private void RememberSenderDestination()
    {
        if (!CanAnswerSenderMemoryPrompt())
        {
            return;
        }

        ProFolderOption destination = _senderMemoryPromptDestination
            ?? throw new InvalidOperationException("No message-pattern destination is available.");
        // The candidate's values take precedence over the run message's values for sender, subject
        // and account.
        string senderAddress = _senderMemoryPromptCandidate?.SenderAddress
            ?? _senderMemoryPromptRunMessage?.SenderAddress
            ?? throw new InvalidOperationException("No message-pattern sender is available.");
        string subject = _senderMemoryPromptCandidate?.Subject
            ?? _senderMemoryPromptRunMessage?.Subject
            ?? throw new InvalidOperationException("No message-pattern subject is available.");
        string accountId = _senderMemoryPromptCandidate?.SourceAccountId ?? Account!.AccountId;
        var memory = CreateSenderMemory(accountId, senderAddress, subject, destination);
        if (_senderMemoryPromptCandidate is not null)
        {
            memory = OrganizationMemoryPolicy.CreateCorrection(memory, _senderMemoryPromptCandidate.Candidate);
        }

        // Recording consent as true makes later corrections with this key generalize.
        _senderMemoryConsentByMemoryKey[memory.MemoryKey] = true;
        if (_senderMemoryPromptCandidate is not null)
        {
            // Opt-ins for this key are cleared and then re-added by
            // ApplySenderMemoryToCurrentReview, so only the candidates matched now stay opted in.
            RemoveSenderMemoryOptIns(memory.MemoryKey);
            ApplySenderMemoryToCurrentReview(accountId, senderAddress, subject, destination, memory);
        }
        else
        {
            // Without a candidate the prompt came after a run. The memory is held until
            // PersistPostRunSenderMemorySafelyAsync sees a matching verified move.
            _pendingPostRunSenderMemory = memory;
        }

        // The flag is read before CloseSenderMemoryPrompt, because that call resets it to false.
        bool continueRefile = _continueRefileAfterSenderMemoryPrompt;
        CloseSenderMemoryPrompt();
        if (continueRefile && CanRequestRefile())
        {
            IsRefileConfirmationOpen = true;
        }
    }

    /// <summary>
    /// Records that this pattern should not generalize. The candidate's opt-in is dropped, while
    /// learning still receives the correction with generalize set to false.
    /// </summary>
    private void KeepSenderCorrectionOneTime()
    {
        if (!CanAnswerSenderMemoryPrompt())
        {
            return;
        }

        string senderAddress = _senderMemoryPromptCandidate?.SenderAddress
            ?? _senderMemoryPromptRunMessage?.SenderAddress
            ?? throw new InvalidOperationException("No message-pattern sender is available.");
        string subject = _senderMemoryPromptCandidate?.Subject
            ?? _senderMemoryPromptRunMessage?.Subject
            ?? throw new InvalidOperationException("No message-pattern subject is available.");
        // A sender and subject with no memory key leave consent unrecorded.
        if (OrganizationSenderMemory.TryCreateMemoryKey(_senderMemoryPromptCandidate?.SourceAccountId ?? Account!.AccountId, senderAddress, subject, out string memoryKey))
        {
            _senderMemoryConsentByMemoryKey[memoryKey] = false;
        }

        if (_senderMemoryPromptCandidate is not null)
        {
            _senderMemoryOptInsByCandidateId.Remove(_senderMemoryPromptCandidate.Candidate.CandidateId);
            if (_learningEngine is not null && _senderMemoryPromptDestination is not null)
            {
                OrganizationCandidateViewModel candidate = _senderMemoryPromptCandidate;
                var correction = CreateSenderMemory(candidate.SourceAccountId, candidate.SenderAddress, candidate.Subject, _senderMemoryPromptDestination);
                _learningWrites = SaveLearningCorrectionAsync(_learningWrites, candidate.SourceAccountId, candidate.Candidate, correction, false);
            }
        }
        else
        {
            // For a post-run prompt, choosing one-time discards the pending memory.
            _pendingPostRunSenderMemory = null;
        }

        bool continueRefile = _continueRefileAfterSenderMemoryPrompt;
        CloseSenderMemoryPrompt();
        if (continueRefile && CanRequestRefile())
        {
            IsRefileConfirmationOpen = true;
        }
    }

    /// <summary>
    /// Cancelling discards any pending post-run memory without recording consent either way.
    /// </summary>
    private void CancelSenderMemoryPrompt()
    {
        if (!IsSenderMemoryPromptOpen || IsBusy)
        {
            return;
        }

        _pendingPostRunSenderMemory = null;
        CloseSenderMemoryPrompt();
    }

    private void ApplySenderMemoryToCurrentReview(string accountId, string senderAddress, string subject, ProFolderOption destination, OrganizationSenderMemory memory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // While this flag is true, the destination changes made below do not trigger learning
        // writes or opt-in updates in OnCandidateDestinationChanged.
        _isApplyingSenderMemoryToCurrentReview = true;
        IReadOnlyList<Guid> appliedCandidateIds;
        try
        {
            appliedCandidateIds = ApplyMessagePatternDestinationToCurrentReview(Candidates, accountId, senderAddress, subject, destination, memory);
        }
        finally
        {
            _isApplyingSenderMemoryToCurrentReview = false;
        }

        // Every matched candidate is opted in with the same memory, including candidates whose
        // destination was already correct.
        foreach (Guid candidateId in appliedCandidateIds)
        {
            _senderMemoryOptInsByCandidateId[candidateId] = memory;
        }

        RefreshReviewDestinationFilter();
        OnCandidateChanged();
    }

    /// <summary>
    /// Matches candidates by account (case-insensitive) and by the ordinal memory key built from
    /// sender and subject. Content-rule and spam-cleanup candidates are skipped, as are candidates
    /// the correction policy rejects when a correction is given. If no key can be built, the result
    /// is empty.
    /// </summary>
    internal static IReadOnlyList<Guid> ApplyMessagePatternDestinationToCurrentReview(
        IEnumerable<OrganizationCandidateViewModel> candidates,
        string accountId,
        string senderAddress,
        string subject,
        ProFolderOption destination,
        OrganizationSenderMemory? correction = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(senderAddress);
        ArgumentNullException.ThrowIfNull(destination);
        if (!OrganizationSenderMemory.TryCreateMemoryKey(accountId, senderAddress, subject, out string targetMemoryKey))
        {
            return Array.Empty<Guid>();
        }

        var matching = candidates
            .Where(candidate =>
                !candidate.Candidate.WasContentRuleApplied &&
                !candidate.Candidate.IsSpamCleanup &&
                (correction is null || OrganizationMemoryPolicy.CanSuggestCorrection(correction, candidate.Candidate)) &&
                string.Equals(candidate.SourceAccountId, accountId, StringComparison.OrdinalIgnoreCase) &&
                OrganizationSenderMemory.TryCreateMemoryKey(accountId, candidate.SenderAddress, candidate.Subject, out string candidateMemoryKey) &&
                string.Equals(candidateMemoryKey, targetMemoryKey, StringComparison.Ordinal))
            .ToArray();
        foreach (OrganizationCandidateViewModel candidate in matching)
        {
            // Destination and selection are assigned only when they differ, which avoids setter
            // work and change notifications for candidates that are already correct.
            if (candidate.SelectedDestination != destination)
            {
                candidate.SelectedDestination = destination;
            }

            if (!candidate.IsSelected)
            {
                candidate.IsSelected = true;
            }
        }

        // The returned ids cover every match, not only candidates that actually changed.
        return matching.Select(candidate => candidate.Candidate.CandidateId).ToArray();
    }

    private void RemoveSenderMemoryOptIns(string memoryKey)
    {
        // The ids are copied with ToArray before removal, because the dictionary cannot be
        // modified while it is being enumerated.
        foreach (Guid candidateId in _senderMemoryOptInsByCandidateId
            .Where(pair => string.Equals(pair.Value.MemoryKey, memoryKey, StringComparison.Ordinal))
            .Select(pair => pair.Key)
            .ToArray())
        {
            _senderMemoryOptInsByCandidateId.Remove(candidateId);
        }
    }

    /// <summary>
    /// This overload takes the connected account's id and throws InvalidOperationException when no
    /// account is connected.
    /// </summary>
    private OrganizationSenderMemory CreateSenderMemory(string senderAddress, string subject, ProFolderOption destination) =>
        CreateSenderMemory(
            (Account ?? throw new InvalidOperationException("No connected account is available.")).AccountId,
            senderAddress,
            subject,
            destination);

    /// <summary>
    /// Trash is checked first, then a system folder value, and the display name is used as a custom
    /// folder otherwise. For example, an option that is trash and also has a value is still stored
    /// as trash.
    /// </summary>
    private static OrganizationSenderMemory CreateSenderMemory(string accountId, string senderAddress, string subject, ProFolderOption destination)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        if (destination.IsTrash)
        {
            return OrganizationSenderMemory.CreateTrash(accountId, senderAddress, subject);
        }

        if (destination.Value.HasValue)
        {
            return OrganizationSenderMemory.CreateSystemFolder(accountId, senderAddress, subject, destination.Value.Value);
        }

        return OrganizationSenderMemory.CreateCustomFolder(accountId, senderAddress, subject, destination.DisplayName);
    }

    /// <summary>
    /// All prompt state is cleared together. The two computed label properties are re-raised so the
    /// UI drops the old text.
    /// </summary>
    private void CloseSenderMemoryPrompt()
    {
        IsSenderMemoryPromptOpen = false;
        _senderMemoryPromptCandidate = null;
        _senderMemoryPromptRunMessage = null;
        _senderMemoryPromptDestination = null;
        _continueRefileAfterSenderMemoryPrompt = false;
        OnPropertyChanged(nameof(SenderMemoryPromptDetail));
        OnPropertyChanged(nameof(SenderMemoryPromptConfirmLabel));
    }

    private async Task PersistPostRunSenderMemorySafelyAsync(
        string accountId,
        IReadOnlyCollection<OrganizationMovedMessageReceipt> verifiedMoves,
        ProFolderOption destination,
        CancellationToken cancellationToken)
    {
        if (_learningEngine is not null)
        {
            // Every verified move that produces a memory key becomes a learning correction. Moves
            // whose candidate is no longer in the context fall back to a candidate rebuilt from
            // the receipt.
            foreach (OrganizationMovedMessageReceipt move in verifiedMoves)
            {
                if (!OrganizationSenderMemory.TryCreateMemoryKey(accountId, move.SenderAddress, move.Subject, out _))
                {
                    continue;
                }

                OrganizationCandidate candidate = _learningCandidateContext.GetValueOrDefault(move.CandidateId) ?? move.CreateCurrentSourceCandidate();
                var correction = CreateSenderMemory(accountId, move.SenderAddress, move.Subject, destination);
                bool generalize = !_senderMemoryConsentByMemoryKey.TryGetValue(correction.MemoryKey, out bool consent) || consent;
                _learningWrites = SaveLearningCorrectionAsync(_learningWrites, accountId, candidate, correction, generalize);
            }

            // The whole write chain is awaited before the pending memory is considered, so
            // learning finishes first.
            await _learningWrites;
        }

        OrganizationSenderMemory? memory = _pendingPostRunSenderMemory;
        if (memory is null || verifiedMoves.Count == 0)
        {
            return;
        }

        // The pending memory is saved only if at least one verified move matches it.
        if (!verifiedMoves.Any(move => memory.Matches(accountId, move.SenderAddress, move.Subject)))
        {
            return;
        }

        // The identity string is built the same way as the memory's own destination kind: trash,
        // then system folder, then custom. For example, a system option with value X gives
        // system:X, which is compared case-insensitively.
        string destinationIdentity = destination.IsTrash
            ? "trash"
            : destination.Value.HasValue
                ? $"system:{destination.Value.Value}"
                : "custom:" + destination.DisplayName;
        if (!string.Equals(memory.DestinationIdentity, destinationIdentity, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // The single pending memory is applied with an empty second list.
            await _senderMemoryStore.ApplyAsync(accountId, [memory], Array.Empty<string>(), cancellationToken);
        }
        catch
        {
            // The mail has already moved, so the failure is only reported, and the message stays.
            _senderMemorySaveFailed = true;
            // Setting _senderMemorySaveFailed keeps PersistCompletedStatisticsSafelyAsync from
            // clearing this message afterwards.
            StatisticsStatus = "Mail moved, but the exact-address correction could not be saved. Future scans will use Classify until the correction is saved.";
        }
    }
}
