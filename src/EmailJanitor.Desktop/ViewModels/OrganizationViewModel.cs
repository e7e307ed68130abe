/*
 * A desktop view model for reviewing and organizing mail, split across partial files; this part
 * holds its shared state and the review anomaly advisory. The many fields track scanning, moving,
 * undo, daily schedules, custom folders, content rules and mailbox browsing for one connected
 * account or a combined review. The four advisory properties read a cached result, which is
 * recomputed only in RefreshReviewAnomaly. That method calls EvaluateReviewAnomaly, which turns
 * every review candidate into an evaluator item and hands the list to OrganizationAnomalyEvaluator
 * with lifetime and last-run statistics. Code that changes candidates, selections or destinations
 * must call RefreshReviewAnomaly, or the bound advisory keeps showing the old result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.Views;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    private readonly IOrganizationService _organizationService;
    private readonly OrganizationLearningEngine _learningEngine;
    private readonly ICustomOrganizationFolderStore _customFolderStore;
    private readonly IOrganizationContentRuleStore _contentRuleStore;
    private readonly IOrganizationTrashRuleStore _trashRuleStore;
    private readonly IOrganizationSenderMemoryStore _senderMemoryStore;
    private readonly IOrganizationFirstRunNoticeStore _firstRunNoticeStore;
    private readonly IOrganizationStatisticsStore _statisticsStore;
    private readonly IOrganizationDailyCutoffStore _dailyCutoffStore;
    private readonly IOrganizationDailyScheduleStore _dailyScheduleStore;
    private readonly IWindowsDailyScheduleTaskService _dailyScheduleTaskService;
    private readonly IOrganizationMailboxReader _mailboxReader;
    private readonly LocalUiPreferencesStore _uiPreferencesStore;
    private bool _showDuplicatesOnly;
    private bool _showChangedSinceLastRunOnly;
    private bool _denseReviewRows;
    /// <summary>
    /// Reviews start sorted by the Oldest option until loaded UI preferences replace it.
    /// </summary>
    private string _selectedSortComboKey = OrganizationSortOptions.Oldest;
    private bool _uiPreferencesLoaded;
    private bool _contentRuleLoadFailed;
    private int _customFolderLoadVersion;
    private int _contentRuleLoadVersion;
    private int _statisticsLoadVersion;
    private int _dailyCutoffLoadVersion;
    private int _dailyCutoffSaveVersion;
    private int _dailyScheduleLoadVersion;
    private int _dailyScheduleSaveVersion;
    private ConnectedAccountContext? _account;
    private OrganizationUiState _state;
    private CancellationTokenSource? _operationCancellation;
    private OrganizationScanPhase _scanPhase;
    private bool _isProEnabled;
    private bool _isConfirmationOpen;
    private bool _isCancelReviewConfirmationOpen;
    private bool _isFirstRunNoticeOpen;
    private bool _isSenderMemoryPromptOpen;
    private OrganizationCandidateViewModel? _senderMemoryPromptCandidate;
    private OrganizationRunMessageViewModel? _senderMemoryPromptRunMessage;
    private ProFolderOption? _senderMemoryPromptDestination;
    private bool _continueRefileAfterSenderMemoryPrompt;
    private OrganizationSenderMemory? _pendingPostRunSenderMemory;
    private bool _isBulkSelectionUpdate;
    private bool _isBulkRunSelectionUpdate;
    private bool _isApplyingSenderMemoryToCurrentReview;
    /// <summary>
    /// The starting filter values are the user-visible "all" labels rather than null or an empty
    /// string.
    /// </summary>
    private string _selectedReviewDestinationFilter = "All proposed destinations";
    private string _selectedReviewAccountFilter = "All connected accounts";
    private bool _isCombinedReviewSession;
    private int _scannedCount;
    private int _proposedCount;
    private int _protectedCount;
    private int _junkSkippedCount;
    private int _currentDayProtectedCount;
    private int _operationCompleted;
    private int _operationTotal;
    private int _moveProgress;
    private int _moveProcessed;
    private int _moveTotal;
    private int _moveFailedOrSkipped;
    private int _currentMoveItem;
    private int _movedCount;
    private int _skippedCount;
    private int _billsFifoArchivedCount;
    private bool _currentMoveFailed;
    private bool _isMoveVerificationPhase;
    private bool _isCustomFolderStatusError;
    private bool _isCustomFolderLoading;
    private bool _isCustomFolderSaving;
    private bool _isCustomFolderDeleting;
    private bool _isCustomFolderDeleteConfirmationOpen;
    private ProFolderOption? _pendingCustomFolderDeletion;
    private ProFolderOption? _selectedContentRuleDestination;
    private bool _isContentRuleStatusError;
    private bool _isContentRuleLoading;
    private bool _isContentRuleSaving;
    /// <summary>
    /// It starts as the None summary, so it is never null before the first scan completes.
    /// </summary>
    private OrganizationInboxRemainderSummary _inboxRemainder = OrganizationInboxRemainderSummary.None;
    private OrganizationRunStatistics? _lastCompletedRun;
    private bool _isRunDestinationDrilldownOpen;
    private bool _isPostRunCorrectionBusy;
    private bool _isRefileConfirmationOpen;
    private ProFolderOption? _selectedRefileDestination;
    private bool _isRefileStatusError;
    private bool _isUndoConfirmationOpen;
    private bool _isUndoBusy;
    private bool _isUndoWholeRunRequest;
    private bool _isUndoStatusError;
    private int _undoCompleted;
    private int _undoTotal;
    private bool _isDailyCutoffLoading;
    private bool _isDailyCutoffSaving;
    private bool _isDailyCutoffStatusError;
    private bool _isDailyScheduleEnabled;
    private bool _allowScheduledScanWhileClosed;
    private bool _isDailyScheduleLoading;
    private bool _isDailyScheduleSaving;
    private bool _isDailyScheduleStatusError;
    private bool _isScheduledMovedAuditExpanded;
    private CancellationTokenSource? _mailboxCancellation;
    private bool _isMailboxLoading;
    private bool _isMailboxStatusError;
    private OrganizationMailboxFolderViewModel? _selectedMailboxFolder;
    private OrganizationMailboxFolderViewModel? _loadedMailboxFolder;
    private int _mailboxOffset;
    private CancellationTokenSource? _reviewPreviewCancellation;
    private OrganizationCandidateViewModel? _selectedReviewCandidate;
    private bool _isReviewPreviewLoading;
    private bool _isReviewPreviewStatusError;
    private const int MailboxBrowserPageSize = 50;
    private bool _includeOtherFolders;
    private bool _legacyFolderCleanupAuthorized;
    private bool _hasFinishedScanTotals;
    private OrganizationMailboxScanCounters? _activeMailboxCounters;
    /// <summary>
    /// This is public so other classes can show the same reconnect wording, which tells the user
    /// that nothing has moved yet.
    /// </summary>
    public const string QueuedReconnectNotice = "The connection dropped. Reconnecting and scanning this mailbox again. Nothing has moved.";
    private bool _senderMemorySaveFailed;
    private bool _moveSpamToTrash;
    private bool _isPreparingSpam;
    private int _destinationConflictGeneration;
    private object? _manualOverrideRulesSeen;
    private bool _manualOverrideHooked;
    private int _senderMemorySummaryGeneration;
    private int _senderReputationGeneration;
    private object? _senderRuleCoverageRulesSeen;
    private bool _senderRuleCoverageHooked;
    private object? _uncertainShareRulesSeen;
    private bool _uncertainShareHooked;
    /// <summary>
    /// These four properties only read the cached _reviewAnomaly and never re-evaluate, so they
    /// change only after RefreshReviewAnomaly runs.
    /// </summary>
    public bool HasReviewAnomalyAdvisory => _reviewAnomaly.HasAdvisory;
    public bool IsReviewAnomalyHighRisk => _reviewAnomaly.IsHighRisk;
    public string ReviewAnomalyTitle => _reviewAnomaly.Title;
    public string ReviewAnomalyAdvisory => _reviewAnomaly.Advisory;
    private void RefreshReviewAnomaly()
    {
        // The result is stored before the notifications are raised, so bindings that re-read the
        // properties get the new values.
        _reviewAnomaly = EvaluateReviewAnomaly();
        // The properties are computed and have no setters that raise change events, so without
        // these four calls the UI would keep the previous advisory.
        OnPropertyChanged(nameof(HasReviewAnomalyAdvisory));
        OnPropertyChanged(nameof(IsReviewAnomalyHighRisk));
        OnPropertyChanged(nameof(ReviewAnomalyTitle));
        OnPropertyChanged(nameof(ReviewAnomalyAdvisory));
    }
    /// <summary>
    /// The result is silent when there is no account or no candidates, or when a selected candidate
    /// from another account is present. Otherwise the evaluator decides using every candidate.
    /// </summary>
    private OrganizationAnomalyResult EvaluateReviewAnomaly()
    {
        ConnectedAccountContext? currentAccount = Account;
        // An empty review returns Silent without calling the evaluator, so an advisory never
        // appears for zero candidates.
        if (currentAccount is null || Candidates.Count == 0)
        {
            return OrganizationAnomalyResult.Silent;
        }

        // The capacity is preset to the candidate count because at most one item is added per
        // candidate.
        List<OrganizationAnomalyItem> items = new(Candidates.Count);
        foreach (OrganizationCandidateViewModel candidate in Candidates)
        {
            // Each item uses the destination the user currently has selected (its display name and
            // trash flag) and the current check state, so the evaluator sees the user's edits, not
            // only the original proposal.
            OrganizationAnomalyItem item = OrganizationAnomalyEvaluator.CreateItem(
                candidate.Candidate,
                candidate.SelectedDestination.DisplayName,
                candidate.SelectedDestination.IsTrash,
                candidate.IsSelected);
            // One selected, unprotected candidate from a different account silences the whole
            // review, even if other candidates would raise an advisory. For example, with the
            // current account A and candidates from A, then B (selected), then A, the loop returns
            // Silent at the second candidate and never looks at the third. The ordinal comparison
            // means account ids that differ only in case count as different accounts.
            if (item.IsSelected
                && !item.IsProtected
                && !string.Equals(candidate.SourceAccountId, currentAccount.AccountId, StringComparison.Ordinal))
            {
                return OrganizationAnomalyResult.Silent;
            }

            items.Add(item);
        }

        // The full item list, including unselected and protected items, goes to the evaluator with
        // the lifetime statistics and the last completed run. The last completed run is null until
        // a run has been recorded.
        return OrganizationAnomalyEvaluator.Evaluate(
            items,
            _lifetimeStatistics,
            _lastCompletedRun);
    }
    public event EventHandler? FirstRunNoticeDismissed;
    /// <summary>
    /// This optional callback takes a string and returns whether it succeeded. It is null until
    /// something assigns it.
    /// </summary>
    public Func<string, Task<bool>>? ReviewAccountActivatorAsync { get; set; }
}
