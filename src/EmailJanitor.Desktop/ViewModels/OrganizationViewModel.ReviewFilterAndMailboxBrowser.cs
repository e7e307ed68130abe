/*
 * Rebuilds the filtered and sorted review list, handles cancelling a review and bulk selection,
 * and runs a read-only live mailbox browser. The review path starts from Candidates and the
 * current account filter, destination filter, search text, toggles and sort state, then refills
 * the chip rows and VisibleReviewCandidates before raising the derived properties. The three
 * mailbox entry points all follow one pattern: cancel any earlier read, create a token source
 * linked to _lifetime, set IsMailboxLoading, call LoadMailboxFolderCoreAsync, and in finally clear
 * loading only if their read is still the current one. ResetForAnotherScan tears down review,
 * mailbox, sender-memory and counter state together.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Sorting;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Rebuilds the account chips, destination chips and visible rows from Candidates on each call,
    /// so it must run again after any change to the candidates, the filters, the search text, the
    /// toggles or the sort state.
    /// </summary>
    private void RefreshReviewDestinationFilter()
    {
        // Counts candidates per account with case-insensitive keys, so ids "A", "a" and "B" give
        // {A: 2, B: 1}. Candidates with a blank account id are left out here and count only toward
        // the "All" chip.
        var suggestionCounts = Candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.SourceAccountId))
            .GroupBy(candidate => candidate.SourceAccountId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        (string AccountId, string DisplayName)[] reviewAccounts = _reviewAccountDisplayNames.Count > 0
            ? _reviewAccountDisplayNames
                .Select(pair => (pair.Key, pair.Value))
                .OrderBy(entry => entry.Value, StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : Candidates
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.SourceAccountId))
                .GroupBy(candidate => candidate.SourceAccountId, StringComparer.OrdinalIgnoreCase)
                .Select(group => (group.Key, group.First().SourceAccountDisplay))
                .OrderBy(entry => entry.Item2, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        // The "All" chip goes first. It has a null id and counts every candidate, including those
        // with no account id, and it is selected when no account filter is set.
        ReviewAccountFilters.Clear();
        ReviewAccountFilters.Add(new ReviewAccountFilterChipViewModel(
            null,
            "All",
            Candidates.Count,
            string.IsNullOrWhiteSpace(_selectedReviewAccountFilter)));
        foreach (var account in reviewAccounts)
        {
            // Falls back to 0 for an account taken from the display-name map that has no
            // candidates in the current set.
            var suggestionCount = suggestionCounts.TryGetValue(account.AccountId, out var count)
                ? count
                : 0;
            ReviewAccountFilters.Add(new ReviewAccountFilterChipViewModel(
                account.AccountId,
                account.DisplayName,
                suggestionCount,
                string.Equals(account.AccountId, _selectedReviewAccountFilter, StringComparison.OrdinalIgnoreCase)));
        }

        // A blank account filter keeps every candidate. Destination chips, duplicate marking and
        // the row filter all work on this scoped set, so they follow the chosen account.
        OrganizationCandidateViewModel[] scopedCandidates = Candidates
            .Where(candidate => string.IsNullOrWhiteSpace(_selectedReviewAccountFilter)
                || string.Equals(
                    candidate.SourceAccountId,
                    _selectedReviewAccountFilter,
                    StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Destination chips are built from the destinations of the scoped candidates only, along
        // with the display names of the custom destination options.
        var destinationChips = ReviewDestinationFilter.BuildChips(
            scopedCandidates.Select(candidate => candidate.DestinationDisplayName),
            _selectedReviewDestinationFilter,
            DestinationOptions
                .Where(option => option.IsCustom)
                .Select(option => option.DisplayName));
        ReviewDestinationFilters.Clear();
        foreach (var chip in destinationChips)
        {
            ReviewDestinationFilters.Add(chip);
        }

        // Runs on the scoped set before the filter below reads IsLikelyDuplicate and
        // ChangedSinceLastRun.
        MarkReviewDuplicatesAndChanges(scopedCandidates);
        // A row is shown only if it passes all four tests: destination chip, search text across
        // sender, subject, account, destination and body text, the duplicates-only toggle and the
        // changed-only toggle. A toggle that is off does not restrict anything. The survivors are
        // then ordered by _reviewSortState.
        IReadOnlyList<OrganizationCandidateViewModel> filtered = SortableCollection.Order(
            scopedCandidates
                .Where(candidate =>
                    ReviewDestinationFilter.Matches(
                        candidate.DestinationDisplayName,
                        _selectedReviewDestinationFilter)
                    && ReviewDestinationFilter.MatchesSearch(
                        ReviewSearchText,
                        candidate.SenderName,
                        candidate.SenderAddress,
                        candidate.Subject,
                        candidate.SourceAccountDisplay,
                        candidate.DestinationDisplayName,
                        candidate.Candidate.SearchBodyText)
                    && (!_showDuplicatesOnly || candidate.IsLikelyDuplicate)
                    && (!_showChangedSinceLastRunOnly || candidate.ChangedSinceLastRun))
                .ToList(),
            _reviewSortState,
            OrganizationReviewSortKeys);
        // The bound collection is cleared and refilled in place instead of being replaced.
        VisibleReviewCandidates.Clear();
        foreach (OrganizationCandidateViewModel candidate in filtered)
        {
            VisibleReviewCandidates.Add(candidate);
        }
        // If the selected row is now hidden by a filter, its preview is cleared so it does not
        // describe a row the user cannot see.
        if (SelectedReviewCandidate is not null
            && !VisibleReviewCandidates.Contains(SelectedReviewCandidate))
        {
            ClearReviewPreview();
        }

        OnPropertyChanged(nameof(HiddenReviewSelectedCount));
        OnPropertyChanged(nameof(HasHiddenReviewSelections));
        OnPropertyChanged(nameof(ReviewSelectionScopeSummary));
        OnPropertyChanged(nameof(ReviewSearchStatus));
        OnPropertyChanged(nameof(ReviewEmptyFilterMessage));
        OnPropertyChanged(nameof(HasVisibleReviewRows));
        OnPropertyChanged(nameof(DuplicateReviewCount));
        OnPropertyChanged(nameof(ChangedSinceLastRunCount));
        SelectOnlyShownCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ReviewVisibleCount));
        OnPropertyChanged(nameof(ReviewTotalCount));
        OnPropertyChanged(nameof(ReviewFilterSummary));
        OnPropertyChanged(nameof(HasMultipleReviewAccounts));
        SelectReviewDestinationFilterCommand.NotifyCanExecuteChanged();
        SelectReviewAccountFilterCommand.NotifyCanExecuteChanged();
        NotifyReviewSortHeadersChanged();
    }

    /// <summary>
    /// Clears the filter state and empties the chip and row collections without rebuilding them.
    /// The search text is written to its backing field and its change is raised by hand instead of
    /// going through the property setter.
    /// </summary>
    private void ResetReviewDestinationFilter()
    {
        ClearReviewPreview();
        _reviewSearchText = string.Empty;
        OnPropertyChanged(nameof(ReviewSearchText));
        _selectedReviewDestinationFilter = null;
        _selectedReviewAccountFilter = null;
        ReviewDestinationFilters.Clear();
        ReviewAccountFilters.Clear();
        VisibleReviewCandidates.Clear();
        OnPropertyChanged(nameof(HiddenReviewSelectedCount));
        OnPropertyChanged(nameof(HasHiddenReviewSelections));
        OnPropertyChanged(nameof(ReviewSelectionScopeSummary));
        OnPropertyChanged(nameof(ReviewSearchStatus));
        SelectOnlyShownCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ReviewVisibleCount));
        OnPropertyChanged(nameof(ReviewTotalCount));
        OnPropertyChanged(nameof(ReviewFilterSummary));
        SelectReviewDestinationFilterCommand.NotifyCanExecuteChanged();
        SelectReviewAccountFilterCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Ignored outside review or while busy. With unsaved review changes it opens a confirmation
    /// instead of discarding them; otherwise it resets straight away.
    /// </summary>
    private void RequestCancelReview()
    {
        if (!IsReview || IsBusy)
        {
            return;
        }

        IsConfirmationOpen = false;
        if (HasUnsavedReviewChanges)
        {
            IsCancelReviewConfirmationOpen = true;
            return;
        }

        ResetForAnotherScan();
    }

    /// <summary>
    /// Acts only while the cancel prompt is open, so a stray call cannot reset the review.
    /// </summary>
    private void ConfirmCancelReview()
    {
        if (!IsCancelReviewConfirmationOpen || IsBusy)
        {
            return;
        }

        IsCancelReviewConfirmationOpen = false;
        ResetForAnotherScan();
    }

    /// <summary>
    /// Closes the prompt and leaves the review state as it is.
    /// </summary>
    private void KeepReview()
    {
        IsCancelReviewConfirmationOpen = false;
    }

    /// <summary>
    /// Signals cancellation only; the token source is neither disposed nor cleared here.
    /// </summary>
    private void CancelOperation()
    {
        _operationCancellation?.Cancel();
    }

    private void SelectAll() => SetAllSelections(selected: true);

    private void ClearSelection() => SetAllSelections(selected: false);

    /// <summary>
    /// Touches only the visible rows, so selections hidden by filters keep their state. Any
    /// OnCandidateChanged call made while _isBulkSelectionUpdate is set returns at once, so the
    /// single call after the loop does the rebuild one time. The finally block makes sure the flag
    /// is cleared even if a setter throws.
    /// </summary>
    private void SetAllSelections(bool selected)
    {
        _isBulkSelectionUpdate = true;
        try
        {
            // Iterates over a snapshot so the loop does not run over the live collection while
            // selection changes are handled.
            foreach (OrganizationCandidateViewModel candidate in VisibleReviewCandidates.ToArray())
            {
                candidate.IsSelected = selected;
            }
        }
        finally
        {
            _isBulkSelectionUpdate = false;
        }

        OnCandidateChanged();
    }

    /// <summary>
    /// Shared guard for the three mailbox commands. A read already in progress or an open dialog
    /// disables them all.
    /// </summary>
    private bool CanRefreshMailbox()
    {
        return IsMailboxBrowserVisible
            && _mailboxReader is not null
            && Account is not null
            && !IsMailboxLoading
            && !IsAnyDialogOpen;
    }

    private bool CanOpenSelectedMailboxFolder()
    {
        return CanRefreshMailbox() && SelectedMailboxFolder is not null;
    }

    private bool CanLoadMoreMailboxMessages()
    {
        return CanRefreshMailbox()
            && LoadedMailboxFolder is not null
            && HasMoreMailboxMessages;
    }

    /// <summary>
    /// The reader and account are captured before the first await, so the session check below can
    /// compare against the account that started the refresh.
    /// </summary>
    private async Task RefreshMailboxAsync()
    {
        IOrganizationMailboxReader? reader = _mailboxReader;
        ConnectedAccountContext? account = Account;
        if (reader is null || account is null || !IsMailboxBrowserVisible)
        {
            return;
        }

        // Cancels any earlier read so only the newest one updates the browser. Linking to
        // _lifetime means disposing the view model cancels this read as well.
        CancelMailboxRead();
        var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _mailboxCancellation = operation;
        CancellationToken cancellationToken = operation.Token;
        IsMailboxLoading = true;
        SetMailboxStatus("Refreshing live mailbox status…", isError: false);
        try
        {
            IReadOnlyList<OrganizationMailboxFolder> folders =
                await reader.GetMailboxFoldersAsync(cancellationToken).ConfigureAwait(true);
            // A cancellation that lands after the provider returns is still treated as cancelled,
            // and the empty catch below ends it silently.
            cancellationToken.ThrowIfCancellationRequested();
            // If the account disconnected or changed session while the folders were loading, the
            // result is dropped. The finally block still runs.
            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            // The previous selection's id is taken before Clear, because clearing the list would
            // lose the folder object.
            string? previouslySelectedId = SelectedMailboxFolder?.FolderId;
            MailboxFolders.Clear();
            foreach (OrganizationMailboxFolder folder in folders.Where(static folder => folder.IsValid))
            {
                MailboxFolders.Add(new OrganizationMailboxFolderViewModel(folder));
            }

            // Selection priority is the same folder id ignoring case, then the inbox, then the
            // first folder. For example, if the previously selected "Archive" no longer exists,
            // Inbox is chosen.
            SelectedMailboxFolder =
                MailboxFolders.FirstOrDefault(folder =>
                    !string.IsNullOrWhiteSpace(previouslySelectedId)
                    && string.Equals(folder.FolderId, previouslySelectedId, StringComparison.OrdinalIgnoreCase))
                ?? MailboxFolders.FirstOrDefault(static folder => folder.IsInbox)
                ?? MailboxFolders.FirstOrDefault();
            // With no valid folders there is nothing to load, so messages from any earlier folder
            // are cleared as well.
            if (SelectedMailboxFolder is null)
            {
                ClearLoadedMailboxFolder();
                SetMailboxStatus("No selectable mail folders were reported by the provider.", isError: true);
                return;
            }

            await LoadMailboxFolderCoreAsync(reset: true, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (OrganizationException)
        {
            // Provider errors and all other exceptions are handled the same way: the loaded
            // messages are cleared and one error message is shown, which says the organization
            // result is unaffected.
            ClearLoadedMailboxFolder();
            SetMailboxStatus(
                "E-Mail Janitor could not refresh the live mailbox view. Your organization result above is unchanged.",
                isError: true);
        }
        catch
        {
            ClearLoadedMailboxFolder();
            SetMailboxStatus(
                "E-Mail Janitor could not refresh the live mailbox view. Your organization result above is unchanged.",
                isError: true);
        }
        finally
        {
            // Only the read that is still current clears IsMailboxLoading. A read that was
            // superseded leaves the flag set for the newer read that is still running.
            if (FinishMailboxRead(operation))
            {
                IsMailboxLoading = false;
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Uses the same cancel-link-finish pattern as RefreshMailboxAsync. On failure it only sets an
    /// error status, so the messages loaded earlier stay on screen.
    /// </summary>
    private async Task OpenSelectedMailboxFolderAsync()
    {
        if (_mailboxReader is null || SelectedMailboxFolder is null || Account is null)
        {
            return;
        }

        CancelMailboxRead();
        var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _mailboxCancellation = operation;
        CancellationToken cancellationToken = operation.Token;
        IsMailboxLoading = true;
        SetMailboxStatus($"Loading {SelectedMailboxFolder.DisplayName} from the mail server…", isError: false);
        try
        {
            await LoadMailboxFolderCoreAsync(reset: true, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (OrganizationException)
        {
            SetMailboxStatus("That folder could not be loaded from the mail server. Nothing was changed.", isError: true);
        }
        catch
        {
            SetMailboxStatus("That folder could not be loaded from the mail server. Nothing was changed.", isError: true);
        }
        finally
        {
            if (FinishMailboxRead(operation))
            {
                IsMailboxLoading = false;
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Fetches the next page of the folder that is already loaded, not necessarily the one that is
    /// selected.
    /// </summary>
    private async Task LoadMoreMailboxMessagesAsync()
    {
        if (_mailboxReader is null
            || LoadedMailboxFolder is null
            || Account is null
            || !HasMoreMailboxMessages)
        {
            return;
        }

        // LoadMailboxFolderCoreAsync reads SelectedMailboxFolder. If the user selected a different
        // folder without opening it, reselecting the loaded folder keeps the next page from being
        // requested for the wrong folder at the old offset.
        OrganizationMailboxFolderViewModel? folder = MailboxFolders.FirstOrDefault(folder =>
            string.Equals(folder.FolderId, LoadedMailboxFolder.FolderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            return;
        }

        SelectedMailboxFolder = folder;
        CancelMailboxRead();
        var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _mailboxCancellation = operation;
        CancellationToken cancellationToken = operation.Token;
        IsMailboxLoading = true;
        SetMailboxStatus($"Loading older messages from {LoadedMailboxFolder.DisplayName}…", isError: false);
        try
        {
            await LoadMailboxFolderCoreAsync(reset: false, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (OrganizationException)
        {
            SetMailboxStatus(
                "Older messages could not be loaded. The messages already shown are unchanged.",
                isError: true);
        }
        catch
        {
            SetMailboxStatus(
                "Older messages could not be loaded. The messages already shown are unchanged.",
                isError: true);
        }
        finally
        {
            if (FinishMailboxRead(operation))
            {
                IsMailboxLoading = false;
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// The three precondition throws below surface in the callers' general catch as a load error.
    /// They are not silent returns.
    /// </summary>
    private async Task LoadMailboxFolderCoreAsync(bool reset, CancellationToken cancellationToken)
    {
        IOrganizationMailboxReader reader = _mailboxReader
            ?? throw new InvalidOperationException("Mailbox reader is unavailable.");
        ConnectedAccountContext account = Account
            ?? throw new InvalidOperationException("No connected account is available.");
        OrganizationMailboxFolderViewModel folder = SelectedMailboxFolder
            ?? throw new InvalidOperationException("No mailbox folder is selected.");
        // A reset starts at offset 0. Otherwise it continues from the NextOffset recorded by the
        // previous page.
        var offset = reset ? 0 : _mailboxOffset;
        OrganizationMailboxPage page = await reader.ReadMailboxFolderAsync(
            folder.FolderId,
            offset,
            MailboxBrowserPageSize,
            cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        // Same stale-session guard as the folder refresh: pages that arrive for an account that is
        // no longer connected are discarded.
        if (Account is null || Account.SessionId != account.SessionId)
        {
            return;
        }

        // An invalid page becomes an OrganizationException, which each caller turns into its own
        // error status.
        if (!page.IsValid)
        {
            throw new OrganizationException(OrganizationFailureKind.ProviderProtocol);
        }

        // The folder entry in the list is replaced with the fresh provider data. If the folder is
        // not in the list, it still becomes the selected and loaded folder.
        var refreshedFolder = new OrganizationMailboxFolderViewModel(page.Folder);
        var folderIndex = FindMailboxFolderIndex(refreshedFolder.FolderId);
        if (folderIndex >= 0)
        {
            MailboxFolders[folderIndex] = refreshedFolder;
        }

        SelectedMailboxFolder = refreshedFolder;
        LoadedMailboxFolder = refreshedFolder;
        // A reset clears the messages already shown. The offset is set again from the page further
        // down in either case.
        if (reset)
        {
            MailboxMessages.Clear();
            _mailboxOffset = 0;
        }

        // Messages are de-duplicated by UID, both against rows already shown and within this page.
        // This matters because offset-based paging can return a message twice if the mailbox
        // shifts between requests.
        var existingUids = new HashSet<uint>(
            MailboxMessages.Select(static message => message.MessageUid));
        foreach (OrganizationMailboxMessage message in page.Messages)
        {
            if (existingUids.Add(message.MessageUid))
            {
                MailboxMessages.Add(new OrganizationMailboxMessageViewModel(message));
            }
        }

        // Stores the provider's next offset, which the next load-more call uses when reset is
        // false.
        _mailboxOffset = page.NextOffset;
        RaiseMailboxMessageProperties();
        var inboxStatus = refreshedFolder.IsInbox
            ? "Inbox status is live from your provider."
            : $"{refreshedFolder.DisplayName} is live from your provider.";
        SetMailboxStatus(
            inboxStatus + " This is a read-only header view; E-Mail Janitor did not move, delete, or mark any message read.",
            isError: false);
    }

    /// <summary>
    /// Linear search ignoring case. Returns -1 when the id is absent, and the caller then skips the
    /// in-place replacement.
    /// </summary>
    private int FindMailboxFolderIndex(string folderId)
    {
        for (var index = 0; index < MailboxFolders.Count; index++)
        {
            if (string.Equals(
                MailboxFolders[index].FolderId,
                folderId,
                StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Clears the messages and paging state but keeps the folder list and the selection.
    /// </summary>
    private void ClearLoadedMailboxFolder()
    {
        MailboxMessages.Clear();
        LoadedMailboxFolder = null;
        _mailboxOffset = 0;
        RaiseMailboxMessageProperties();
    }

    /// <summary>
    /// Cancels any read in progress and returns the browser to its empty state. The cancelled read
    /// still disposes its own token source in its finally block.
    /// </summary>
    private void ResetMailboxBrowser()
    {
        CancelMailboxRead();
        MailboxFolders.Clear();
        SelectedMailboxFolder = null;
        ClearLoadedMailboxFolder();
        MailboxStatus = string.Empty;
        IsMailboxStatusError = false;
        IsMailboxLoading = false;
    }

    private void CancelMailboxRead()
    {
        // Does not dispose the token source; the method that created it disposes it in
        // FinishMailboxRead.
        _mailboxCancellation?.Cancel();
    }

    /// <summary>
    /// Always disposes the given source and returns true only if it is still the current one. For
    /// example, read A starts, then read B replaces it: A's finally gets false and leaves B's
    /// loading flag alone.
    /// </summary>
    private bool FinishMailboxRead(CancellationTokenSource operation)
    {
        var isCurrent = ReferenceEquals(_mailboxCancellation, operation);
        if (isCurrent)
        {
            _mailboxCancellation = null;
        }

        operation.Dispose();
        return isCurrent;
    }

    /// <summary>
    /// The error flag is set before the message.
    /// </summary>
    private void SetMailboxStatus(string message, bool isError)
    {
        IsMailboxStatusError = isError;
        MailboxStatus = message;
    }

    /// <summary>
    /// Raises the properties that depend on the message list and offset, and re-evaluates whether
    /// load-more is allowed.
    /// </summary>
    private void RaiseMailboxMessageProperties()
    {
        OnPropertyChanged(nameof(HasMailboxMessages));
        OnPropertyChanged(nameof(MailboxShowingText));
        OnPropertyChanged(nameof(HasMoreMailboxMessages));
        OnPropertyChanged(nameof(LoadMoreMailboxText));
        OnPropertyChanged(nameof(IsMailboxFolderEmpty));
        LoadMoreMailboxMessagesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Cancels the running operation and the mailbox read before clearing candidates, so no late
    /// result fills a collection that was just emptied. Candidates is cleared before the filter
    /// reset, and State goes back to Ready last, once every piece of review state is cleared.
    /// </summary>
    private void ResetForAnotherScan()
    {
        _isCombinedReviewSession = false;
        _reviewAccountDisplayNames.Clear();
        CancelOperation();
        ResetMailboxBrowser();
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
        // A new case-insensitive dictionary replaces the completion counts instead of clearing the
        // old one.
        _completionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        ResetRunDestinationReviewUi();
        SetInboxRemainder(null);
        ResetCounts();
        State = OrganizationUiState.Ready;
    }

    /// <summary>
    /// An open prompt is closed through CloseSenderMemoryPrompt. Otherwise the prompt fields are
    /// cleared directly. Both paths then drop the pending post-run memory and the consent and
    /// opt-in maps.
    /// </summary>
    private void ResetSenderMemoryReviewSession()
    {
        if (IsSenderMemoryPromptOpen)
        {
            CloseSenderMemoryPrompt();
        }
        else
        {
            _senderMemoryPromptCandidate = null;
            _senderMemoryPromptRunMessage = null;
            _senderMemoryPromptDestination = null;
            _continueRefileAfterSenderMemoryPrompt = false;
        }

        _pendingPostRunSenderMemory = null;
        _senderMemoryConsentByMemoryKey.Clear();
        _senderMemoryOptInsByCandidateId.Clear();
    }

    /// <summary>
    /// Puts every scan and move counter back to zero and resets the captions to their starting text
    /// for the next run.
    /// </summary>
    private void ResetCounts()
    {
        ScannedCount = 0;
        ProposedCount = 0;
        ProtectedCount = 0;
        JunkSkippedCount = 0;
        CurrentDayProtectedCount = 0;
        OperationCompleted = 0;
        OperationTotal = 0;
        MoveProgress = 0;
        MoveProcessed = 0;
        IsMoveVerificationPhase = false;
        MoveTotal = 0;
        MoveFailedOrSkipped = 0;
        CurrentMoveItem = 0;
        CurrentMoveStatus = "Preparing confirmed messages";
        CurrentMoveSender = string.Empty;
        CurrentMoveSubject = string.Empty;
        CurrentMoveDestination = string.Empty;
        CurrentMoveFailed = false;
        MovedCount = 0;
        SkippedCount = 0;
        SetBillsFifoArchivedCount(0);
        ProgressStage = "Preparing organization scan";
    }

    private void RaisePersistentLastRunReviewProperties()
    {
        OnPropertyChanged(nameof(HasPersistentLastRunReview));
        OnPropertyChanged(nameof(IsPersistentLastRunReviewVisible));
        OnPropertyChanged(nameof(IsPersistentLastRunSummaryVisible));
        OnPropertyChanged(nameof(IsPersistentLastRunDrilldownVisible));
    }

    private void RaiseMoveProgressProperties()
    {
        OnPropertyChanged(nameof(MoveRemaining));
        OnPropertyChanged(nameof(MoveProgressSummary));
        OnPropertyChanged(nameof(MoveProgressPercent));
        OnPropertyChanged(nameof(MoveProgressPercentText));
        OnPropertyChanged(nameof(MovePositionText));
        OnPropertyChanged(nameof(MoveProgressCaption));
        OnPropertyChanged(nameof(MoveStageMetricLabel));
        OnPropertyChanged(nameof(MoveStageMetricValue));
        OnPropertyChanged(nameof(MoveRemainingMetricLabel));
        OnPropertyChanged(nameof(MoveRemainingMetricValue));
        OnPropertyChanged(nameof(MoveSafetyDetail));
    }

    /// <summary>
    /// Does nothing during a bulk selection update; SetAllSelections calls it once afterwards. It
    /// then recomputes the selection-dependent properties, the review notes and the command states.
    /// </summary>
    private void OnCandidateChanged()
    {
        if (_isBulkSelectionUpdate)
        {
            return;
        }

        ProposedInboxRemainder.Clear();
        // The inbox preview is built from the selected candidates in Candidates, not only the
        // visible rows, so selections hidden by filters still count as moved.
        foreach (OrganizationProposedInboxMessage item in OrganizationProposedInboxPreview.Build(
            _inboxPreviewSnapshots,
            Candidates.Where(item => item.IsSelected).Select(item => item.Candidate)))
        {
            ProposedInboxRemainder.Add(item);
        }

        OnPropertyChanged(nameof(ProposedInboxHeadline));
        OnPropertyChanged(nameof(ProposedInboxDetail));
        OnPropertyChanged(nameof(HiddenReviewSelectedCount));
        OnPropertyChanged(nameof(HasHiddenReviewSelections));
        OnPropertyChanged(nameof(ReviewSelectionScopeSummary));
        SelectOnlyShownCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(IsSelectionEmpty));
        OnPropertyChanged(nameof(HasUnsavedReviewChanges));
        OnPropertyChanged(nameof(SelectedDestinationCount));
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(DestinationSummary));
        OnPropertyChanged(nameof(DestinationFolderBreakdown));
        OnPropertyChanged(nameof(ConfirmationTitle));
        OnPropertyChanged(nameof(ConfirmationDetail));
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
        RefreshCommands();

        // RecoveryReviewChanged is raised only while in review, so changes made outside review do
        // not fire it.
        if (IsReview)
        {
            RecoveryReviewChanged?.Invoke();
        }
    }
}
