/*
 * Holds the bindable state of an email organization page: command slots, the review preview for a
 * selected candidate, account and Pro gating, the page state, dialog flags, and inputs and status
 * for custom folders, content rules, the current-day cutoff, the daily schedule and scan progress.
 * Most settable properties follow one pattern. The value is stored in a backing field through
 * SetProperty, and if SetProperty reports no change the setter returns early. On a real change,
 * the setter re-announces every computed property that reads that field and re-queries the
 * affected commands, either individually or through RefreshCommands. Derived text such as helper
 * lines, titles and progress summaries is computed on each read, so it stays correct only while
 * the matching setter raises its name.
 */
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Commands are get-only auto-properties, so each can be assigned only during construction and
    /// stays the same instance for the view model's lifetime. Bindings therefore never need a
    /// change notification for the command objects, only NotifyCanExecuteChanged when their
    /// enablement may have moved.
    /// </summary>
    public RelayCommand BackToCompletionSummaryCommand { get; }
    public RelayCommand SelectAllRunMessagesCommand { get; }
    public RelayCommand ClearRunMessageSelectionCommand { get; }
    public RelayCommand RequestRefileCommand { get; }
    public AsyncCommand ConfirmRefileCommand { get; }
    public RelayCommand CancelRefileConfirmationCommand { get; }
    public RelayCommand RequestUndoSelectedCommand { get; }
    public RelayCommand RequestUndoLastRunCommand { get; }
    public AsyncCommand ConfirmUndoCommand { get; }
    public RelayCommand CancelUndoConfirmationCommand { get; }
    public AsyncCommand AddCustomFolderCommand { get; }
    /// <summary>
    /// The folder to remove arrives as the command parameter. The confirm and cancel commands below
    /// take no parameter and work from the pending folder that the delete title and detail text
    /// read.
    /// </summary>
    public RelayCommand<ProFolderOption> RequestRemoveCustomFolderCommand { get; }
    public AsyncCommand ConfirmRemoveCustomFolderCommand { get; }
    public RelayCommand CancelRemoveCustomFolderCommand { get; }
    public AsyncCommand AddContentRuleCommand { get; }
    /// <summary>
    /// Takes the specific rule row as its parameter, so one command instance serves every rule in
    /// the list.
    /// </summary>
    public AsyncCommand<OrganizationContentRuleViewModel> RemoveContentRuleCommand { get; }
    public AsyncCommand SaveDailyCutoffCommand { get; }
    public AsyncCommand SaveDailyScheduleCommand { get; }
    public RelayCommand ToggleScheduledMovedAuditCommand { get; }
    public AsyncCommand RefreshMailboxCommand { get; }
    public AsyncCommand OpenMailboxFolderCommand { get; }
    public AsyncCommand LoadMoreMailboxMessagesCommand { get; }

    /// <summary>
    /// The selected row in the review list drives the preview pane. Changing it re-announces every
    /// preview text derived from the selection and re-queries ClearReviewPreviewCommand. It then
    /// starts the body load for the new value, which can be null when the selection is cleared. An
    /// unchanged selection returns before any of this, so no second load starts for the same row.
    /// </summary>
    public OrganizationCandidateViewModel? SelectedReviewCandidate
    {
        get => _selectedReviewCandidate;
        set
        {
            if (!SetProperty(ref _selectedReviewCandidate, value)) return;
            OnPropertyChanged(nameof(HasReviewPreviewSelection));
            OnPropertyChanged(nameof(ReviewPreviewSender));
            OnPropertyChanged(nameof(ReviewPreviewSubject));
            OnPropertyChanged(nameof(ReviewPreviewReceived));
            OnPropertyChanged(nameof(ReviewPreviewSourceFolder));
            ClearReviewPreviewCommand.NotifyCanExecuteChanged();
            BeginReviewPreviewLoad(value);
        }
    }

    /// <summary>
    /// Reads the current selection on each access, so it is correct only because the
    /// SelectedReviewCandidate setter raises its name.
    /// </summary>
    public bool HasReviewPreviewSelection => SelectedReviewCandidate is not null;

    public bool IsReviewPreviewLoading
    {
        get => _isReviewPreviewLoading;
        private set => SetProperty(ref _isReviewPreviewLoading, value);
    }

    /// <summary>
    /// A null body is stored as empty, so bindings always receive a string.
    /// </summary>
    public string ReviewPreviewBody
    {
        get => _reviewPreviewBody;
        private set => SetProperty(ref _reviewPreviewBody, value ?? string.Empty);
    }

    /// <summary>
    /// Null is coerced to empty before comparison. HasReviewPreviewStatus is raised only when the
    /// stored text really changes.
    /// </summary>
    public string ReviewPreviewStatus
    {
        get => _reviewPreviewStatus;
        private set
        {
            if (!SetProperty(ref _reviewPreviewStatus, value ?? string.Empty)) return;
            OnPropertyChanged(nameof(HasReviewPreviewStatus));
        }
    }

    /// <summary>
    /// Whitespace-only status counts as no status, so the status area stays hidden for it.
    /// </summary>
    public bool HasReviewPreviewStatus =>
        !string.IsNullOrWhiteSpace(ReviewPreviewStatus);

    /// <summary>
    /// Set separately from the status text. A view should read both to choose the error or neutral
    /// style.
    /// </summary>
    public bool IsReviewPreviewStatusError
    {
        get => _isReviewPreviewStatusError;
        private set => SetProperty(ref _isReviewPreviewStatusError, value);
    }

    /// <summary>
    /// When the display name equals the address ignoring case, only the address is shown, to avoid
    /// repeating it. Otherwise the form is name followed by the address in angle brackets. With no
    /// selection the result is empty.
    /// </summary>
    public string ReviewPreviewSender =>
        SelectedReviewCandidate is { } candidate
            ? string.Equals(candidate.SenderName, candidate.SenderAddress, StringComparison.OrdinalIgnoreCase)
                ? candidate.SenderAddress
                : $"{candidate.SenderName} <{candidate.SenderAddress}>"
            : string.Empty;

    public string ReviewPreviewSubject => SelectedReviewCandidate?.Subject ?? string.Empty;

    public string ReviewPreviewReceived => SelectedReviewCandidate?.ReceivedDisplay ?? string.Empty;

    /// <summary>
    /// Prefixes the full folder path of the underlying candidate, and is empty while nothing is
    /// selected.
    /// </summary>
    public string ReviewPreviewSourceFolder =>
        SelectedReviewCandidate is null
            ? string.Empty
            : $"Source: {SelectedReviewCandidate.Candidate.FolderFullName}";

    /// <summary>
    /// Changing the connected account re-announces its email, its provider and both availability
    /// flags, then re-queries all commands through RefreshCommands, because availability gates many
    /// of them.
    /// </summary>
    public ConnectedAccountContext? Account
    {
        get => _account;
        private set
        {
            if (!SetProperty(ref _account, value)) return;
            OnPropertyChanged(nameof(AccountEmail));
            OnPropertyChanged(nameof(AccountProvider));
            OnPropertyChanged(nameof(IsAvailable));
            OnPropertyChanged(nameof(IsMailboxBrowserAvailable));
            RefreshCommands();
        }
    }

    public string AccountEmail => Account?.EmailAddress ?? string.Empty;
    public string AccountProvider => Account?.ProviderDisplayName ?? string.Empty;

    /// <summary>
    /// Pro status feeds the same availability flags as Account, so it raises the same dependents
    /// and refreshes commands on a real change.
    /// </summary>
    public bool IsProEnabled
    {
        get => _isProEnabled;
        private set
        {
            if (!SetProperty(ref _isProEnabled, value)) return;
            OnPropertyChanged(nameof(IsAvailable));
            OnPropertyChanged(nameof(IsMailboxBrowserAvailable));
            RefreshCommands();
        }
    }

    /// <summary>
    /// The page counts as available only with both a connected account and Pro enabled. Either one
    /// missing makes it false.
    /// </summary>
    public bool IsAvailable => Account is not null && IsProEnabled;

    /// <summary>
    /// The page state fans out to every state-derived flag, title, status line and visibility flag.
    /// It then refreshes all commands, since most can-execute checks depend on which stage the page
    /// is in.
    /// </summary>
    public OrganizationUiState State
    {
        get => _state;
        private set
        {
            if (!SetProperty(ref _state, value)) return;
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(IsScanning));
            OnPropertyChanged(nameof(IsReview));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsMoving));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsError));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(CanConfigureOtherFolders));
            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(PageSubtitle));
            OnPropertyChanged(nameof(OrganizationStatusLine));
            OnPropertyChanged(nameof(IsSelectionEmpty));
            OnPropertyChanged(nameof(IsPersistentLastRunReviewVisible));
            OnPropertyChanged(nameof(IsPersistentLastRunSummaryVisible));
            OnPropertyChanged(nameof(IsPersistentLastRunDrilldownVisible));
            OnPropertyChanged(nameof(IsMailboxBrowserVisible));
            RefreshCommands();
        }
    }

    /// <summary>
    /// The organize confirmation re-queries only its own confirm and cancel commands, plus
    /// IsAnyDialogOpen, rather than calling the full RefreshCommands.
    /// </summary>
    public bool IsConfirmationOpen
    {
        get => _isConfirmationOpen;
        private set
        {
            if (!SetProperty(ref _isConfirmationOpen, value)) return;
            OnPropertyChanged(nameof(IsAnyDialogOpen));
            ConfirmOrganizeCommand.NotifyCanExecuteChanged();
            CancelConfirmationCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsCancelReviewConfirmationOpen
    {
        get => _isCancelReviewConfirmationOpen;
        private set
        {
            if (!SetProperty(ref _isCancelReviewConfirmationOpen, value)) return;
            OnPropertyChanged(nameof(IsAnyDialogOpen));
            ConfirmCancelReviewCommand.NotifyCanExecuteChanged();
            KeepReviewCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Besides its own two buttons, opening or closing the first-run notice re-queries ScanCommand,
    /// so scanning can be gated on the notice.
    /// </summary>
    public bool IsFirstRunNoticeOpen
    {
        get => _isFirstRunNoticeOpen;
        private set
        {
            if (!SetProperty(ref _isFirstRunNoticeOpen, value)) return;
            OnPropertyChanged(nameof(IsAnyDialogOpen));
            ContinueFirstRunOrganizationCommand.NotifyCanExecuteChanged();
            DismissFirstRunOrganizationCommand.NotifyCanExecuteChanged();
            ScanCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Unlike the other dialog flags, the sender memory prompt refreshes every command on a change
    /// instead of naming specific ones.
    /// </summary>
    public bool IsSenderMemoryPromptOpen
    {
        get => _isSenderMemoryPromptOpen;
        private set
        {
            if (!SetProperty(ref _isSenderMemoryPromptOpen, value)) return;
            OnPropertyChanged(nameof(IsAnyDialogOpen));
            RefreshCommands();
        }
    }

    public string SenderMemoryPromptTitle => "Use this folder for messages like this?";

    /// <summary>
    /// Builds the prompt body from the chosen destination and one sender source. A review candidate
    /// is used first, and a message from the last run is used only when no candidate is set. With
    /// no destination, or with neither source, the text is empty.
    /// </summary>
    public string SenderMemoryPromptDetail
    {
        get
        {
            if (_senderMemoryPromptDestination is not { } destination)
            {
                return string.Empty;
            }

            string senderName;
            string senderAddress;
            if (_senderMemoryPromptCandidate is { } candidate)
            {
                senderName = candidate.SenderName;
                senderAddress = candidate.SenderAddress;
            }
            else if (_senderMemoryPromptRunMessage is { } message)
            {
                senderName = message.SenderName;
                senderAddress = message.SenderAddress;
            }
            else
            {
                return string.Empty;
            }

            // Same name-versus-address rule as the review preview, but the address goes in
            // parentheses here rather than angle brackets.
            var senderText = string.Equals(senderName, senderAddress, StringComparison.OrdinalIgnoreCase)
                ? senderAddress
                : $"{senderName} ({senderAddress})";
            // A Trash destination gets wording stating that nothing is deleted automatically. Any
            // other destination is named by its display name.
            var futureSenderText = destination.IsTrash
                ? "Future messages like this from this sender can be preselected for Trash during Pro review. Nothing is deleted automatically; you will still review the plan before anything moves."
                : $"Future messages like this from this sender can be preselected for {destination.DisplayName} during Pro review. You will still review the plan before anything moves.";

            return $"You changed {senderText} to {destination.DisplayName}. {futureSenderText}";
        }
    }

    public string SenderMemoryPromptConfirmLabel => "Yes, from now on";

    /// <summary>
    /// While the refile dialog is open, the completion-summary, refile and undo request commands
    /// are re-queried along with its own confirm and cancel commands, so their enablement can
    /// follow the dialog.
    /// </summary>
    public bool IsRefileConfirmationOpen
    {
        get => _isRefileConfirmationOpen;
        private set
        {
            if (!SetProperty(ref _isRefileConfirmationOpen, value)) return;
            OnPropertyChanged(nameof(IsAnyDialogOpen));
            BackToCompletionSummaryCommand.NotifyCanExecuteChanged();
            RequestRefileCommand.NotifyCanExecuteChanged();
            ConfirmRefileCommand.NotifyCanExecuteChanged();
            RequestUndoSelectedCommand.NotifyCanExecuteChanged();
            RequestUndoLastRunCommand.NotifyCanExecuteChanged();
            CancelRefileConfirmationCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Opening or closing the undo dialog also re-announces its title, detail and confirm label,
    /// because those texts are read from state that is current when the dialog opens.
    /// </summary>
    public bool IsUndoConfirmationOpen
    {
        get => _isUndoConfirmationOpen;
        private set
        {
            if (!SetProperty(ref _isUndoConfirmationOpen, value)) return;
            OnPropertyChanged(nameof(IsAnyDialogOpen));
            OnPropertyChanged(nameof(UndoConfirmationTitle));
            OnPropertyChanged(nameof(UndoConfirmationDetail));
            OnPropertyChanged(nameof(UndoConfirmLabel));
            RequestUndoSelectedCommand.NotifyCanExecuteChanged();
            RequestUndoLastRunCommand.NotifyCanExecuteChanged();
            ConfirmUndoCommand.NotifyCanExecuteChanged();
            CancelUndoConfirmationCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// True when any of eight dialog flags is set. Each of the seven flags stored in this class
    /// raises this name from its setter; the eighth is read from FolderEmpty.
    /// </summary>
    public bool IsAnyDialogOpen => IsConfirmationOpen || IsCancelReviewConfirmationOpen || IsFirstRunNoticeOpen || IsSenderMemoryPromptOpen || IsRefileConfirmationOpen || IsUndoConfirmationOpen || IsCustomFolderDeleteConfirmationOpen || FolderEmpty.IsOpen;

    /// <summary>
    /// Besides its own buttons and texts, this flag re-queries the request command and then
    /// refreshes all commands, so other actions can be gated while removal is being confirmed.
    /// </summary>
    public bool IsCustomFolderDeleteConfirmationOpen
    {
        get => _isCustomFolderDeleteConfirmationOpen;
        private set
        {
            if (!SetProperty(ref _isCustomFolderDeleteConfirmationOpen, value)) return;
            OnPropertyChanged(nameof(IsAnyDialogOpen));
            OnPropertyChanged(nameof(CustomFolderDeleteTitle));
            OnPropertyChanged(nameof(CustomFolderDeleteDetail));
            ConfirmRemoveCustomFolderCommand.NotifyCanExecuteChanged();
            CancelRemoveCustomFolderCommand.NotifyCanExecuteChanged();
            RequestRemoveCustomFolderCommand.NotifyCanExecuteChanged();
            RefreshCommands();
        }
    }

    /// <summary>
    /// Falls back to a generic title when no folder is pending, so the dialog never shows an empty
    /// name.
    /// </summary>
    public string CustomFolderDeleteTitle => _pendingCustomFolderDeletion is null
        ? "Remove custom folder?"
        : $"Remove {_pendingCustomFolderDeletion.DisplayName}?";

    /// <summary>
    /// The detail text is empty until a folder is pending removal, and names that folder when one
    /// is.
    /// </summary>
    public string CustomFolderDeleteDetail => _pendingCustomFolderDeletion is null
        ? string.Empty
        : $"E-Mail Janitor will remove the user-created destination {_pendingCustomFolderDeletion.DisplayName}. If the server folder exists, it will be deleted only when it is empty. A folder containing messages is left completely unchanged.";

    /// <summary>
    /// Shows a progress label while the delete check runs. IsCustomFolderDeleting raises this name
    /// so the button text updates.
    /// </summary>
    public string CustomFolderDeleteConfirmLabel => IsCustomFolderDeleting ? "Checking folder…" : "Remove folder";

    /// <summary>
    /// Editing the new folder name clears any stale status from an earlier add and re-queries the
    /// add command. Unlike the content rule inputs, a null value is stored as is.
    /// </summary>
    public string NewCustomFolderName
    {
        get => _newCustomFolderName;
        set
        {
            if (!SetProperty(ref _newCustomFolderName, value)) return;
            ClearCustomFolderStatus();
            AddCustomFolderCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Status text and the error flag are separate fields. Success is derived: there is text and
    /// the error flag is off. For example, a non-empty message with the error flag off shows as
    /// success, while empty text shows neither success nor error.
    /// </summary>
    public string CustomFolderStatus
    {
        get => _customFolderStatus;
        private set
        {
            if (!SetProperty(ref _customFolderStatus, value)) return;
            OnPropertyChanged(nameof(HasCustomFolderStatus));
            OnPropertyChanged(nameof(IsCustomFolderStatusSuccess));
        }
    }

    public bool HasCustomFolderStatus => !string.IsNullOrWhiteSpace(CustomFolderStatus);

    public bool IsCustomFolderStatusError
    {
        get => _isCustomFolderStatusError;
        private set
        {
            if (!SetProperty(ref _isCustomFolderStatusError, value)) return;
            OnPropertyChanged(nameof(IsCustomFolderStatusSuccess));
        }
    }

    public bool IsCustomFolderStatusSuccess => HasCustomFolderStatus && !IsCustomFolderStatusError;

    /// <summary>
    /// The loading, saving and deleting flags each feed the helper text and refresh all commands,
    /// so folder actions can be gated while any of them is in progress.
    /// </summary>
    public bool IsCustomFolderLoading
    {
        get => _isCustomFolderLoading;
        private set
        {
            if (!SetProperty(ref _isCustomFolderLoading, value)) return;
            OnPropertyChanged(nameof(CustomFolderHelperText));
            RefreshCommands();
        }
    }

    public bool IsCustomFolderSaving
    {
        get => _isCustomFolderSaving;
        private set
        {
            if (!SetProperty(ref _isCustomFolderSaving, value)) return;
            OnPropertyChanged(nameof(CustomFolderHelperText));
            RefreshCommands();
        }
    }

    public bool IsCustomFolderDeleting
    {
        get => _isCustomFolderDeleting;
        private set
        {
            if (!SetProperty(ref _isCustomFolderDeleting, value)) return;
            OnPropertyChanged(nameof(CustomFolderHelperText));
            OnPropertyChanged(nameof(CustomFolderDeleteConfirmLabel));
            RefreshCommands();
        }
    }

    /// <summary>
    /// Picks the first active phase in the order loading, saving, deleting. If more than one flag
    /// is set, only the earliest message in that order is shown.
    /// </summary>
    public string CustomFolderHelperText => IsCustomFolderLoading
        ? "Loading saved folders for this account…"
        : IsCustomFolderSaving
            ? "Saving this destination for the connected account…"
            : IsCustomFolderDeleting
                ? "Checking the server folder before removal…"
                : "Added names stay account-specific. Empty user-created server folders can be removed; folders containing messages are never deleted.";

    /// <summary>
    /// Null input is stored as empty. Any edit clears the previous rule status and re-queries the
    /// add command.
    /// </summary>
    public string NewContentRuleTerms
    {
        get => _newContentRuleTerms;
        set
        {
            if (!SetProperty(ref _newContentRuleTerms, value ?? string.Empty)) return;
            ClearContentRuleStatus();
            AddContentRuleCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Changing the target folder for a new rule also clears stale status and re-queries the add
    /// command, so adding can depend on both terms and destination.
    /// </summary>
    public ProFolderOption? SelectedContentRuleDestination
    {
        get => _selectedContentRuleDestination;
        set
        {
            if (!SetProperty(ref _selectedContentRuleDestination, value)) return;
            ClearContentRuleStatus();
            AddContentRuleCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Follows the same text-plus-error-flag pattern as the custom folder status. Success is
    /// derived, never stored.
    /// </summary>
    public string ContentRuleStatus
    {
        get => _contentRuleStatus;
        private set
        {
            if (!SetProperty(ref _contentRuleStatus, value)) return;
            OnPropertyChanged(nameof(HasContentRuleStatus));
            OnPropertyChanged(nameof(IsContentRuleStatusSuccess));
        }
    }

    public bool HasContentRuleStatus => !string.IsNullOrWhiteSpace(ContentRuleStatus);

    public bool IsContentRuleStatusError
    {
        get => _isContentRuleStatusError;
        private set
        {
            if (!SetProperty(ref _isContentRuleStatusError, value)) return;
            OnPropertyChanged(nameof(IsContentRuleStatusSuccess));
        }
    }

    public bool IsContentRuleStatusSuccess => HasContentRuleStatus && !IsContentRuleStatusError;

    /// <summary>
    /// The loading and saving flags change the helper text and refresh all commands while rule data
    /// is in flight.
    /// </summary>
    public bool IsContentRuleLoading
    {
        get => _isContentRuleLoading;
        private set
        {
            if (!SetProperty(ref _isContentRuleLoading, value)) return;
            OnPropertyChanged(nameof(ContentRuleHelperText));
            RefreshCommands();
        }
    }

    public bool IsContentRuleSaving
    {
        get => _isContentRuleSaving;
        private set
        {
            if (!SetProperty(ref _isContentRuleSaving, value)) return;
            OnPropertyChanged(nameof(ContentRuleHelperText));
            RefreshCommands();
        }
    }

    /// <summary>
    /// Loading takes priority over saving. The default text is shown only when neither is active.
    /// </summary>
    public string ContentRuleHelperText => IsContentRuleLoading
        ? "Loading this account's saved content rules…"
        : IsContentRuleSaving
            ? "Saving this account's content rules…"
            : "Enter literal words, phrases, or numbers. Matching is case-insensitive across sender, subject, and message text. The most specific matching phrase wins. Rules apply to interactive Organization Review only; scheduled unattended runs do not use them.";

    /// <summary>
    /// The cutoff time is edited as three raw texts, with null coerced to empty. Every real change
    /// goes through OnDailyCutoffTimeInputChanged.
    /// </summary>
    public string DailyCutoffHourText
    {
        get => _dailyCutoffHourText;
        set
        {
            if (!SetProperty(ref _dailyCutoffHourText, value ?? string.Empty)) return;
            OnDailyCutoffTimeInputChanged();
        }
    }

    public string DailyCutoffMinuteText
    {
        get => _dailyCutoffMinuteText;
        set
        {
            if (!SetProperty(ref _dailyCutoffMinuteText, value ?? string.Empty)) return;
            OnDailyCutoffTimeInputChanged();
        }
    }

    public string DailyCutoffMeridiem
    {
        get => _dailyCutoffMeridiem;
        set
        {
            if (!SetProperty(ref _dailyCutoffMeridiem, value ?? string.Empty)) return;
            OnDailyCutoffTimeInputChanged();
        }
    }

    /// <summary>
    /// Composes the display time from the current, possibly unsaved, edit texts on each read.
    /// </summary>
    public string DailyCutoffTimeText =>
        CurrentDayCutoffTimeInput.Format(DailyCutoffHourText, DailyCutoffMinuteText, DailyCutoffMeridiem);

    /// <summary>
    /// Reads the stored _dailyCutoff, not the edit texts, so typing a new time does not change this
    /// until that field is updated. The displayed texts tell the user that 12:00 AM turns
    /// protection off.
    /// </summary>
    public bool IsCurrentDayProtectionEnabled =>
        OrganizationCurrentDayPolicy.IsProtectionEnabled(_dailyCutoff);

    /// <summary>
    /// The card description and the plan intro below both switch wording on the same protection
    /// flag.
    /// </summary>
    public string CurrentDayProtectionCardDescription =>
        IsCurrentDayProtectionEnabled
            ? "Mail received after this time is treated as next-day email and will stay in Inbox until the following organization run."
            : "Current-day protection is off. Eligible mail is no longer held back until you save a time other than 12:00 AM.";

    public string OrganizationPlanIntroText =>
        IsCurrentDayProtectionEnabled
            ? "One Pro pass protects current-day mail, proposes older junk for Trash, and proposes practical folders for older non-junk mail."
            : "Current-day protection is off. One Pro pass proposes eligible junk for Trash and practical folders for other eligible mail.";

    /// <summary>
    /// Uses the same status pattern as the other settings sections: text plus error flag, with
    /// success derived from both.
    /// </summary>
    public string DailyCutoffStatus
    {
        get => _dailyCutoffStatus;
        private set
        {
            if (!SetProperty(ref _dailyCutoffStatus, value)) return;
            OnPropertyChanged(nameof(HasDailyCutoffStatus));
            OnPropertyChanged(nameof(IsDailyCutoffStatusSuccess));
        }
    }

    public bool HasDailyCutoffStatus => !string.IsNullOrWhiteSpace(DailyCutoffStatus);

    public bool IsDailyCutoffStatusError
    {
        get => _isDailyCutoffStatusError;
        private set
        {
            if (!SetProperty(ref _isDailyCutoffStatusError, value)) return;
            OnPropertyChanged(nameof(IsDailyCutoffStatusSuccess));
        }
    }

    public bool IsDailyCutoffStatusSuccess => HasDailyCutoffStatus && !IsDailyCutoffStatusError;

    /// <summary>
    /// The cutoff loading and saving flags re-announce the helper text and refresh all commands.
    /// </summary>
    public bool IsDailyCutoffLoading
    {
        get => _isDailyCutoffLoading;
        private set
        {
            if (!SetProperty(ref _isDailyCutoffLoading, value)) return;
            OnPropertyChanged(nameof(DailyCutoffHelperText));
            RefreshCommands();
        }
    }

    public bool IsDailyCutoffSaving
    {
        get => _isDailyCutoffSaving;
        private set
        {
            if (!SetProperty(ref _isDailyCutoffSaving, value)) return;
            OnPropertyChanged(nameof(DailyCutoffHelperText));
            RefreshCommands();
        }
    }

    /// <summary>
    /// Loading wins over saving. Otherwise the text depends on whether protection is on, and when
    /// it is on it formats the stored _dailyCutoff rather than the unsaved edit fields.
    /// </summary>
    public string DailyCutoffHelperText => IsDailyCutoffLoading
        ? "Loading this account's current-day protection setting…"
        : IsDailyCutoffSaving
            ? "Saving this account's current-day protection setting…"
            : IsCurrentDayProtectionEnabled
                ? $"Current-day protection starts at {CurrentDayCutoffTimeInput.Format(_dailyCutoff)}. Set 12:00 AM to turn protection off."
                : "Current-day protection is off. Choose any time other than 12:00 AM and save to turn it back on.";

    /// <summary>
    /// The user can toggle the schedule directly. A change clears stale save status, updates the
    /// helper text and re-queries the save command.
    /// </summary>
    public bool IsDailyScheduleEnabled
    {
        get => _isDailyScheduleEnabled;
        set
        {
            if (!SetProperty(ref _isDailyScheduleEnabled, value)) return;
            ClearDailyScheduleStatus();
            OnPropertyChanged(nameof(DailyScheduleHelperText));
            SaveDailyScheduleCommand.NotifyCanExecuteChanged();
        }
    }

    public string DailyScheduleHourText
    {
        get => _dailyScheduleHourText;
        set
        {
            if (!SetProperty(ref _dailyScheduleHourText, value ?? string.Empty)) return;
            OnDailyScheduleTimeInputChanged();
        }
    }

    public string DailyScheduleMinuteText
    {
        get => _dailyScheduleMinuteText;
        set
        {
            if (!SetProperty(ref _dailyScheduleMinuteText, value ?? string.Empty)) return;
            OnDailyScheduleTimeInputChanged();
        }
    }

    /// <summary>
    /// Passes the shared option list through to the meridiem picker without copying it into this
    /// view model.
    /// </summary>
    public IReadOnlyList<string> DailyScheduleMeridiemOptions => DailyScheduleTimeInput.MeridiemOptions;

    public string DailyScheduleMeridiem
    {
        get => _dailyScheduleMeridiem;
        set
        {
            if (!SetProperty(ref _dailyScheduleMeridiem, value ?? string.Empty)) return;
            OnDailyScheduleTimeInputChanged();
        }
    }

    /// <summary>
    /// Composed on each read from the unsaved hour, minute and meridiem texts.
    /// </summary>
    public string DailyScheduleTimeText =>
        DailyScheduleTimeInput.Format(DailyScheduleHourText, DailyScheduleMinuteText, DailyScheduleMeridiem);

    /// <summary>
    /// Shared by the hour, minute and meridiem setters. It re-announces the composed time, clears
    /// status left from an earlier save, and re-queries the save command. It does not raise
    /// DailyScheduleHelperText, because that text reads the saved settings rather than the edit
    /// fields.
    /// </summary>
    private void OnDailyScheduleTimeInputChanged()
    {
        OnPropertyChanged(nameof(DailyScheduleTimeText));
        ClearDailyScheduleStatus();
        SaveDailyScheduleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Follows the same pattern as IsDailyScheduleEnabled: clear status, update the helper text,
    /// re-query save.
    /// </summary>
    public bool AllowScheduledScanWhileClosed
    {
        get => _allowScheduledScanWhileClosed;
        set
        {
            if (!SetProperty(ref _allowScheduledScanWhileClosed, value)) return;
            ClearDailyScheduleStatus();
            OnPropertyChanged(nameof(DailyScheduleHelperText));
            SaveDailyScheduleCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Status text for the schedule section. Its success flag is derived from the text and the
    /// error flag.
    /// </summary>
    public string DailyScheduleStatus
    {
        get => _dailyScheduleStatus;
        private set
        {
            if (!SetProperty(ref _dailyScheduleStatus, value)) return;
            OnPropertyChanged(nameof(HasDailyScheduleStatus));
            OnPropertyChanged(nameof(IsDailyScheduleStatusSuccess));
        }
    }

    public bool HasDailyScheduleStatus => !string.IsNullOrWhiteSpace(DailyScheduleStatus);

    public bool IsDailyScheduleStatusError
    {
        get => _isDailyScheduleStatusError;
        private set
        {
            if (!SetProperty(ref _isDailyScheduleStatusError, value)) return;
            OnPropertyChanged(nameof(IsDailyScheduleStatusSuccess));
        }
    }

    public bool IsDailyScheduleStatusSuccess => HasDailyScheduleStatus && !IsDailyScheduleStatusError;

    /// <summary>
    /// The schedule loading and saving flags update the helper text and refresh all commands.
    /// </summary>
    public bool IsDailyScheduleLoading
    {
        get => _isDailyScheduleLoading;
        private set
        {
            if (!SetProperty(ref _isDailyScheduleLoading, value)) return;
            OnPropertyChanged(nameof(DailyScheduleHelperText));
            RefreshCommands();
        }
    }

    public bool IsDailyScheduleSaving
    {
        get => _isDailyScheduleSaving;
        private set
        {
            if (!SetProperty(ref _isDailyScheduleSaving, value)) return;
            OnPropertyChanged(nameof(DailyScheduleHelperText));
            RefreshCommands();
        }
    }

    /// <summary>
    /// When the schedule is enabled, the time comes from the saved _dailyScheduleSettings,
    /// formatted as h:mm tt in the current culture. For example, a saved 19:05 shows as 7:05 PM
    /// under an English (US) culture. Unsaved edits do not appear here until the settings are
    /// replaced.
    /// </summary>
    public string DailyScheduleHelperText => IsDailyScheduleLoading
        ? "Loading the Daily review schedule for this account…"
        : IsDailyScheduleSaving
            ? "Saving the Daily review schedule…"
            : !IsDailyScheduleEnabled
                ? "Off. No scheduled scan runs for this account."
                : $"Runs once daily at {_dailyScheduleSettings.Time.ToString("h:mm tt", System.Globalization.CultureInfo.CurrentCulture)}. At this time the app connects, moves senders you already approved, and leaves the rest for Review.";

    /// <summary>
    /// Plain counters with change notification only for themselves.
    /// </summary>
    public int ScannedCount
    {
        get => _scannedCount;
        private set => SetProperty(ref _scannedCount, value);
    }

    public int ProposedCount
    {
        get => _proposedCount;
        private set => SetProperty(ref _proposedCount, value);
    }

    /// <summary>
    /// Optional callback that can be supplied from outside, returning a list of strings. It is null
    /// until assigned, so callers must check for null.
    /// </summary>
    public Func<IReadOnlyList<string>>? OwnEmailAddressesProvider { get; set; }

    /// <summary>
    /// Optional callback taking a string and a list of strings and returning a list of strings. It
    /// is null until assigned.
    /// </summary>
    public Func<string, IReadOnlyList<string>, IReadOnlyList<string>>? SelectEmptyLegacyFoldersForRemoval { get; set; }

    /// <summary>
    /// Computed from IsBusy. The State setter raises this name whenever the page state changes.
    /// </summary>
    public bool CanConfigureOtherFolders => !IsBusy;

    /// <summary>
    /// Writes made while busy are discarded without storing the value or raising a notification.
    /// </summary>
    public bool IncludeOtherFolders
    {
        get => _includeOtherFolders;
        set
        {
            if (!IsBusy) SetProperty(ref _includeOtherFolders, value);
        }
    }

    public int ProtectedCount
    {
        get => _protectedCount;
        private set => SetProperty(ref _protectedCount, value);
    }

    public int JunkSkippedCount
    {
        get => _junkSkippedCount;
        private set => SetProperty(ref _junkSkippedCount, value);
    }

    public int CurrentDayProtectedCount
    {
        get => _currentDayProtectedCount;
        private set => SetProperty(ref _currentDayProtectedCount, value);
    }

    /// <summary>
    /// Completed and total each re-announce the percent, the summary and the detail text, since all
    /// three are computed from both values.
    /// </summary>
    public int OperationCompleted
    {
        get => _operationCompleted;
        private set
        {
            if (!SetProperty(ref _operationCompleted, value)) return;
            OnPropertyChanged(nameof(OperationProgressPercent));
            OnPropertyChanged(nameof(OperationProgressSummary));
            OnPropertyChanged(nameof(ProgressDetail));
        }
    }

    public int OperationTotal
    {
        get => _operationTotal;
        private set
        {
            if (!SetProperty(ref _operationTotal, value)) return;
            OnPropertyChanged(nameof(OperationProgressPercent));
            OnPropertyChanged(nameof(OperationProgressSummary));
            OnPropertyChanged(nameof(ProgressDetail));
        }
    }

    /// <summary>
    /// A total of zero or less yields 0, which avoids a division by zero. Otherwise the ratio is
    /// clamped to the 0 to 100 range. For example, 30 of 120 gives 25, and 130 of 120 gives 100.
    /// </summary>
    public double OperationProgressPercent =>
        OperationTotal <= 0 ? 0 : Math.Clamp((OperationCompleted * 100.0) / OperationTotal, 0, 100);

    /// <summary>
    /// The displayed completed count is capped at the total, so 130 of 120 reads "120 of 120". N0
    /// adds group separators, so 1500 of 2000 reads "1,500 of 2,000" under an English culture.
    /// </summary>
    public string OperationProgressSummary =>
        OperationTotal <= 0
            ? "Preparing"
            : $"{Math.Min(OperationCompleted, OperationTotal):N0} of {OperationTotal:N0}";

    /// <summary>
    /// Maps the scan phase to an upper-case label. Any phase not listed, including the default,
    /// falls through to the preparing label.
    /// </summary>
    public string PhasePosition => ScanPhase switch
    {
        OrganizationScanPhase.SenderProtection => "SENDER PROTECTION",
        OrganizationScanPhase.InboxClassification => "INBOX CLASSIFICATION",
        OrganizationScanPhase.KeywordRules => "KEYWORD RULE CHECKS",
        _ => "PREPARING REVIEW"
    };

    /// <summary>
    /// Uses the same phase mapping as PhasePosition, with sentence-case headings. Unlisted phases
    /// again show the preparing text.
    /// </summary>
    public string ProgressHeading => ScanPhase switch
    {
        OrganizationScanPhase.SenderProtection => "Building sender protection",
        OrganizationScanPhase.InboxClassification => "Classifying your inbox",
        OrganizationScanPhase.KeywordRules => "Checking your other received folders",
        _ => "Preparing the Inbox preview"
    };
}
