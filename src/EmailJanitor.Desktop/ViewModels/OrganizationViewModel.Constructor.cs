/*
 * Builds the organization screen's view model. The constructor stores the ten required stores and
 * services, throwing if any is null, and keeps the three optional collaborators as given. It then
 * creates every observable collection the UI binds to, builds the folder-empty child view model
 * and routes its open and busy changes back into this model's dialog and busy notifications. Last,
 * it creates each command with its enable predicate. The fields start as Silent, Empty or
 * completed-task values, so bindings and awaits work before any load has run.
 * RunInteractiveScanAsync waits for the pending settings loads and then starts a scan that applies
 * user content rules.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.Sorting;
using EmailJanitor.Imap;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Starts as Silent so the review screen shows no anomaly note until a scan produces one.
    /// </summary>
    private OrganizationAnomalyResult _reviewAnomaly = OrganizationAnomalyResult.Silent;
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any learning write has been
    /// queued returns at once instead of hitting null.
    /// </summary>
    private Task _learningWrites = Task.CompletedTask;
    /// <summary>
    /// Maps a candidate id to its OrganizationCandidate.
    /// </summary>
    private readonly Dictionary<Guid, OrganizationCandidate> _learningCandidateContext = new();
    /// <summary>
    /// Each grid gets its own sort state, so sorting review candidates never reorders content
    /// rules, custom folders or moved history, and the reverse.
    /// </summary>
    private readonly MultiColumnSortState _reviewSortState = new();
    private readonly MultiColumnSortState _contentRulesSortState = new();
    private readonly MultiColumnSortState _customFoldersSortState = new();
    private readonly MultiColumnSortState _movedHistorySortState = new();
    private string _newPresetName = string.Empty;
    private string _reviewExportStatus = string.Empty;
    /// <summary>
    /// Get-only and created inline, so bindings always see the same collection instance. Its
    /// contents are replaced, never the collection itself.
    /// </summary>
    public ObservableCollection<OrganizationMailboxScanCounters> MailboxScanCounters { get; } = new();
    /// <summary>
    /// Like the other review result fields below, this starts at its Silent sentinel, so each note
    /// stays hidden until a scan supplies a real result. Plan coverage is the exception and starts
    /// at Empty.
    /// </summary>
    private OrganizationDestinationMixResult _reviewDestinationMix = OrganizationDestinationMixResult.Silent;
    private OrganizationHighVolumeResult _reviewHighVolume = OrganizationHighVolumeResult.Silent;
    private OrganizationLowConfidenceBatch _reviewLowConfidence = OrganizationLowConfidenceBatch.Silent;
    private OrganizationManualOverrideResult _reviewManualOverride = OrganizationManualOverrideResult.Silent;
    private OrganizationPlanCoverageResult _reviewPlanCoverage = OrganizationPlanCoverageResult.Empty;
    private OrganizationProtectedNoteResult _reviewProtectedNote = OrganizationProtectedNoteResult.Silent;
    private OrganizationSenderMemorySummaryResult _reviewSenderMemorySummary = OrganizationSenderMemorySummaryResult.Silent;
    /// <summary>
    /// Uses reference equality, so two candidate view models that compare equal by value still get
    /// separate entries, and a key's hash does not depend on any state that changes while it sits
    /// in the map.
    /// </summary>
    private Dictionary<OrganizationCandidateViewModel, string> _savedSenderRuleFolders =
        new(ReferenceEqualityComparer.Instance);
    private OrganizationSenderRuleCoverageResult _reviewSenderRuleCoverage = OrganizationSenderRuleCoverageResult.Silent;
    /// <summary>
    /// Computed once at construction. ToArray takes a snapshot of the display names in the same
    /// order as ReviewSortColumns.OrganizationReview, so a combo index lines up with the column at
    /// that index.
    /// </summary>
    public IReadOnlyList<string> ReviewSortComboOptions { get; } =
        ReviewSortColumns.OrganizationReview.Select(static column => column.DisplayName).ToArray();
    public ObservableCollection<ReviewSortFilterPreset> ReviewPresets { get; } = new();
    private OrganizationTrashNoteResult _reviewTrashNote = OrganizationTrashNoteResult.Silent;
    private OrganizationUncertainShareNoteResult _reviewUncertainShareNote = OrganizationUncertainShareNoteResult.Silent;

    /// <summary>
    /// The ten leading parameters are required and checked below. mailboxReader, learningEngine and
    /// uiPreferencesStore may be omitted and default to null.
    /// </summary>
    public OrganizationViewModel(
        IOrganizationService organizationService,
        ICustomOrganizationFolderStore customFolderStore,
        IOrganizationContentRuleStore contentRuleStore,
        IOrganizationTrashRuleStore trashRuleStore,
        IOrganizationSenderMemoryStore senderMemoryStore,
        IOrganizationFirstRunNoticeStore firstRunNoticeStore,
        IOrganizationStatisticsStore statisticsStore,
        IOrganizationDailyCutoffStore dailyCutoffStore,
        IOrganizationDailyScheduleStore dailyScheduleStore,
        IWindowsDailyScheduleTaskService dailyScheduleTaskService,
        IOrganizationMailboxReader? mailboxReader = null,
        OrganizationLearningEngine? learningEngine = null,
        LocalUiPreferencesStore? uiPreferencesStore = null)
    {
        // Stored without a null check. A null learning engine is allowed.
        _learningEngine = learningEngine;
        // When no preferences store is supplied, a LocalUiPreferencesStore constructed with a null
        // argument is used, so _uiPreferencesStore itself is never null.
        _uiPreferencesStore = uiPreferencesStore ?? new LocalUiPreferencesStore(null);
        _organizationService = organizationService ?? throw new ArgumentNullException(nameof(organizationService));
        _customFolderStore = customFolderStore ?? throw new ArgumentNullException(nameof(customFolderStore));
        _contentRuleStore = contentRuleStore ?? throw new ArgumentNullException(nameof(contentRuleStore));
        _trashRuleStore = trashRuleStore ?? throw new ArgumentNullException(nameof(trashRuleStore));
        _senderMemoryStore = senderMemoryStore ?? throw new ArgumentNullException(nameof(senderMemoryStore));
        _firstRunNoticeStore = firstRunNoticeStore ?? throw new ArgumentNullException(nameof(firstRunNoticeStore));
        _statisticsStore = statisticsStore ?? throw new ArgumentNullException(nameof(statisticsStore));
        _dailyCutoffStore = dailyCutoffStore ?? throw new ArgumentNullException(nameof(dailyCutoffStore));
        _dailyScheduleStore = dailyScheduleStore ?? throw new ArgumentNullException(nameof(dailyScheduleStore));
        _dailyScheduleTaskService = dailyScheduleTaskService ?? throw new ArgumentNullException(nameof(dailyScheduleTaskService));
        // Stored as given. It may remain null when no mailbox reader is supplied.
        _mailboxReader = mailboxReader;
        // The collections are created before the commands below, because several enable predicates
        // read them, such as Candidates.Count and VisibleReviewCandidates.Count.
        Candidates = new ObservableCollection<OrganizationCandidateViewModel>();
        VisibleReviewCandidates = new ObservableCollection<OrganizationCandidateViewModel>();
        ReviewDestinationFilters = new ObservableCollection<ReviewDestinationFilterChipViewModel>();
        ReviewAccountFilters = new ObservableCollection<ReviewAccountFilterChipViewModel>();
        ContentRules = new ObservableCollection<OrganizationContentRuleViewModel>();
        RunDestinationStatistics = new ObservableCollection<OrganizationRunDestinationCardViewModel>();
        SelectedRunDestinationMessages = new ObservableCollection<OrganizationRunMessageViewModel>();
        InboxRemainderMessages = new ObservableCollection<OrganizationInboxRemainderMessageViewModel>();
        ProposedInboxRemainder = new ObservableCollection<OrganizationProposedInboxMessage>();
        RefileDestinationOptions = new ObservableCollection<ProFolderOption>();
        LifetimeDestinationStatistics = new ObservableCollection<OrganizationDestinationStatisticViewModel>();
        ScheduledMovedMessages = new ObservableCollection<ScheduledMovedMessageAuditViewModel>();
        MailboxFolders = new ObservableCollection<OrganizationMailboxFolderViewModel>();
        MailboxMessages = new ObservableCollection<OrganizationMailboxMessageViewModel>();
        // Seeded from ProFolderOption.LockedDefaults, so destination choices exist before any
        // custom folders load.
        DestinationOptions = new ObservableCollection<ProFolderOption>(ProFolderOption.LockedDefaults);
        // The as-cast passes null when the organization service does not implement
        // IOrganizationFolderEmptyService. _lifetime is a field initializer, so it has already run
        // and its token is valid here.
        FolderEmpty = new FolderEmptyViewModel(
            organizationService as IOrganizationFolderEmptyService,
            _lifetime.Token);
        // The command needs no open dialog, no busy state and no active review. A null
        // CanOpenProvider counts as allowed through the "?? true" fallback.
        OpenFolderEmptyCommand = new RelayCommand(
            () => FolderEmpty.Open(AccountEmail),
            () => FolderEmpty.IsAvailable && IsAvailable && !IsBusy && !IsReview
                  && !IsAnyDialogOpen && (FolderEmpty.CanOpenProvider?.Invoke() ?? true));
        // Only IsOpen and IsBusy changes are forwarded. Any other property change on the child is
        // ignored.
        FolderEmpty.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(FolderEmptyViewModel.IsOpen)
                or nameof(FolderEmptyViewModel.IsBusy))
            {
                // The outer dialog, busy and folder-configuration properties and all command
                // predicates are re-raised, so anything bound to them is re-evaluated when the
                // folder-empty dialog opens, closes or starts work.
                OnPropertyChanged(nameof(IsAnyDialogOpen));
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanConfigureOtherFolders));
                RefreshCommands();
            }
        };
        // Uses the same CanScan predicate that CanStartInteractiveScan exposes, so the button and
        // the programmatic entry agree.
        ScanCommand = new AsyncCommand(RequestScanAsync, CanScan);
        ContinueFirstRunOrganizationCommand = new AsyncCommand(ContinueFirstRunOrganizationAsync, CanContinueFirstRunOrganization);
        DismissFirstRunOrganizationCommand = new RelayCommand(DismissFirstRunOrganization, () => IsFirstRunNoticeOpen && !IsBusy);
        CancelOperationCommand = new RelayCommand(CancelOperation, () => IsBusy);
        RequestOrganizeCommand = new RelayCommand(RequestOrganize, CanRequestOrganize);
        ConfirmOrganizeCommand = new AsyncCommand(ConfirmOrganizeAsync, CanConfirmOrganize);
        CancelConfirmationCommand = new RelayCommand(CancelConfirmation, () => IsConfirmationOpen && !IsBusy);
        RememberSenderDestinationCommand = new RelayCommand(RememberSenderDestination, CanAnswerSenderMemoryPrompt);
        KeepSenderCorrectionOneTimeCommand = new RelayCommand(KeepSenderCorrectionOneTime, CanAnswerSenderMemoryPrompt);
        CancelSenderMemoryPromptCommand = new RelayCommand(CancelSenderMemoryPrompt, () => IsSenderMemoryPromptOpen && !IsBusy);
        // Cancelling a review takes two steps. This command only opens the confirmation, and
        // ConfirmCancelReview or KeepReview then resolves it while that confirmation is open.
        CancelReviewCommand = new RelayCommand(RequestCancelReview, () => IsReview && !IsBusy);
        ConfirmCancelReviewCommand = new RelayCommand(ConfirmCancelReview, () => IsCancelReviewConfirmationOpen && !IsBusy);
        KeepReviewCommand = new RelayCommand(KeepReview, () => IsCancelReviewConfirmationOpen && !IsBusy);
        SearchReviewCommand = new RelayCommand(RefreshReviewDestinationFilter, null);
        // Also enabled when the filter shows nothing but some rows are selected. This lets the
        // current selection be narrowed to the empty shown set.
        SelectOnlyShownCommand = new RelayCommand(SelectOnlyShown, () => IsReview && !IsBusy && (VisibleReviewCandidates.Count > 0 || SelectedCount > 0));
        // Only clears ReviewSearchText. Any refiltering comes from that property's setter.
        ClearReviewSearchCommand = new RelayCommand(() => ReviewSearchText = string.Empty, null);
        // Creates the review sort commands defined in another part of this class. The sort state
        // fields above already exist because they are field initializers.
        InitializeReviewSortingCommands();
        SelectAllCommand = new RelayCommand(SelectAll, () => IsReview && Candidates.Count > 0);
        ClearSelectionCommand = new RelayCommand(ClearSelection, () => IsReview && SelectedCount > 0);
        SelectReviewDestinationFilterCommand = new RelayCommand<ReviewDestinationFilterChipViewModel>(SelectReviewDestinationFilter, _ => IsReview && !IsBusy);
        SelectReviewAccountFilterCommand = new RelayCommand<ReviewAccountFilterChipViewModel>(SelectReviewAccountFilter, _ => IsReview && !IsBusy);
        ClearReviewPreviewCommand = new RelayCommand(ClearReviewPreview, () => SelectedReviewCandidate is not null);
        RunAnotherScanCommand = new RelayCommand(ResetForAnotherScan, () => !IsBusy);
        // Leaving the drilldown is blocked while a refile or undo confirmation is pending, so
        // those dialogs cannot lose the destination context they were opened from.
        BackToCompletionSummaryCommand = new RelayCommand(CloseRunDestinationDrilldown, () => IsRunDestinationDrilldownOpen && !IsBusy && !IsRefileConfirmationOpen && !IsUndoConfirmationOpen);
        SelectAllRunMessagesCommand = new RelayCommand(SelectAllRunMessages, CanSelectAllRunMessages);
        ClearRunMessageSelectionCommand = new RelayCommand(ClearRunMessageSelection, CanClearRunMessageSelection);
        RequestRefileCommand = new RelayCommand(RequestRefile, CanRequestRefile);
        ConfirmRefileCommand = new AsyncCommand(ConfirmRefileAsync, CanConfirmRefile);
        // Gated on IsPostRunCorrectionBusy rather than IsBusy, so a refile confirmation can be
        // cancelled unless a correction is actually running. Undo and custom-folder removal below
        // follow the same pattern with their own busy flags.
        CancelRefileConfirmationCommand = new RelayCommand(CancelRefileConfirmation, () => IsRefileConfirmationOpen && !IsPostRunCorrectionBusy);
        RequestUndoSelectedCommand = new RelayCommand(RequestUndoSelected, CanRequestUndoSelected);
        RequestUndoLastRunCommand = new RelayCommand(RequestUndoLastRun, CanRequestUndoLastRun);
        ConfirmUndoCommand = new AsyncCommand(ConfirmUndoAsync, CanConfirmUndo);
        CancelUndoConfirmationCommand = new RelayCommand(CancelUndoConfirmation, () => IsUndoConfirmationOpen && !IsUndoBusy);
        AddCustomFolderCommand = new AsyncCommand(AddCustomFolderAsync, CanAddCustomFolder);
        RequestRemoveCustomFolderCommand = new RelayCommand<ProFolderOption>(RequestRemoveCustomFolder, CanRequestRemoveCustomFolder);
        ConfirmRemoveCustomFolderCommand = new AsyncCommand(ConfirmRemoveCustomFolderAsync, CanConfirmRemoveCustomFolder);
        CancelRemoveCustomFolderCommand = new RelayCommand(CancelRemoveCustomFolder, () => IsCustomFolderDeleteConfirmationOpen && !IsCustomFolderDeleting);
        AddContentRuleCommand = new AsyncCommand(AddContentRuleAsync, CanAddContentRule);
        RemoveContentRuleCommand = new AsyncCommand<OrganizationContentRuleViewModel>(RemoveContentRuleAsync, CanRemoveContentRule);
        SaveDailyCutoffCommand = new AsyncCommand(SaveDailyCutoffAsync, CanSaveDailyCutoff);
        SaveDailyScheduleCommand = new AsyncCommand(SaveDailyScheduleAsync, CanSaveDailySchedule);
        ToggleScheduledMovedAuditCommand = new RelayCommand(ToggleScheduledMovedAudit, () => HasScheduledMovedMessages && !IsBusy);
        RefreshMailboxCommand = new AsyncCommand(RefreshMailboxAsync, CanRefreshMailbox);
        OpenMailboxFolderCommand = new AsyncCommand(OpenSelectedMailboxFolderAsync, CanOpenSelectedMailboxFolder);
        LoadMoreMailboxMessagesCommand = new AsyncCommand(LoadMoreMailboxMessagesAsync, CanLoadMoreMailboxMessages);
    }

    /// <summary>
    /// Every load and save task field starts completed, so awaiting one before its operation has
    /// started, as RunInteractiveScanAsync does, returns immediately.
    /// </summary>
    private Task _customFolderLoadTask = Task.CompletedTask;
    private Task _customFolderMutationTask = Task.CompletedTask;
    private Task _contentRuleLoadTask = Task.CompletedTask;
    private Task _contentRuleMutationTask = Task.CompletedTask;
    private Task _statisticsLoadTask = Task.CompletedTask;
    private Task _dailyCutoffLoadTask = Task.CompletedTask;
    private Task _dailyCutoffSaveTask = Task.CompletedTask;
    private Task _dailyScheduleLoadTask = Task.CompletedTask;
    private Task _dailyScheduleSaveTask = Task.CompletedTask;
    private string _scanProgressDetail = string.Empty;
    /// <summary>
    /// Keys are compared ignoring case, so keys that differ only in letter case count as the same
    /// entry.
    /// </summary>
    private readonly HashSet<string> _firstRunNoticeShownThisSession = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are compared ordinally and case-sensitively, unlike the session notice set above.
    /// </summary>
    private readonly Dictionary<string, bool> _senderMemoryConsentByMemoryKey = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, OrganizationSenderMemory> _senderMemoryOptInsByCandidateId = new();
    private readonly Dictionary<string, string> _reviewAccountDisplayNames = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<OrganizationReviewSnapshot> _inboxPreviewSnapshots = Array.Empty<OrganizationReviewSnapshot>();
    /// <summary>
    /// Its token is handed to FolderEmpty in the constructor, which lets one cancellation reach
    /// that child view model.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private string _reviewSearchText = string.Empty;
    /// <summary>
    /// Default status texts are shown until the first move or scan progress update replaces them.
    /// </summary>
    private string _currentMoveStatus = "Preparing confirmed messages";
    private string _currentMoveSender = string.Empty;
    private string _currentMoveSubject = string.Empty;
    private string _currentMoveDestination = string.Empty;
    private string _progressStage = "Preparing organization scan";
    private string _errorTitle = string.Empty;
    private string _errorDetail = string.Empty;
    private string _reviewNotice = string.Empty;
    private string _newCustomFolderName = string.Empty;
    private string _customFolderStatus = string.Empty;
    private string _newContentRuleTerms = string.Empty;
    private string _contentRuleStatus = string.Empty;
    /// <summary>
    /// Counts are looked up by destination name, ignoring case.
    /// </summary>
    private IReadOnlyDictionary<string, int> _completionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private OrganizationLifetimeStatistics _lifetimeStatistics = OrganizationLifetimeStatistics.Empty;
    private string _statisticsStatus = string.Empty;
    /// <summary>
    /// Destination keys ignore case, matching _completionCounts, so the same destination spelled in
    /// different case finds the same message list.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<OrganizationRunMessageViewModel>> _runDestinationMessages = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedRunDestination = string.Empty;
    private string _refileStatus = string.Empty;
    private readonly Dictionary<Guid, OrganizationUndoRestoreTarget> _undoRestoreTargets = new();
    private readonly HashSet<Guid> _pendingUndoCandidateIds = new();
    private string _undoStatus = string.Empty;
    /// <summary>
    /// The cutoff and its hour, minute and meridiem texts all derive from DefaultDailyCutoff, so
    /// the input boxes agree with the stored value before the saved cutoff loads.
    /// </summary>
    private TimeOnly _dailyCutoff = OrganizationScanOptions.DefaultDailyCutoff;
    private string _dailyCutoffHourText = CurrentDayCutoffTimeInput.GetHourText(OrganizationScanOptions.DefaultDailyCutoff);
    private string _dailyCutoffMinuteText = CurrentDayCutoffTimeInput.GetMinuteText(OrganizationScanOptions.DefaultDailyCutoff);
    private string _dailyCutoffMeridiem = CurrentDayCutoffTimeInput.GetMeridiem(OrganizationScanOptions.DefaultDailyCutoff);
    private string _dailyCutoffStatus = string.Empty;
    /// <summary>
    /// The schedule texts are derived from Default.Time in the same way, keeping the time inputs
    /// consistent with _dailyScheduleSettings until a load replaces them.
    /// </summary>
    private OrganizationDailyScheduleSettings _dailyScheduleSettings = OrganizationDailyScheduleSettings.Default;
    private string _dailyScheduleHourText = DailyScheduleTimeInput.GetHourText(OrganizationDailyScheduleSettings.Default.Time);
    private string _dailyScheduleMinuteText = DailyScheduleTimeInput.GetMinuteText(OrganizationDailyScheduleSettings.Default.Time);
    private string _dailyScheduleMeridiem = DailyScheduleTimeInput.GetMeridiem(OrganizationDailyScheduleSettings.Default.Time);
    private string _dailyScheduleStatus = string.Empty;
    private string _mailboxStatus = string.Empty;
    private string _reviewPreviewBody = string.Empty;
    private string _reviewPreviewStatus = string.Empty;
    private IReadOnlyList<OrganizationContentRule> _interactiveRunContentRules = Array.Empty<OrganizationContentRule>();

    public ObservableCollection<OrganizationCandidateViewModel> Candidates { get; }
    public ObservableCollection<OrganizationCandidateViewModel> VisibleReviewCandidates { get; }
    public ObservableCollection<ReviewDestinationFilterChipViewModel> ReviewDestinationFilters { get; }
    public ObservableCollection<ReviewAccountFilterChipViewModel> ReviewAccountFilters { get; }
    public ObservableCollection<OrganizationContentRuleViewModel> ContentRules { get; }
    public ObservableCollection<ProFolderOption> DestinationOptions { get; }
    public ObservableCollection<OrganizationRunDestinationCardViewModel> RunDestinationStatistics { get; }
    public ObservableCollection<OrganizationRunMessageViewModel> SelectedRunDestinationMessages { get; }
    public ObservableCollection<OrganizationInboxRemainderMessageViewModel> InboxRemainderMessages { get; }
    public ObservableCollection<OrganizationProposedInboxMessage> ProposedInboxRemainder { get; }
    /// <summary>
    /// This has three outcomes. With no snapshots it reports unavailable. If any snapshot has a
    /// null InboxRemainder or incomplete details, the "!= true" test catches both, and it reports
    /// incomplete with the verified count. Otherwise it reports the expected count. For example, 2
    /// snapshots with one null remainder and 1234 proposed messages gives "incomplete (1,234
    /// verified)" under a culture that uses comma grouping.
    /// </summary>
    public string ProposedInboxHeadline =>
        _inboxPreviewSnapshots.Count == 0
            ? "Inbox remainder preview · unavailable"
            : _inboxPreviewSnapshots.Any(snapshot => snapshot.InboxRemainder?.HasCompleteMessageDetails != true)
                ? $"Inbox remainder preview · incomplete ({ProposedInboxRemainder.Count:N0} verified)"
                : $"Expected to stay in Inbox · {ProposedInboxRemainder.Count:N0}";
    /// <summary>
    /// Uses the same three-way test as ProposedInboxHeadline, so the detail text always matches the
    /// headline's state.
    /// </summary>
    public string ProposedInboxDetail =>
        _inboxPreviewSnapshots.Count == 0
            ? "No verified scan preview is available. Scan again to rebuild the proposal; nothing moves without confirmation."
            : _inboxPreviewSnapshots.Any(snapshot => snapshot.InboxRemainder?.HasCompleteMessageDetails != true)
                ? "Some mailbox details could not be verified. This preview is incomplete; nothing has moved."
                : "Based on this scan and your current selections. Nothing moves until you confirm. New arrivals may change the final result.";
    public ObservableCollection<ProFolderOption> RefileDestinationOptions { get; }
    public ObservableCollection<OrganizationDestinationStatisticViewModel> LifetimeDestinationStatistics { get; }
    public ObservableCollection<ScheduledMovedMessageAuditViewModel> ScheduledMovedMessages { get; }
    public ObservableCollection<OrganizationMailboxFolderViewModel> MailboxFolders { get; }
    public ObservableCollection<OrganizationMailboxMessageViewModel> MailboxMessages { get; }
    public FolderEmptyViewModel FolderEmpty { get; }
    public RelayCommand OpenFolderEmptyCommand { get; }
    /// <summary>
    /// Returns the DestinationOptions instance itself, so any change to one is visible through the
    /// other.
    /// </summary>
    public ObservableCollection<ProFolderOption> FolderVocabulary => DestinationOptions;
    public AsyncCommand ScanCommand { get; }

    /// <summary>
    /// Exposes the scan command's predicate to callers that start scans without the command.
    /// </summary>
    public bool CanStartInteractiveScan => CanScan();

    /// <summary>
    /// deferConnectionFailure is passed through unchanged to ScanAsync.
    /// </summary>
    public async Task RunInteractiveScanAsync(bool deferConnectionFailure = false)
    {
        try
        {
            // Waits for all four settings loads, so the scan uses loaded custom folders, content
            // rules, cutoff and schedule. WhenAll waits for every task even if one faults.
            // ConfigureAwait(true) resumes on the captured context, since the code after it
            // touches view model state.
            await Task.WhenAll(
                    _customFolderLoadTask,
                    _contentRuleLoadTask,
                    _dailyCutoffLoadTask,
                    _dailyScheduleLoadTask)
                .ConfigureAwait(true);
        }
        catch
        {
        }

        // Because && binds tighter than ||, this reads CanScan() || (PreserveQueuedScanScreen &&
        // IsAvailable && IsScanning). A queued scan whose screen is already showing as scanning
        // may therefore proceed even when CanScan() returns false.
        if (CanScan() || PreserveQueuedScanScreen && IsAvailable && IsScanning)
            await ScanAsync(applyUserContentRules: true, deferConnectionFailure).ConfigureAwait(true);
    }
    /// <summary>
    /// Every command property is get-only and assigned exactly once in the constructor above.
    /// </summary>
    public AsyncCommand ContinueFirstRunOrganizationCommand { get; }
    public RelayCommand DismissFirstRunOrganizationCommand { get; }
    public RelayCommand CancelOperationCommand { get; }
    public RelayCommand RequestOrganizeCommand { get; }
    public AsyncCommand ConfirmOrganizeCommand { get; }
    public RelayCommand CancelConfirmationCommand { get; }
    public RelayCommand RememberSenderDestinationCommand { get; }
    public RelayCommand KeepSenderCorrectionOneTimeCommand { get; }
    public RelayCommand CancelSenderMemoryPromptCommand { get; }
    public RelayCommand CancelReviewCommand { get; }
    public RelayCommand ConfirmCancelReviewCommand { get; }
    public RelayCommand KeepReviewCommand { get; }
    public RelayCommand SearchReviewCommand { get; }
    public RelayCommand SelectOnlyShownCommand { get; }
    public RelayCommand ClearReviewSearchCommand { get; }
    public RelayCommand SelectAllCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public RelayCommand<ReviewDestinationFilterChipViewModel> SelectReviewDestinationFilterCommand { get; }
    public RelayCommand<ReviewAccountFilterChipViewModel> SelectReviewAccountFilterCommand { get; }
    public RelayCommand ClearReviewPreviewCommand { get; }
    public RelayCommand RunAnotherScanCommand { get; }
}
