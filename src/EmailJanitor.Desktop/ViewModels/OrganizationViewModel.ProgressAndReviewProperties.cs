/*
 * Exposes the bindable state of the organization page: scan progress text, move and verification
 * progress, completion counters, the mailbox browser, per-state flags, review filter and selection
 * summaries, and the page headings. Stored values live in private fields behind setters that raise
 * change notifications. When a setter reports a real change, it also raises the names of the
 * computed properties that read that value, so bound text refreshes without the view knowing the
 * dependencies. Loading and busy flags also re-query command availability. Computed properties are
 * rebuilt from State, the counters and the Candidates collection on every read.
 */
using System.ComponentModel;
using System.Windows;
using System.Text.Json;
using System.Text.Json.Serialization;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Counts cap completed at total, so 1,050 completed of 1,000 reads "1,000 of 1,000". A zero
    /// total falls back to a preparing message. The last two arms cover every phase not named
    /// above, which is reported as Inbox classification.
    /// </summary>
    public string ProgressDetail => ScanPhase switch
    {
        OrganizationScanPhase.FetchingHeaders when OperationTotal > 0 =>
            $"{_scanProgressDetail} · {Math.Min(OperationCompleted, OperationTotal):N0} of {OperationTotal:N0} messages",
        OrganizationScanPhase.FetchingHeaders => _scanProgressDetail,
        OrganizationScanPhase.ReadingContent => _scanProgressDetail,
        OrganizationScanPhase.SentMailCheck when OperationTotal > 0 =>
            $"Checked {Math.Min(OperationCompleted, OperationTotal):N0} of {OperationTotal:N0} sent messages",
        OrganizationScanPhase.SentMailCheck =>
            "Preparing the sent-mail protection check",
        _ when OperationTotal > 0 =>
            $"Classified {Math.Min(OperationCompleted, OperationTotal):N0} of {OperationTotal:N0} messages",
        _ => "Preparing the Inbox classification"
    };

    /// <summary>
    /// PhasePosition, ProgressHeading and ProgressDetail all switch on the phase. They are
    /// re-announced only when SetProperty reports that the stored value actually changed.
    /// </summary>
    private OrganizationScanPhase ScanPhase
    {
        get => _scanPhase;
        set
        {
            if (SetProperty(ref _scanPhase, value))
            {
                OnPropertyChanged(nameof(PhasePosition));
                OnPropertyChanged(nameof(ProgressHeading));
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    public string ProgressStage
    {
        get => _progressStage;
        private set => SetProperty(ref _progressStage, value);
    }

    /// <summary>
    /// This counter and the next three (processed, total, failed or skipped) all feed the derived
    /// move metrics below. Each setter therefore triggers the shared RaiseMoveProgressProperties
    /// refresh rather than naming each dependent.
    /// </summary>
    public int MoveProgress
    {
        get => _moveProgress;
        private set
        {
            if (SetProperty(ref _moveProgress, value))
            {
                RaiseMoveProgressProperties();
            }
        }
    }

    public int MoveProcessed
    {
        get => _moveProcessed;
        private set
        {
            if (SetProperty(ref _moveProcessed, value))
            {
                RaiseMoveProgressProperties();
            }
        }
    }

    public int MoveTotal
    {
        get => _moveTotal;
        private set
        {
            if (SetProperty(ref _moveTotal, value))
            {
                RaiseMoveProgressProperties();
            }
        }
    }

    public int MoveFailedOrSkipped
    {
        get => _moveFailedOrSkipped;
        private set
        {
            if (SetProperty(ref _moveFailedOrSkipped, value))
            {
                RaiseMoveProgressProperties();
            }
        }
    }

    /// <summary>
    /// MovePositionText and HasCurrentMoveDetails both read the item index, so both are re-raised
    /// when it changes.
    /// </summary>
    public int CurrentMoveItem
    {
        get => _currentMoveItem;
        private set
        {
            if (SetProperty(ref _currentMoveItem, value))
            {
                OnPropertyChanged(nameof(MovePositionText));
                OnPropertyChanged(nameof(HasCurrentMoveDetails));
            }
        }
    }

    public string CurrentMoveStatus
    {
        get => _currentMoveStatus;
        private set => SetProperty(ref _currentMoveStatus, value);
    }

    /// <summary>
    /// HasCurrentMoveDetails requires the sender, the subject and the destination, so each of those
    /// three setters re-raises it.
    /// </summary>
    public string CurrentMoveSender
    {
        get => _currentMoveSender;
        private set
        {
            if (SetProperty(ref _currentMoveSender, value))
            {
                OnPropertyChanged(nameof(HasCurrentMoveDetails));
            }
        }
    }

    public string CurrentMoveSubject
    {
        get => _currentMoveSubject;
        private set
        {
            if (SetProperty(ref _currentMoveSubject, value))
            {
                OnPropertyChanged(nameof(HasCurrentMoveDetails));
            }
        }
    }

    public string CurrentMoveDestination
    {
        get => _currentMoveDestination;
        private set
        {
            if (SetProperty(ref _currentMoveDestination, value))
            {
                OnPropertyChanged(nameof(HasCurrentMoveDetails));
            }
        }
    }

    public bool CurrentMoveFailed
    {
        get => _currentMoveFailed;
        private set => SetProperty(ref _currentMoveFailed, value);
    }

    /// <summary>
    /// Switching into verification changes which counter the progress metrics use. PageTitle and
    /// PageSubtitle also branch on this flag while Moving, so they are re-raised as well.
    /// </summary>
    public bool IsMoveVerificationPhase
    {
        get => _isMoveVerificationPhase;
        private set
        {
            if (SetProperty(ref _isMoveVerificationPhase, value))
            {
                RaiseMoveProgressProperties();
                OnPropertyChanged(nameof(PageTitle));
                OnPropertyChanged(nameof(PageSubtitle));
            }
        }
    }

    /// <summary>
    /// Clamped at zero so overlapping counts never show a negative figure. For example, total 10,
    /// processed 7 and failed 4 gives -1, which is shown as 0.
    /// </summary>
    public int MoveRemaining => Math.Max(0, MoveTotal - MoveProcessed - MoveFailedOrSkipped);

    /// <summary>
    /// During verification, progress counts checked messages (MoveProgress) instead of moved ones.
    /// For example, total 200, processed 150 and failed 10 gives 160 × 100 / 200 = 80. A zero total
    /// returns 0 instead of dividing by zero, and the result is clamped to 0–100.
    /// </summary>
    public double MoveProgressPercent => MoveTotal > 0
        ? Math.Clamp((IsMoveVerificationPhase
                ? MoveProgress + MoveFailedOrSkipped
                : MoveProcessed + MoveFailedOrSkipped) * 100d / MoveTotal, 0d, 100d)
        : 0d;

    /// <summary>
    /// Rounds away from zero before formatting, so 62.5% shows as "63% complete". Verification
    /// shows fixed text instead of a percentage.
    /// </summary>
    public string MoveProgressPercentText => IsMoveVerificationPhase
        ? "Checking server"
        : $"{Math.Round(MoveProgressPercent, MidpointRounding.AwayFromZero):N0}% complete";

    /// <summary>
    /// The checks run in order: no total yet, then verification, then the move loop before its
    /// first item. The item number is capped at the total.
    /// </summary>
    public string MovePositionText => MoveTotal <= 0
        ? "Preparing confirmed messages"
        : IsMoveVerificationPhase
        ? $"Verifying {MoveTotal:N0} messages"
        : CurrentMoveItem <= 0
            ? "Preparing confirmed messages"
            : $"Processing {Math.Min(CurrentMoveItem, MoveTotal):N0} of {MoveTotal:N0}";

    /// <summary>
    /// Details are shown only once an item is in progress and the sender, subject and destination
    /// are all non-blank.
    /// </summary>
    public bool HasCurrentMoveDetails =>
        CurrentMoveItem > 0 &&
        !string.IsNullOrWhiteSpace(CurrentMoveSender) &&
        !string.IsNullOrWhiteSpace(CurrentMoveSubject) &&
        !string.IsNullOrWhiteSpace(CurrentMoveDestination);

    /// <summary>
    /// The combined count is capped at the total, so a late failure tally cannot read "205 of 200".
    /// </summary>
    public string MoveProgressSummary => MoveTotal <= 0
        ? "Preparing"
        : IsMoveVerificationPhase
        ? $"{Math.Min(MoveProgress + MoveFailedOrSkipped, MoveTotal):N0} of {MoveTotal:N0} checked"
        : $"{Math.Min(MoveProcessed + MoveFailedOrSkipped, MoveTotal):N0} of {MoveTotal:N0} moved";

    public string MoveProgressCaption => IsMoveVerificationPhase
        ? "Final check"
        : "Moving messages";

    public string MoveStageMetricLabel => IsMoveVerificationPhase
        ? "CHECKED"
        : "STATUS";

    /// <summary>
    /// In verification this matches the checked figure in MoveProgressSummary. Otherwise it shows a
    /// fixed running label.
    /// </summary>
    public string MoveStageMetricValue => IsMoveVerificationPhase
        ? Math.Min(MoveProgress + MoveFailedOrSkipped, MoveTotal).ToString("N0")
        : "Running";

    public string MoveRemainingMetricLabel => IsMoveVerificationPhase
        ? "LEFT TO CHECK"
        : "REMAINING";

    /// <summary>
    /// The verification remainder subtracts checked and failed messages from the total. Outside
    /// verification it reuses MoveRemaining; both are clamped at zero.
    /// </summary>
    public string MoveRemainingMetricValue => IsMoveVerificationPhase
        ? Math.Max(0, MoveTotal - MoveProgress - MoveFailedOrSkipped).ToString("N0")
        : MoveRemaining.ToString("N0");

    public string MoveSafetyDetail => IsMoveVerificationPhase
        ? "Your email provider may take a short time to show updated folders. E-Mail Janitor will keep checking until the final result is clear."
        : "Messages are moving now. If your email provider pauses or disconnects, E-Mail Janitor checks what happened before continuing.";

    /// <summary>
    /// The completion headline and detail are built from this count, so they are re-raised when it
    /// changes.
    /// </summary>
    public int MovedCount
    {
        get => _movedCount;
        private set
        {
            if (SetProperty(ref _movedCount, value))
            {
                OnPropertyChanged(nameof(CompletionHeadline));
                OnPropertyChanged(nameof(CompletionDetail));
            }
        }
    }

    /// <summary>
    /// Only the completion detail reads the skipped count.
    /// </summary>
    public int SkippedCount
    {
        get => _skippedCount;
        private set
        {
            if (SetProperty(ref _skippedCount, value))
            {
                OnPropertyChanged(nameof(CompletionDetail));
            }
        }
    }

    public int BillsFifoArchivedCount => _billsFifoArchivedCount;

    /// <summary>
    /// Negative input is stored as 0. The field is compared and raised by hand, so a repeat value
    /// raises nothing, and CompletionDetail is refreshed alongside the count.
    /// </summary>
    private void SetBillsFifoArchivedCount(int value)
    {
        int safe = Math.Max(0, value);
        if (_billsFifoArchivedCount == safe) return;
        _billsFifoArchivedCount = safe;
        OnPropertyChanged(nameof(BillsFifoArchivedCount));
        OnPropertyChanged(nameof(CompletionDetail));
    }

    public string ErrorTitle
    {
        get => _errorTitle;
        private set => SetProperty(ref _errorTitle, value);
    }

    public string ErrorDetail
    {
        get => _errorDetail;
        private set => SetProperty(ref _errorDetail, value);
    }

    /// <summary>
    /// HasReviewNotice is derived from this text, so it is raised together with it.
    /// </summary>
    public string ReviewNotice
    {
        get => _reviewNotice;
        private set
        {
            if (SetProperty(ref _reviewNotice, value))
            {
                OnPropertyChanged(nameof(HasReviewNotice));
            }
        }
    }

    public bool HasReviewNotice => !string.IsNullOrWhiteSpace(ReviewNotice);
    /// <summary>
    /// Both this flag and the count below are read from ScheduledMovedMessages at each access. They
    /// are not raised by any setter shown here.
    /// </summary>
    public bool HasScheduledMovedMessages => ScheduledMovedMessages.Count > 0;

    public int ScheduledMovedMessageCount => ScheduledMovedMessages.Count;

    /// <summary>
    /// One message gets singular wording; any other count, including 0, uses the plural form.
    /// </summary>
    public string ScheduledMovedAuditHeadline =>
        ScheduledMovedMessageCount == 1
            ? "Automatically moved — 1 message"
            : $"Automatically moved — {ScheduledMovedMessageCount:N0} messages";

    /// <summary>
    /// Once the list is expanded, the label offers to hide it regardless of the count.
    /// </summary>
    public string ScheduledMovedAuditActionLabel =>
        IsScheduledMovedAuditExpanded
            ? "Hide moved messages"
            : ScheduledMovedMessageCount == 1
                ? "View moved message"
                : $"View {ScheduledMovedMessageCount:N0} moved messages";

    /// <summary>
    /// Only the action label depends on the expanded state.
    /// </summary>
    public bool IsScheduledMovedAuditExpanded
    {
        get => _isScheduledMovedAuditExpanded;
        private set
        {
            if (SetProperty(ref _isScheduledMovedAuditExpanded, value))
            {
                OnPropertyChanged(nameof(ScheduledMovedAuditActionLabel));
            }
        }
    }

    /// <summary>
    /// The browser needs a mailbox reader, a signed-in account and Pro enabled. The next property
    /// further limits it to the Empty or Completed states.
    /// </summary>
    public bool IsMailboxBrowserAvailable =>
        _mailboxReader is not null && Account is not null && IsProEnabled;

    public bool IsMailboxBrowserVisible => IsMailboxBrowserAvailable && (IsEmpty || IsCompleted);

    /// <summary>
    /// The refresh, open-folder and load-more commands are re-queried so they reflect the loading
    /// flag while a request runs.
    /// </summary>
    public bool IsMailboxLoading
    {
        get => _isMailboxLoading;
        private set
        {
            if (SetProperty(ref _isMailboxLoading, value))
            {
                OnPropertyChanged(nameof(MailboxActionText));
                RefreshMailboxCommand.NotifyCanExecuteChanged();
                OpenMailboxFolderCommand.NotifyCanExecuteChanged();
                LoadMoreMailboxMessagesCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// IsMailboxStatusSuccess reads both this text and the error flag, so both setters raise it.
    /// </summary>
    public string MailboxStatus
    {
        get => _mailboxStatus;
        private set
        {
            if (SetProperty(ref _mailboxStatus, value))
            {
                OnPropertyChanged(nameof(HasMailboxStatus));
                OnPropertyChanged(nameof(IsMailboxStatusSuccess));
            }
        }
    }

    public bool HasMailboxStatus => !string.IsNullOrWhiteSpace(MailboxStatus);

    public bool IsMailboxStatusError
    {
        get => _isMailboxStatusError;
        private set
        {
            if (SetProperty(ref _isMailboxStatusError, value))
            {
                OnPropertyChanged(nameof(IsMailboxStatusSuccess));
            }
        }
    }

    /// <summary>
    /// True only when there is status text and it is not flagged as an error; blank text counts as
    /// neither success nor error.
    /// </summary>
    public bool IsMailboxStatusSuccess => HasMailboxStatus && !IsMailboxStatusError;

    /// <summary>
    /// This setter is public, unlike its neighbours, and changing it re-evaluates only the
    /// open-folder command.
    /// </summary>
    public OrganizationMailboxFolderViewModel? SelectedMailboxFolder
    {
        get => _selectedMailboxFolder;
        set
        {
            if (SetProperty(ref _selectedMailboxFolder, value))
            {
                OpenMailboxFolderCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The headline, detail, counts and load-more availability are all derived from the loaded
    /// folder, so one change re-raises all of them.
    /// </summary>
    public OrganizationMailboxFolderViewModel? LoadedMailboxFolder
    {
        get => _loadedMailboxFolder;
        private set
        {
            if (SetProperty(ref _loadedMailboxFolder, value))
            {
                OnPropertyChanged(nameof(HasLoadedMailboxFolder));
                OnPropertyChanged(nameof(MailboxFolderHeadline));
                OnPropertyChanged(nameof(MailboxFolderDetail));
                OnPropertyChanged(nameof(MailboxShowingText));
                OnPropertyChanged(nameof(IsMailboxFolderEmpty));
                LoadMoreMailboxMessagesCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool HasLoadedMailboxFolder => LoadedMailboxFolder is not null;

    public string MailboxActionText => IsMailboxLoading ? "Loading…" : "View folder";

    public string MailboxFolderHeadline => LoadedMailboxFolder is null
        ? "Inbox status"
        : LoadedMailboxFolder.IsInbox ? "Inbox right now" : LoadedMailboxFolder.DisplayName;

    /// <summary>
    /// Singular and plural are chosen from the message count. For example, 1 message with none
    /// unread gives "1 message · all read", and 12 messages with 3 unread gives "12 messages · 3
    /// unread".
    /// </summary>
    public string MailboxFolderDetail => LoadedMailboxFolder is null
        ? "Choose a folder to load its current server status."
        : LoadedMailboxFolder.UnreadCount == 0
            ? $"{LoadedMailboxFolder.MessageCount:N0} message{(LoadedMailboxFolder.MessageCount == 1 ? "" : "s")} · all read"
            : $"{LoadedMailboxFolder.MessageCount:N0} message{(LoadedMailboxFolder.MessageCount == 1 ? "" : "s")} · {LoadedMailboxFolder.UnreadCount:N0} unread";

    /// <summary>
    /// Empty text when no folder is loaded. Otherwise it compares the messages already fetched with
    /// the folder's server count.
    /// </summary>
    public string MailboxShowingText => LoadedMailboxFolder is null
        ? string.Empty
        : MailboxMessages.Count == 0
            ? "No messages to show."
            : $"Showing {MailboxMessages.Count:N0} of {LoadedMailboxFolder.MessageCount:N0}, newest first";

    /// <summary>
    /// With no folder loaded, the null-conditional yields null, which does not equal 0, so the
    /// result is false.
    /// </summary>
    public bool IsMailboxFolderEmpty => LoadedMailboxFolder?.MessageCount == 0;
    public bool HasMailboxMessages => MailboxMessages.Count > 0;
    /// <summary>
    /// More messages exist while the paging offset is below the folder's count. The load-more label
    /// offers the smaller of one page and what is left; for example, 120 messages with offset 100
    /// offers at most 20. The null-forgiving operator relies on the folder check in
    /// HasMoreMailboxMessages.
    /// </summary>
    public bool HasMoreMailboxMessages => LoadedMailboxFolder is not null && _mailboxOffset < LoadedMailboxFolder.MessageCount;
    public string LoadMoreMailboxText => HasMoreMailboxMessages
        ? $"Load older messages ({Math.Min(MailboxBrowserPageSize, LoadedMailboxFolder!.MessageCount - _mailboxOffset):N0})"
        : "No older messages";

    /// <summary>
    /// Each flag tests State against one enum value, so at most one of these seven is true at a
    /// time.
    /// </summary>
    public bool IsReady => State == OrganizationUiState.Ready;
    public bool IsScanning => State == OrganizationUiState.Scanning;
    public bool IsReview => State == OrganizationUiState.Review;
    public bool IsEmpty => State == OrganizationUiState.Empty;
    public bool IsMoving => State == OrganizationUiState.Moving;
    public bool IsCompleted => State == OrganizationUiState.Completed;
    public bool IsError => State == OrganizationUiState.Error;

    /// <summary>
    /// This flag and the undo flag both feed IsBusy and CanConfigureOtherFolders, and both
    /// re-evaluate all commands through RefreshCommands.
    /// </summary>
    public bool IsPostRunCorrectionBusy
    {
        get => _isPostRunCorrectionBusy;
        private set
        {
            if (SetProperty(ref _isPostRunCorrectionBusy, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanConfigureOtherFolders));
                OnPropertyChanged(nameof(RefileActionLabel));
                RefreshCommands();
            }
        }
    }

    public bool IsUndoBusy
    {
        get => _isUndoBusy;
        private set
        {
            if (SetProperty(ref _isUndoBusy, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanConfigureOtherFolders));
                OnPropertyChanged(nameof(UndoActionLabel));
                OnPropertyChanged(nameof(UndoLastRunActionLabel));
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Busy covers spam preparation, scanning, moving, correction, undo and folder emptying. A
    /// scheduled scan additionally requires the view to be available and not in review, with no
    /// dialog open and no folder, rule, cutoff or schedule editor loading or saving.
    /// </summary>
    public bool IsBusy => _isPreparingSpam || IsScanning || IsMoving || IsPostRunCorrectionBusy || IsUndoBusy || FolderEmpty.IsBusy;
    public bool CanStartScheduledScanNow => IsAvailable && !IsReview && !IsBusy && !IsAnyDialogOpen &&
        !IsCustomFolderLoading && !IsCustomFolderSaving && !IsCustomFolderDeleting &&
        !IsContentRuleLoading && !IsContentRuleSaving && !IsDailyCutoffLoading && !IsDailyCutoffSaving &&
        !IsDailyScheduleLoading && !IsDailyScheduleSaving;

    /// <summary>
    /// Null is normalised to empty text. The manual comparison means the destination filter is
    /// rebuilt only on a real change, after the new text has been announced.
    /// </summary>
    public string ReviewSearchText
    {
        get => _reviewSearchText;
        set
        {
            if (value is null)
            {
                value = string.Empty;
            }

            if (_reviewSearchText == value)
            {
                return;
            }

            _reviewSearchText = value;
            OnPropertyChanged(nameof(ReviewSearchText));
            RefreshReviewDestinationFilter();
        }
    }

    public int ReviewVisibleCount => VisibleReviewCandidates.Count;
    public int ReviewTotalCount => Candidates.Count;
    /// <summary>
    /// Counts selected emails that the filters hide. For example, 30 selected with 12 of them
    /// visible gives 18 hidden.
    /// </summary>
    public int HiddenReviewSelectedCount => SelectedCount - VisibleReviewCandidates.Count(item => item.IsSelected);
    public bool HasHiddenReviewSelections => HiddenReviewSelectedCount > 0;
    public string ReviewSelectionScopeSummary => HasHiddenReviewSelections
        ? $"{SelectedDestinationCount:N0} destinations · {HiddenReviewSelectedCount:N0} selected emails are hidden by your filters"
        : $"{SelectedDestinationCount:N0} destinations · all selected emails are shown";

    /// <summary>
    /// When filters hide every candidate, the configured empty-filter message replaces the usual
    /// count and search help.
    /// </summary>
    public string ReviewSearchStatus =>
        ReviewVisibleCount == 0 && ReviewTotalCount > 0
            ? ReviewEmptyFilterMessage
            : $"{ReviewVisibleCount:N0} proposed emails shown. Search includes message text read during the scan; all words must match. Click column headers to sort (Shift+click for a second sort key).";

    /// <summary>
    /// Selects every shown candidate and deselects every hidden one. The visible list is copied
    /// into a hash set so each membership check in the loop is a set lookup. The bulk flag stays
    /// raised for the whole loop and is cleared in finally even if a setter throws.
    /// OnCandidateChanged then runs once after all selections are updated.
    /// </summary>
    private void SelectOnlyShown()
    {
        HashSet<OrganizationCandidateViewModel> visible = VisibleReviewCandidates.ToHashSet();
        _isBulkSelectionUpdate = true;
        try
        {
            foreach (OrganizationCandidateViewModel candidate in Candidates)
            {
                candidate.IsSelected = visible.Contains(candidate);
            }
        }
        finally
        {
            _isBulkSelectionUpdate = false;
        }

        OnCandidateChanged();
    }

    /// <summary>
    /// The account label is resolved in order: a blank filter means all accounts, then the stored
    /// display name for the filtered account. Failing that, it uses the first candidate whose
    /// account id matches case-insensitively, and finally a generic label.
    /// </summary>
    public string ReviewFilterSummary
    {
        get
        {
            string account = string.IsNullOrWhiteSpace(_selectedReviewAccountFilter)
                ? "All accounts"
                : _reviewAccountDisplayNames.TryGetValue(_selectedReviewAccountFilter, out string? displayName)
                    ? displayName
                    : Candidates.FirstOrDefault(candidate => string.Equals(candidate.SourceAccountId, _selectedReviewAccountFilter, StringComparison.OrdinalIgnoreCase))?.SourceAccountDisplay
                      ?? "Selected account";
            string destination = string.IsNullOrWhiteSpace(_selectedReviewDestinationFilter)
                ? "All destinations"
                : _selectedReviewDestinationFilter;
            return $"Showing {ReviewVisibleCount:N0} of {ReviewTotalCount:N0} · {account} · {destination}";
        }
    }

    /// <summary>
    /// True if more than one account display name is stored, or if candidates carry at least two
    /// distinct non-blank account ids ignoring case. Skip(1).Any() stops as soon as a second id
    /// appears.
    /// </summary>
    public bool HasMultipleReviewAccounts =>
        _reviewAccountDisplayNames.Count > 1 ||
        Candidates
            .Select(candidate => candidate.SourceAccountId)
            .Where(accountId => !string.IsNullOrWhiteSpace(accountId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Skip(1)
            .Any();

    public bool IsCombinedReviewSession => _isCombinedReviewSession;

    public int SelectedCount => Candidates.Count(candidate => candidate.IsSelected);
    public bool IsSelectionEmpty => IsReview && SelectedCount == 0;
    public bool HasUnsavedReviewChanges => Candidates.Any(candidate => candidate.IsModified);

    /// <summary>
    /// Destinations are counted by display name, ignoring case, so "Receipts" and "receipts" count
    /// as one folder.
    /// </summary>
    public int SelectedDestinationCount => Candidates
        .Where(candidate => candidate.IsSelected)
        .Select(candidate => candidate.SelectedDestination.DisplayName)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count();

    public string SelectedSummary => SelectedCount == 1
        ? "1 message selected"
        : $"{SelectedCount:N0} messages selected";

    public string DestinationSummary =>
        SelectedCount == 0
            ? "Select emails to organize, or leave this review without making changes."
            : SelectedDestinationCount == 1
                ? "1 destination folder"
                : $"{SelectedDestinationCount:N0} destination folders";

    /// <summary>
    /// Selected candidates are grouped by destination name, ignoring case, and sorted by that name.
    /// For example, 3 bills and 5 trash messages give "Folders: Bills (3)  ·  Trash (5)".
    /// </summary>
    public string DestinationFolderBreakdown
    {
        get
        {
            if (SelectedCount == 0)
            {
                return string.Empty;
            }

            IEnumerable<string> destinations = Candidates
                .Where(candidate => candidate.IsSelected)
                .GroupBy(candidate => candidate.SelectedDestination.DisplayName, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => $"{group.Key} ({group.Count():N0})");
            return "Folders: " + string.Join("  ·  ", destinations);
        }
    }

    /// <summary>
    /// The Error title depends on whether any message had already moved. The Moving title depends
    /// on the verification phase, and any unlisted state falls back to the Ready title.
    /// </summary>
    public string PageTitle => State switch
    {
        OrganizationUiState.Scanning => "Preparing your organization plan",
        OrganizationUiState.Review => "Review every destination",
        OrganizationUiState.Empty => IsCurrentDayProtectionEnabled ? "No older mail needs action" : "No eligible mail needs action",
        OrganizationUiState.Moving => IsMoveVerificationPhase ? "Verifying organization" : "Organizing confirmed messages",
        OrganizationUiState.Completed => "Pro clean + organize complete",
        OrganizationUiState.Error => MovedCount > 0 ? "The organization needs attention" : "The organization could not finish",
        _ => "Clean and organize your inbox"
    };

    /// <summary>
    /// In Empty state with protected messages, the text gives their count with singular or plural
    /// wording and the formatted daily cutoff time. For example, 1 gives "1 current-day message
    /// stays in Inbox." The Error subtitle likewise switches on MovedCount, so only confirmed moves
    /// are reported as finished.
    /// </summary>
    public string PageSubtitle => State switch
    {
        OrganizationUiState.Scanning => IsCurrentDayProtectionEnabled
            ? "E-Mail Janitor is protecting current-day mail, identifying junk for Trash, and proposing practical folders for older mail."
            : "Current-day protection is off. E-Mail Janitor is identifying junk for Trash and proposing practical folders for eligible mail.",
        OrganizationUiState.Review => "Change any destination or exclude a message. Nothing moves until you confirm the complete plan.",
        OrganizationUiState.Empty => CurrentDayProtectedCount <= 0
            ? IsCurrentDayProtectionEnabled
                ? "No older eligible Inbox messages need cleaning or organization."
                : "No eligible Inbox messages need cleaning or organization."
            : $"{CurrentDayProtectedCount:N0} current-day message{(CurrentDayProtectedCount == 1 ? " stays" : "s stay")} in Inbox. " +
              $"Mail after {CurrentDayCutoffTimeInput.Format(_dailyCutoff)} is treated as next-day email and stays in Inbox for the following organization run. " +
              "No older eligible mail needs action.",
        OrganizationUiState.Moving => IsMoveVerificationPhase
            ? "The moves are finished. Your email provider may take a short time to update its folders while E-Mail Janitor checks the final result."
            : "Your confirmed plan is being processed. E-Mail Janitor checks the results before reporting completion.",
        OrganizationUiState.Completed => "Every reported move finished in its chosen folder and is no longer in Inbox. Your email provider may take a short time to show the updated folders in its own app or website.",
        OrganizationUiState.Error => MovedCount <= 0
            ? "E-Mail Janitor only counts a message after it confirms the move finished."
            : $"{MovedCount:N0} message{(MovedCount == 1 ? " finished" : "s finished")} moving before the operation stopped. The remaining messages were not counted as moved.",
        _ => IsCurrentDayProtectionEnabled
            ? "Run one Pro pass: current-day mail stays in Inbox while older junk is proposed for Trash and older mail is proposed for folders."
            : "Run one Pro pass with current-day protection off: eligible Inbox mail can be proposed for Trash or organization folders."
    };

    /// <summary>
    /// One short status line per state. Unlisted states fall back to "Ready.".
    /// </summary>
    public string OrganizationStatusLine => State switch
    {
        OrganizationUiState.Ready => "Create a plan · Nothing moves until you review and confirm.",
        OrganizationUiState.Scanning => "Create a plan · Scanning Inbox and building proposed destinations.",
        OrganizationUiState.Review => "Review ready · Check every destination before confirming.",
        OrganizationUiState.Empty => "Inbox clear · No older eligible mail needs action. The current-run Inbox remainder is shown below.",
        OrganizationUiState.Moving => "Applying your confirmed plan · Waiting for provider confirmation.",
        OrganizationUiState.Completed => "Last run · Results and the confirmed current-run Inbox remainder are shown below.",
        OrganizationUiState.Error => "Action needed · Review the message below before trying again.",
        _ => "Ready."
    };

    /// <summary>
    /// Only a single selected message omits the count from the confirmation title.
    /// </summary>
    public string ConfirmationTitle => SelectedCount == 1
        ? "Apply this Pro plan?"
        : $"Apply this Pro plan to {SelectedCount:N0} messages?";
}
