/*
 * Drives a mail-cleaning screen through the states Ready, Scanning, Review, Empty, Moving,
 * Completed and Error, and exposes bindable counts, texts and commands for each state. A scan asks
 * the cleaning service for candidates and drops senders excluded on this PC. The remaining
 * candidates are shown newest first for review. A confirmed move sends only the selected
 * candidates to the service, and the result is checked against the request before the screen
 * reports success. Review rows are a filtered, searched and sorted copy of Candidates, rebuilt by
 * one refresh routine. Sort order, row density and presets are loaded from local preferences once
 * and written back after each change.
 */
using System.Collections.ObjectModel;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.Sorting;
using System.Windows.Threading;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class BasicCleanViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Sort keys for review columns, looked up case-insensitively. Selected rows map to 0 so they
    /// lead an ascending sort. From joins name and address with a NUL character, so rows with equal
    /// names are then ordered by address. A missing date becomes DateTimeOffset.MinValue, so
    /// undated rows sort as the oldest.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<BasicJunkCandidateViewModel, IComparable?>> BasicReviewSortKeys =
        new Dictionary<string, Func<BasicJunkCandidateViewModel, IComparable?>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Selected"] = c => c.IsSelected ? 0 : 1,
            ["From"] = c => c.SenderName + "\0" + c.SenderAddress,
            ["Subject"] = c => c.Subject,
            ["Date"] = c => c.ReceivedAt ?? DateTimeOffset.MinValue,
            ["Category"] = c => c.CategoryDisplay,
        };

    private readonly IBasicCleaningService _cleaningService;
    /// <summary>
    /// Parent token for every operation and preference or exclusion load; cancelling it in
    /// DisposeAsync also cancels any linked operation token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly LocalUiPreferencesStore _uiPreferencesStore;
    private readonly LocalJunkSenderExclusionStore _junkExclusionStore;
    private ConnectedAccountContext? _account;
    private BasicCleanUiState _state;
    /// <summary>
    /// Per-operation token source, linked to _lifetime, created at the start of a scan or move and
    /// disposed and nulled in its finally block; it is null while idle, so CancelOperation does
    /// nothing then.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private bool _advertisingPromotions = true;
    private bool _newsletters = true;
    private bool _socialNotifications = true;
    private bool _marketingBulk = true;
    private bool _isConfirmationOpen;
    /// <summary>
    /// While true, OnSelectionChanged returns at once, so bulk selection changes raise one round of
    /// notifications instead of one per row.
    /// </summary>
    private bool _isBulkSelectionUpdate;
    private int _scannedCount;
    private int _foundCount;
    private int _protectedCount;
    private int _operationProgressCompleted;
    private int _operationProgressTotal;
    private int _moveProgress;
    private int _moveTotal;
    private int _movedCount;
    private int _skippedCount;
    private int _keptCount;
    private BasicScanPhase _scanPhase;
    private string _progressStage = "Preparing your scan";
    private string _errorTitle = string.Empty;
    private string _errorDetail = string.Empty;
    private string _reviewNotice = string.Empty;
    private readonly MultiColumnSortState _reviewSortState = new();
    private string _reviewSearchText = string.Empty;
    private bool _showDuplicatesOnly;
    private bool _denseReviewRows;
    private string? _selectedSortComboKey;
    private string _reviewExportStatus = string.Empty;
    private string _newPresetName = string.Empty;
    /// <summary>
    /// Set once the first preference load finishes, even if it fails; until then
    /// PersistUiPreferencesAsync writes nothing, so early changes cannot overwrite stored settings
    /// that have not been read yet.
    /// </summary>
    private bool _uiPreferencesLoaded;
    /// <summary>
    /// Normalized sender addresses hidden from scan results. The set is replaced on every scan load
    /// and added to when a sender is excluded.
    /// </summary>
    private HashSet<string> _excludedSenders = new(StringComparer.OrdinalIgnoreCase);
    private BasicJunkCandidateViewModel? _selectedVisibleCandidate;

    public ObservableCollection<ReviewSortFilterPreset> ReviewPresets { get; } = new();

    /// <summary>
    /// Only the cleaning service is required; the two stores fall back to default instances when
    /// none are passed. The review sorting commands are built last, in
    /// InitializeBasicReviewSorting, which also starts the preference load in the background.
    /// </summary>
    public BasicCleanViewModel(
        IBasicCleaningService cleaningService,
        LocalUiPreferencesStore? uiPreferencesStore = null,
        LocalJunkSenderExclusionStore? junkExclusionStore = null)
    {
        _cleaningService = cleaningService ?? throw new ArgumentNullException(nameof(cleaningService));
        _uiPreferencesStore = uiPreferencesStore ?? new LocalUiPreferencesStore();
        _junkExclusionStore = junkExclusionStore ?? new LocalJunkSenderExclusionStore();
        Candidates = new ObservableCollection<BasicJunkCandidateViewModel>();
        VisibleCandidates = new ObservableCollection<BasicJunkCandidateViewModel>();
        ScanCommand = new AsyncCommand(ScanAsync, CanScan);
        // Cancelling is possible only while a scan or move runs, which is exactly when
        // _operationCancellation is set.
        CancelOperationCommand = new RelayCommand(CancelOperation, () => IsBusy);
        RequestTrashCommand = new RelayCommand(RequestTrash, CanRequestTrash);
        ConfirmTrashCommand = new AsyncCommand(ConfirmTrashAsync, CanConfirmTrash);
        CancelConfirmationCommand = new RelayCommand(CancelConfirmation, () => IsConfirmationOpen && !IsBusy);
        SelectAllCommand = new RelayCommand(SelectAll, () => IsReview && Candidates.Count > 0);
        ClearSelectionCommand = new RelayCommand(ClearSelection, () => IsReview && SelectedCount > 0);
        RunAnotherScanCommand = new RelayCommand(ResetForAnotherScan, () => !IsBusy);
        // Enabled with no rows shown but some selected, so the command can then clear every
        // selection.
        SelectOnlyShownCommand = new RelayCommand(SelectOnlyShown, () => IsReview && !IsBusy && (VisibleCandidates.Count > 0 || SelectedCount > 0));
        InitializeBasicReviewSorting();
    }

    public ObservableCollection<BasicJunkCandidateViewModel> Candidates { get; }
    public ObservableCollection<BasicJunkCandidateViewModel> VisibleCandidates { get; }
    public AsyncCommand ScanCommand { get; }
    public RelayCommand CancelOperationCommand { get; }
    public RelayCommand RequestTrashCommand { get; }
    public AsyncCommand ConfirmTrashCommand { get; }
    public RelayCommand CancelConfirmationCommand { get; }
    public RelayCommand SelectAllCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public RelayCommand RunAnotherScanCommand { get; }
    public RelayCommand SelectOnlyShownCommand { get; }

    public ConnectedAccountContext? Account
    {
        get => _account;
        private set
        {
            // When the account changes, also raises the account texts and IsAvailable, and
            // refreshes commands, because CanScan depends on having an account.
            if (!SetProperty(ref _account, value)) return;
            OnPropertyChanged(nameof(AccountEmail));
            OnPropertyChanged(nameof(AccountProvider));
            OnPropertyChanged(nameof(AccountDisplay));
            OnPropertyChanged(nameof(IsAvailable));
            RefreshCommands();
        }
    }

    public string AccountEmail => Account?.EmailAddress ?? string.Empty;
    public string AccountProvider => Account?.ProviderDisplayName ?? string.Empty;
    public string AccountDisplay => Account is null ? "Connection required" : $"{Account.EmailAddress}  ·  {Account.ProviderDisplayName}";
    public bool IsAvailable => Account is not null;

    public BasicCleanUiState State
    {
        get => _state;
        private set
        {
            // Every Is* flag, the page texts and command availability derive from State, so all of
            // them are raised together on each change.
            if (!SetProperty(ref _state, value)) return;
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(IsScanning));
            OnPropertyChanged(nameof(IsReview));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsMoving));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsError));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(PageSubtitle));
            OnPropertyChanged(nameof(PrimaryActionText));
            RefreshCommands();
        }
    }

    /// <summary>
    /// Each category toggle updates the summary and refreshes commands, because CanScan rebuilds
    /// the options and requires at least one category enabled.
    /// </summary>
    public bool AdvertisingPromotions { get => _advertisingPromotions; set { if (SetProperty(ref _advertisingPromotions, value)) { OnPropertyChanged(nameof(CategorySelectionSummary)); RefreshCommands(); } } }
    public bool Newsletters { get => _newsletters; set { if (SetProperty(ref _newsletters, value)) { OnPropertyChanged(nameof(CategorySelectionSummary)); RefreshCommands(); } } }
    public bool SocialNotifications { get => _socialNotifications; set { if (SetProperty(ref _socialNotifications, value)) { OnPropertyChanged(nameof(CategorySelectionSummary)); RefreshCommands(); } } }
    public bool MarketingBulk { get => _marketingBulk; set { if (SetProperty(ref _marketingBulk, value)) { OnPropertyChanged(nameof(CategorySelectionSummary)); RefreshCommands(); } } }

    /// <summary>
    /// Counts the enabled categories, e.g. two on gives "2 categories selected".
    /// </summary>
    public string CategorySelectionSummary => ((AdvertisingPromotions ? 1 : 0) + (Newsletters ? 1 : 0) + (SocialNotifications ? 1 : 0) + (MarketingBulk ? 1 : 0)) switch
    {
        0 => "No categories selected",
        1 => "1 category selected",
        var count => $"{count} categories selected"
    };

    public bool IsConfirmationOpen
    {
        get => _isConfirmationOpen;
        // Only the confirm and cancel-confirmation commands depend on this flag, so only those two
        // are re-queried.
        private set { if (SetProperty(ref _isConfirmationOpen, value)) { ConfirmTrashCommand.NotifyCanExecuteChanged(); CancelConfirmationCommand.NotifyCanExecuteChanged(); } }
    }

    public int ScannedCount { get => _scannedCount; private set => SetProperty(ref _scannedCount, value); }
    public int FoundCount { get => _foundCount; private set => SetProperty(ref _foundCount, value); }
    public int ProtectedCount { get => _protectedCount; private set => SetProperty(ref _protectedCount, value); }

    public int OperationProgressCompleted
    {
        get => _operationProgressCompleted;
        private set { if (SetProperty(ref _operationProgressCompleted, value)) { OnPropertyChanged(nameof(OperationProgressPercent)); OnPropertyChanged(nameof(OperationProgressSummary)); OnPropertyChanged(nameof(ProgressDetail)); } }
    }

    public int OperationProgressTotal
    {
        get => _operationProgressTotal;
        private set { if (SetProperty(ref _operationProgressTotal, value)) { OnPropertyChanged(nameof(OperationProgressPercent)); OnPropertyChanged(nameof(OperationProgressSummary)); OnPropertyChanged(nameof(ProgressDetail)); } }
    }

    /// <summary>
    /// Completed share of the total as a percentage, clamped to 0–100, e.g. 50 of 200 gives 25; a
    /// zero total gives 0, avoiding division by zero.
    /// </summary>
    public double OperationProgressPercent => OperationProgressTotal > 0
        ? Math.Clamp(OperationProgressCompleted * 100.0 / OperationProgressTotal, 0d, 100d)
        : 0d;

    public string OperationProgressSummary => OperationProgressTotal > 0
        ? $"{Math.Min(OperationProgressCompleted, OperationProgressTotal):N0} of {OperationProgressTotal:N0}"
        : "Preparing";

    public string ProgressHeading => ScanPhase == BasicScanPhase.ProtectedSenders
        ? "Building sender protection"
        : "Checking your inbox";

    /// <summary>
    /// Any phase other than ProtectedSenders is treated as the second, inbox phase.
    /// </summary>
    public string PhasePosition => ScanPhase != BasicScanPhase.ProtectedSenders ? "PHASE 2 OF 2" : "PHASE 1 OF 2";

    public string ProgressDetail
    {
        get
        {
            // With no total reported yet, a preparing text for the current phase is shown instead
            // of "0 of 0".
            if (OperationProgressTotal <= 0)
            {
                return ScanPhase != BasicScanPhase.ProtectedSenders
                    ? "Preparing your Inbox scan"
                    : "Preparing the sent-mail protection check";
            }

            // The completed count is capped at the total, so an over-report still reads e.g.
            // "Scanned 200 of 200 messages".
            int checkedCount = Math.Min(OperationProgressCompleted, OperationProgressTotal);
            return ScanPhase != BasicScanPhase.ProtectedSenders
                ? $"Scanned {checkedCount:N0} of {OperationProgressTotal:N0} messages"
                : $"Checked {checkedCount:N0} of {OperationProgressTotal:N0} sent messages";
        }
    }

    private BasicScanPhase ScanPhase
    {
        get => _scanPhase;
        set { if (SetProperty(ref _scanPhase, value)) { OnPropertyChanged(nameof(ProgressHeading)); OnPropertyChanged(nameof(PhasePosition)); OnPropertyChanged(nameof(ProgressDetail)); } }
    }

    public int MoveProgress
    {
        get => _moveProgress;
        private set { if (SetProperty(ref _moveProgress, value)) { OnPropertyChanged(nameof(MoveRemaining)); OnPropertyChanged(nameof(MoveProgressSummary)); } }
    }

    public int MoveTotal
    {
        get => _moveTotal;
        private set { if (SetProperty(ref _moveTotal, value)) { OnPropertyChanged(nameof(MoveRemaining)); OnPropertyChanged(nameof(MoveProgressSummary)); } }
    }

    public int MoveRemaining => Math.Max(0, MoveTotal - MoveProgress);
    public string MoveProgressSummary => MoveTotal > 0 ? $"{Math.Min(MoveProgress, MoveTotal):N0} of {MoveTotal:N0} moved" : "Preparing";

    /// <summary>
    /// PageTitle and PageSubtitle in the Error state change with MovedCount, so they are raised
    /// here along with the completion texts.
    /// </summary>
    public int MovedCount { get => _movedCount; private set { if (SetProperty(ref _movedCount, value)) { OnPropertyChanged(nameof(CompletionHeadline)); OnPropertyChanged(nameof(CompletionDetail)); OnPropertyChanged(nameof(PageTitle)); OnPropertyChanged(nameof(PageSubtitle)); } } }
    public int SkippedCount { get => _skippedCount; private set { if (SetProperty(ref _skippedCount, value)) OnPropertyChanged(nameof(CompletionDetail)); } }
    public int KeptCount { get => _keptCount; private set { if (SetProperty(ref _keptCount, value)) OnPropertyChanged(nameof(CompletionDetail)); } }
    public string ProgressStage { get => _progressStage; private set => SetProperty(ref _progressStage, value); }
    public string ErrorTitle { get => _errorTitle; private set => SetProperty(ref _errorTitle, value); }
    public string ErrorDetail { get => _errorDetail; private set => SetProperty(ref _errorDetail, value); }
    public string ReviewNotice { get => _reviewNotice; private set { if (SetProperty(ref _reviewNotice, value)) OnPropertyChanged(nameof(HasReviewNotice)); } }
    public bool HasReviewNotice => !string.IsNullOrWhiteSpace(ReviewNotice);

    public bool IsReady => State == BasicCleanUiState.Ready;
    public bool IsScanning => State == BasicCleanUiState.Scanning;
    public bool IsReview => State == BasicCleanUiState.Review;
    public bool IsEmpty => State == BasicCleanUiState.Empty;
    public bool IsMoving => State == BasicCleanUiState.Moving;
    public bool IsCompleted => State == BasicCleanUiState.Completed;
    public bool IsError => State == BasicCleanUiState.Error;
    public bool IsBusy => IsScanning || IsMoving;
    /// <summary>
    /// Counted afresh from all candidates on each read, including rows hidden by search or filters.
    /// </summary>
    public int SelectedCount => Candidates.Count(candidate => candidate.IsSelected);
    public string SelectedSummary => SelectedCount == 1 ? "1 message selected" : $"{SelectedCount:N0} messages selected";

    public string PageTitle => State switch
    {
        BasicCleanUiState.Scanning => "Scanning your inbox",
        BasicCleanUiState.Review => "Review before anything moves",
        BasicCleanUiState.Empty => "Your inbox looks clear",
        BasicCleanUiState.Moving => "Moving confirmed junk",
        BasicCleanUiState.Completed => "Basic clean complete",
        BasicCleanUiState.Error => MovedCount > 0 ? "The move needs attention" : "The clean could not finish",
        _ => "Clear the obvious junk"
    };

    public string PageSubtitle => State switch
    {
        BasicCleanUiState.Scanning => "E-Mail Janitor is checking message signals and protecting people you have emailed.",
        BasicCleanUiState.Review => "Check every message E-Mail Janitor found. You stay in control of what goes to Trash.",
        BasicCleanUiState.Empty => "No obvious advertising, newsletters, social noise, or bulk marketing matched your choices.",
        BasicCleanUiState.Moving => "Only the messages you confirmed are being moved to your provider’s Trash folder.",
        BasicCleanUiState.Completed => "The confirmed messages were moved directly to your email provider’s Trash folder.",
        BasicCleanUiState.Error => MovedCount <= 0
            ? "No messages were confirmed as moved. Review the guidance below and try again when you are ready."
            : $"{MovedCount:N0} message{(MovedCount == 1 ? " was" : "s were")} confirmed as moved, but the complete result could not be verified.",
        _ => "Choose what counts as junk, scan safely, then review every result before anything moves."
    };

    public string PrimaryActionText => IsScanning ? "Scanning…" : "Scan for junk";
    public string ConfirmationTitle => SelectedCount == 1 ? "Move 1 message to Trash?" : $"Move {SelectedCount:N0} messages to Trash?";

    /// <summary>
    /// E.g. MovedCount 1 gives "1 message moved to Trash" and 8 gives "8 messages moved to Trash".
    /// </summary>
    public string CompletionHeadline => MovedCount == 1 ? "1 message moved to Trash" : $"{MovedCount:N0} messages moved to Trash";
    public string CompletionDetail
    {
        get
        {
            if (MovedCount <= 0) return "No messages were confirmed as moved. Nothing was permanently deleted.";
            // E.g. 8 moved and 2 kept reads "8 messages were confirmed in Trash. 2 messages
            // remained in the inbox." The skipped count only chooses this wording; the kept figure
            // already includes skipped rows.
            if (KeptCount > 0 || SkippedCount > 0)
                return $"{MovedCount:N0} message{(MovedCount == 1 ? " was" : "s were")} confirmed in Trash. {KeptCount:N0} message{(KeptCount == 1 ? " remained" : "s remained")} in the inbox. Nothing was permanently deleted.";
            return $"All {MovedCount:N0} selected message{(MovedCount == 1 ? " was" : "s were")} confirmed in Trash. Nothing was permanently deleted.";
        }
    }

    public void Activate(ConnectedAccountContext account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Re-activating with the same session keeps current results; a new session cancels any
        // running operation and starts over from Ready.
        if (Account is not null && Account.SessionId == account.SessionId) return;
        CancelOperation();
        Account = account;
        ResetForAnotherScan();
    }

    /// <summary>
    /// Cancels a running operation and returns to Ready with no account, rows or counts.
    /// </summary>
    public void Deactivate()
    {
        CancelOperation();
        Account = null;
        Candidates.Clear();
        VisibleCandidates.Clear();
        State = BasicCleanUiState.Ready;
        IsConfirmationOpen = false;
        ResetCounts();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling the lifetime token first also cancels the linked operation token before the
        // source is disposed.
        _lifetime.Cancel();
        CancelOperation();
        await Task.CompletedTask;
        _lifetime.Dispose();
    }

    /// <summary>
    /// Scanning is allowed only with an account, while idle, from a resting state and with at least
    /// one category enabled. Review is not a resting state here, so a new scan from Review goes
    /// through RunAnotherScanCommand, which resets to Ready.
    /// </summary>
    private bool CanScan() => IsAvailable && !IsBusy && State is BasicCleanUiState.Ready or BasicCleanUiState.Empty or BasicCleanUiState.Completed or BasicCleanUiState.Error && BuildOptions().AnyEnabled;

    private async Task ScanAsync()
    {
        // The guard is repeated because the command may run after the conditions changed.
        if (!CanScan()) return;

        // Clears earlier errors, notices, rows and counts before the state changes, so the
        // scanning view never shows stale figures.
        ReviewNotice = string.Empty;
        ErrorTitle = string.Empty;
        ErrorDetail = string.Empty;
        IsConfirmationOpen = false;
        Candidates.Clear();
        VisibleCandidates.Clear();
        ResetCounts();
        ScanPhase = BasicScanPhase.ProtectedSenders;
        OperationProgressCompleted = 0;
        OperationProgressTotal = 0;
        ProgressStage = "Building sender protection. Preparing the sent-mail protection check.";
        State = BasicCleanUiState.Scanning;
        // Any earlier token source is disposed before a new one linked to _lifetime replaces it.
        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Progress callbacks are handed to a DispatcherProgress created with the dispatcher
        // current when the scan starts.
        var progress = new DispatcherProgress<BasicScanProgress>(Dispatcher.CurrentDispatcher, update =>
        {
            // When the service moves to a new phase, the completed count is zeroed before the new
            // total is set, so the old phase's count is not shown against the new total.
            if (ScanPhase != update.Phase)
            {
                ScanPhase = update.Phase;
                OperationProgressCompleted = 0;
                OperationProgressTotal = update.OperationTotal;
            }
            ScannedCount = update.Scanned;
            FoundCount = update.Found;
            ProtectedCount = update.Protected;
            OperationProgressTotal = update.OperationTotal;
            OperationProgressCompleted = update.OperationCompleted;
            // Composed last because ProgressHeading and ProgressDetail read the phase and counts
            // assigned just above.
            ProgressStage = $"{ProgressHeading}. {ProgressDetail}.";
        });

        try
        {
            var result = await _cleaningService.ScanAsync(BuildOptions(), progress, _operationCancellation.Token);
            ScannedCount = result.Scanned;
            FoundCount = result.Candidates.Count;
            ProtectedCount = result.Protected;
            // Final figures replace progress; the total is raised to at least the scanned count,
            // so the bar ends full, e.g. 480 scanned with a reported total of 450 gives 480 of
            // 480.
            OperationProgressCompleted = result.Scanned;
            OperationProgressTotal = Math.Max(OperationProgressTotal, result.Scanned);
            // Exclusions are loaded after the scan and before rows are built. A failed load yields
            // an empty set, so no sender is hidden then.
            await LoadExcludedSendersAsync().ConfigureAwait(true);
            // Newest first. Null ReceivedAt compares below any date, so undated candidates come
            // last. FoundCount above still counts candidates that exclusion then drops.
            foreach (var candidate in result.Candidates.OrderByDescending(candidate => candidate.ReceivedAt))
            {
                if (_excludedSenders.Contains(OrganizationIdentity.NormalizeAddress(candidate.SenderAddress)))
                    continue;
                Candidates.Add(new BasicJunkCandidateViewModel(candidate, OnSelectionChanged));
            }
            // Called once after all rows are added, so selection counts and commands reflect the
            // new rows before the first visible refresh.
            OnSelectionChanged();
            RefreshVisibleJunkCandidates();
            // No rows left after exclusion gives Empty rather than an empty Review.
            State = Candidates.Count == 0 ? BasicCleanUiState.Empty : BasicCleanUiState.Review;
        }
        catch (OperationCanceledException)
        {
            // Cancelling a read-only scan leaves every message untouched.
            ResetCounts();
            Candidates.Clear();
            VisibleCandidates.Clear();
            State = BasicCleanUiState.Ready;
        }
        catch (BasicCleaningException failure)
        {
            // Known failure kinds get tailored texts; any other exception falls to the generic
            // Unknown text in the next handler.
            SetScanFailure(failure.FailureKind);
        }
        catch
        {
            SetScanFailure(BasicCleaningFailureKind.Unknown);
        }
        finally
        {
            // Runs on every exit path, so a later CancelOperation never touches a disposed source.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            RefreshCommands();
        }
    }

    private void SetScanFailure(BasicCleaningFailureKind failureKind)
    {
        (ErrorTitle, ErrorDetail) = failureKind switch
        {
            BasicCleaningFailureKind.ProtectionIncomplete => ("Your protected contacts could not be verified", "E-Mail Janitor stopped before scanning because it could not safely read the account’s Sent folder. Nothing was moved."),
            BasicCleaningFailureKind.ConnectionInterrupted => ("Your email connection was interrupted", "Return to Connection, verify the account, then run the scan again. Nothing was moved."),
            BasicCleaningFailureKind.OperationTimedOut => ("Your mail server did not finish the scan", "Check your internet connection and try again in a moment. Nothing was moved."),
            _ => ("The scan could not finish safely", "No messages were moved. Try again; if the problem continues, reconnect the account.")
        };
        State = BasicCleanUiState.Error;
    }

    private bool CanRequestTrash() => IsReview && SelectedCount > 0 && !IsBusy;
    private void RequestTrash() { if (CanRequestTrash()) IsConfirmationOpen = true; }
    /// <summary>
    /// Confirming needs the dialog open and a selection still present; a selection cleared while
    /// the dialog is open disables it.
    /// </summary>
    private bool CanConfirmTrash() => IsConfirmationOpen && SelectedCount > 0 && !IsBusy;

    private async Task ConfirmTrashAsync()
    {
        // The selection is snapshotted into an array, so later selection changes cannot alter what
        // is sent to the service.
        var selected = Candidates.Where(candidate => candidate.IsSelected).Select(candidate => candidate.Candidate).ToArray();
        if (selected.Length == 0) { IsConfirmationOpen = false; return; }

        IsConfirmationOpen = false;
        ReviewNotice = string.Empty;
        MoveProgress = 0;
        MoveTotal = selected.Length;
        OperationProgressCompleted = 0;
        OperationProgressTotal = selected.Length;
        ProgressStage = "Preparing the confirmed move";
        State = BasicCleanUiState.Moving;
        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var progress = new DispatcherProgress<BasicTrashProgress>(Dispatcher.CurrentDispatcher, update =>
        {
            MoveProgress = update.Moved;
            MoveTotal = update.Total;
            OperationProgressCompleted = update.Moved;
            OperationProgressTotal = update.Total;
            ProgressStage = update.Stage;
        });

        try
        {
            var result = await _cleaningService.MoveToTrashAsync(selected, progress, _operationCancellation.Token);
            // Success is accepted only when the service reports success and the requested, moved
            // and confirmed-id counts all equal the number selected. E.g. 10 selected with 9 moved
            // goes to the failure path. A missing failure kind becomes PartialResultUnknown.
            if (!result.Succeeded
                || result.Requested != selected.Length
                || result.Moved != selected.Length
                || result.MovedCandidateIds.Count != selected.Length)
            {
                HandleMoveFailure(result with { FailureKind = result.FailureKind ?? BasicCleaningFailureKind.PartialResultUnknown });
                return;
            }

            // Taken before any row is removed, e.g. 12 candidates with 10 selected leaves 2
            // unselected; with 0 skipped KeptCount becomes 2.
            var unselected = Candidates.Count - selected.Length;
            RemoveMovedCandidates(result.MovedCandidateIds);
            MoveProgress = result.Moved;
            OperationProgressCompleted = result.Moved;
            MovedCount = result.Moved;
            SkippedCount = result.Skipped;
            KeptCount = Math.Max(0, unselected + result.Skipped);
            // After a verified move the review list is emptied entirely and FoundCount zeroed.
            // CompletionDetail is raised explicitly in case none of the count setters changed a
            // value.
            Candidates.Clear();
            VisibleCandidates.Clear();
            FoundCount = 0;
            OnPropertyChanged(nameof(CompletionDetail));
            State = BasicCleanUiState.Completed;
        }
        catch (OperationCanceledException)
        {
            // A cancelled or failed move records zero moved and no confirmed ids, so every
            // selected row stays in the list for review.
            HandleMoveFailure(new BasicTrashResult(selected.Length, 0, selected.Length, Array.Empty<Guid>(), BasicCleaningFailureKind.OperationCancelled));
        }
        catch
        {
            HandleMoveFailure(new BasicTrashResult(selected.Length, 0, selected.Length, Array.Empty<Guid>(), BasicCleaningFailureKind.Unknown));
        }
        finally
        {
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Removes only rows whose ids the service confirmed, then sets counts from the result. E.g. 10
    /// requested with 4 moved gives MovedCount 4 and KeptCount 6. Rows remaining puts the screen
    /// back in Review with a notice; none remaining gives the Error state.
    /// </summary>
    private void HandleMoveFailure(BasicTrashResult result)
    {
        RemoveMovedCandidates(result.MovedCandidateIds);
        FoundCount = Candidates.Count;
        MoveProgress = result.Moved;
        MoveTotal = result.Requested;
        OperationProgressCompleted = result.Moved;
        OperationProgressTotal = result.Requested;
        MovedCount = result.Moved;
        SkippedCount = result.Skipped;
        KeptCount = Math.Max(0, result.Requested - result.Moved);
        // Selection-dependent texts and commands must be refreshed because confirmed rows were
        // just removed.
        OnSelectionChanged();

        var cause = result.FailureKind switch
        {
            BasicCleaningFailureKind.OperationCancelled => "The move was stopped. Messages that had not moved yet stayed in the inbox.",
            BasicCleaningFailureKind.ConnectionInterrupted => "The email connection was interrupted. Reconnect the account before trying again.",
            BasicCleaningFailureKind.TrashUnavailable => "Your provider’s Trash folder could not be found. The remaining messages stayed in the inbox.",
            BasicCleaningFailureKind.InboxChanged => "The inbox changed after the scan. Run a fresh scan before moving anything else.",
            BasicCleaningFailureKind.TrashOperationUnavailable => "This mail server does not support the safe move operation E-Mail Janitor requires.",
            BasicCleaningFailureKind.PartialResultUnknown => "E-Mail Janitor could not confirm the complete result with the mail server. Check the account before trying again.",
            BasicCleaningFailureKind.OperationTimedOut => "Your mail server did not complete the move. Check the account before trying again.",
            _ => "The remaining messages could not be moved safely. Nothing else was changed."
        };
        // A partial move prefixes the cause with the confirmed count, e.g. "4 messages were
        // confirmed as moved before the operation stopped."
        ReviewNotice = result.Moved > 0
            ? $"{result.Moved:N0} message{(result.Moved == 1 ? " was" : "s were")} confirmed as moved before the operation stopped. {cause}"
            : cause;

        if (Candidates.Count > 0)
        {
            State = BasicCleanUiState.Review;
            return;
        }

        ErrorTitle = result.Moved > 0 ? "The move result needs verification" : "No messages were confirmed as moved";
        ErrorDetail = result.Moved > 0
            ? $"The server confirmed {result.Moved:N0} of {result.Requested:N0} selected message{(result.Requested == 1 ? "" : "s")}. {cause}"
            : cause;
        State = BasicCleanUiState.Error;
    }

    private void RemoveMovedCandidates(IReadOnlyCollection<Guid> movedCandidateIds)
    {
        // Iterates backwards so RemoveAt never shifts a row that has not been checked yet.
        if (movedCandidateIds.Count == 0) return;
        var moved = movedCandidateIds.ToHashSet();
        for (var index = Candidates.Count - 1; index >= 0; index--)
            if (moved.Contains(Candidates[index].Candidate.CandidateId)) Candidates.RemoveAt(index);
    }
    private void CancelConfirmation() => IsConfirmationOpen = false;
    private void CancelOperation() => _operationCancellation?.Cancel();

    private void SelectAll() => SetAllSelections(true);

    private void ClearSelection() => SetAllSelections(false);

    /// <summary>
    /// The flag is cleared in finally, so a throwing setter cannot leave selection notifications
    /// switched off; one notification round follows.
    /// </summary>
    private void SetAllSelections(bool isSelected)
    {
        _isBulkSelectionUpdate = true;
        try
        {
            foreach (var candidate in Candidates) candidate.IsSelected = isSelected;
        }
        finally
        {
            _isBulkSelectionUpdate = false;
        }

        OnSelectionChanged();
    }

    private void ResetForAnotherScan()
    {
        // Cancels first, so a running operation is stopped before its rows and counts are cleared.
        CancelOperation();
        Candidates.Clear();
        VisibleCandidates.Clear();
        IsConfirmationOpen = false;
        ReviewNotice = string.Empty;
        ErrorTitle = string.Empty;
        ErrorDetail = string.Empty;
        ResetCounts();
        State = BasicCleanUiState.Ready;
    }

    private void ResetCounts()
    {
        // Chained assignment zeroes every progress count. The phase and stage text are restored so
        // the next scan starts at phase one.
        ScannedCount = FoundCount = ProtectedCount = OperationProgressCompleted = OperationProgressTotal = MoveProgress = MoveTotal = 0;
        ScanPhase = BasicScanPhase.ProtectedSenders;
        ProgressStage = "Preparing your scan";
        MovedCount = SkippedCount = KeptCount = 0;
        // Raised explicitly because the count setters notify only when a value actually changes.
        OnPropertyChanged(nameof(CompletionDetail));
    }

    private BasicScanOptions BuildOptions() => new(AdvertisingPromotions, Newsletters, SocialNotifications, MarketingBulk);

    private void OnSelectionChanged()
    {
        if (_isBulkSelectionUpdate) return;
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(ConfirmationTitle));
        RequestTrashCommand.NotifyCanExecuteChanged();
        ConfirmTrashCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
        SelectOnlyShownCommand.NotifyCanExecuteChanged();
        // The Selected sort key reads IsSelected, so a selection change re-sorts the visible rows
        // only when that column is the primary sort.
        if (string.Equals(_reviewSortState.PrimaryColumnKey, "Selected", StringComparison.OrdinalIgnoreCase))
        {
            RefreshVisibleJunkCandidates();
        }
    }

    private void RefreshCommands()
    {
        ScanCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        RequestTrashCommand.NotifyCanExecuteChanged();
        ConfirmTrashCommand.NotifyCanExecuteChanged();
        CancelConfirmationCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
        RunAnotherScanCommand.NotifyCanExecuteChanged();
        ClearReviewSortCommand.NotifyCanExecuteChanged();
        ToggleDuplicatesOnlyCommand.NotifyCanExecuteChanged();
        ExportVisibleReviewCommand.NotifyCanExecuteChanged();
        SaveReviewPresetCommand.NotifyCanExecuteChanged();
    }

    public BasicJunkCandidateViewModel? SelectedVisibleCandidate
    {
        get => _selectedVisibleCandidate;
        set => SetProperty(ref _selectedVisibleCandidate, value);
    }

    public MultiColumnSortState ReviewSortState => _reviewSortState;
    public IReadOnlyList<SortColumnDefinition> ReviewSortColumnsList => ReviewSortColumns.BasicCleanReview;
    public RelayCommand<string> SortReviewByColumnCommand { get; private set; } = null!;
    public RelayCommand ClearReviewSortCommand { get; private set; } = null!;
    public RelayCommand ToggleDuplicatesOnlyCommand { get; private set; } = null!;
    public RelayCommand ToggleDenseReviewRowsCommand { get; private set; } = null!;
    public RelayCommand ExportVisibleReviewCommand { get; private set; } = null!;
    public RelayCommand SaveReviewPresetCommand { get; private set; } = null!;
    public RelayCommand<ReviewSortFilterPreset> ApplyReviewPresetCommand { get; private set; } = null!;
    public RelayCommand<BasicJunkCandidateViewModel> ExcludeSenderFromJunkCommand { get; private set; } = null!;
    public RelayCommand<BasicJunkCandidateViewModel> FilterBySenderCommand { get; private set; } = null!;
    public RelayCommand ClearReviewSearchCommand { get; private set; } = null!;

    public string ReviewSearchText
    {
        get => _reviewSearchText;
        set
        {
            value ??= string.Empty;
            if (SetProperty(ref _reviewSearchText, value))
            {
                RefreshVisibleJunkCandidates();
            }
        }
    }

    public string? SelectedSortComboKey
    {
        get => _selectedSortComboKey;
        set
        {
            // Ignores unchanged or blank values. Otherwise the value is matched against column
            // display names or keys, case-insensitively, falling back to the raw value, and
            // becomes a single ascending sort.
            if (!SetProperty(ref _selectedSortComboKey, value) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var key = ReviewSortColumns.BasicCleanReview
                .FirstOrDefault(column => string.Equals(column.DisplayName, value, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(column.Key, value, StringComparison.OrdinalIgnoreCase))
                ?.Key ?? value;
            _reviewSortState.SetFromCombo(key, SortDirection.Ascending);
            _ = PersistUiPreferencesAsync();
            RefreshVisibleJunkCandidates();
        }
    }

    public bool ShowDuplicatesOnly
    {
        get => _showDuplicatesOnly;
        set
        {
            if (SetProperty(ref _showDuplicatesOnly, value))
            {
                RefreshVisibleJunkCandidates();
            }
        }
    }

    public bool DenseReviewRows
    {
        get => _denseReviewRows;
        set
        {
            if (SetProperty(ref _denseReviewRows, value))
            {
                OnPropertyChanged(nameof(ReviewRowHeight));
                // Persisting runs in the background; its errors are swallowed inside
                // PersistUiPreferencesAsync.
                _ = PersistUiPreferencesAsync();
            }
        }
    }

    /// <summary>
    /// Dense rows are 36 units high, regular rows 52.
    /// </summary>
    public double ReviewRowHeight => DenseReviewRows ? 36 : 52;

    public string NewPresetName
    {
        get => _newPresetName;
        set { if (SetProperty(ref _newPresetName, value ?? string.Empty)) { SaveReviewPresetCommand.NotifyCanExecuteChanged(); } }
    }

    public string ReviewExportStatus
    {
        get => _reviewExportStatus;
        private set => SetProperty(ref _reviewExportStatus, value ?? string.Empty);
    }

    public bool HasReviewExportStatus => !string.IsNullOrWhiteSpace(ReviewExportStatus);
    public int DuplicateReviewCount => Candidates.Count(candidate => candidate.IsLikelyDuplicate);
    public bool HasVisibleReviewRows => VisibleCandidates.Count > 0;
    /// <summary>
    /// Shown only when rows exist but search or filters hide all of them, not when the scan found
    /// nothing.
    /// </summary>
    public string ReviewEmptyFilterMessage => Candidates.Count > 0 && VisibleCandidates.Count == 0
        ? "No junk candidates match your search or filters. Clear search or turn off the duplicates filter."
        : string.Empty;
    public string SortKeyboardHint => "Sorting: click a column header (▲/▼). Shift+click for a secondary sort (△/▽). Or use Sort by…";
    public string ReviewFilterSummary => $"Showing {VisibleCandidates.Count:N0} of {Candidates.Count:N0}";

    /// <summary>
    /// Builds the review commands after the core ones. RefreshCommands references these commands,
    /// and RefreshVisibleJunkCandidates uses null-conditional calls for two of them. The preference
    /// load starts without being awaited.
    /// </summary>
    private void InitializeBasicReviewSorting()
    {
        SortReviewByColumnCommand = new RelayCommand<string>(key => ApplyReviewSortClick(key), _ => IsReview && !IsBusy);
        ClearReviewSortCommand = new RelayCommand(() =>
        {
            _reviewSortState.Clear();
            _ = PersistUiPreferencesAsync();
            RefreshVisibleJunkCandidates();
        }, () => IsReview && !IsBusy);
        ToggleDuplicatesOnlyCommand = new RelayCommand(() => ShowDuplicatesOnly = !ShowDuplicatesOnly, () => IsReview && !IsBusy && DuplicateReviewCount > 0);
        ToggleDenseReviewRowsCommand = new RelayCommand(() => DenseReviewRows = !DenseReviewRows, () => true);
        ExportVisibleReviewCommand = new RelayCommand(ExportVisibleReview, () => IsReview && VisibleCandidates.Count > 0 && !IsBusy);
        SaveReviewPresetCommand = new RelayCommand(SaveReviewPreset, () => IsReview && !string.IsNullOrWhiteSpace(NewPresetName));
        ApplyReviewPresetCommand = new RelayCommand<ReviewSortFilterPreset>(ApplyReviewPreset, _ => IsReview && !IsBusy);
        ExcludeSenderFromJunkCommand = new RelayCommand<BasicJunkCandidateViewModel>(ExcludeSenderFromJunk, CanExcludeSender);
        FilterBySenderCommand = new RelayCommand<BasicJunkCandidateViewModel>(candidate =>
        {
            if (candidate is not null)
            {
                ReviewSearchText = candidate.SenderAddress;
            }
        }, candidate => IsReview && candidate is not null);
        ClearReviewSearchCommand = new RelayCommand(() => ReviewSearchText = string.Empty, () => true);
        _ = LoadUiPreferencesAsync();
    }

    /// <summary>
    /// Header clicks are ignored outside an idle Review. The modifier lets the sort state add a
    /// secondary sort instead of replacing the primary one.
    /// </summary>
    public void ApplyReviewSortClick(string? columnKey, bool secondaryModifier = false)
    {
        if (string.IsNullOrWhiteSpace(columnKey) || !IsReview || IsBusy)
        {
            return;
        }

        _reviewSortState.ApplyClick(columnKey, secondaryModifier);
        var column = ReviewSortColumns.BasicCleanReview
            .FirstOrDefault(item => string.Equals(item.Key, columnKey, StringComparison.OrdinalIgnoreCase));
        if (column is not null)
        {
            // Sets the backing field directly with a notification, so the combo shows the clicked
            // column without running the SelectedSortComboKey setter, which would reset the sort
            // to a single ascending column.
            _selectedSortComboKey = column.Key;
            OnPropertyChanged(nameof(SelectedSortComboKey));
        }

        _ = PersistUiPreferencesAsync();
        RefreshVisibleJunkCandidates();
    }

    private void SelectOnlyShown()
    {
        // Selects rows found in the visible set and deselects all others, including rows hidden by
        // search or filters, with notifications suppressed until the end.
        var shown = VisibleCandidates.ToHashSet();
        _isBulkSelectionUpdate = true;
        try
        {
            foreach (var candidate in Candidates)
            {
                candidate.IsSelected = shown.Contains(candidate);
            }
        }
        finally
        {
            _isBulkSelectionUpdate = false;
        }

        OnSelectionChanged();
    }

    private void RefreshVisibleJunkCandidates()
    {
        // Duplicate flags are recomputed first, so the duplicates filter and DuplicateReviewCount
        // always match the current rows.
        MarkDuplicates();
        IEnumerable<BasicJunkCandidateViewModel> filtered = Candidates;
        if (ShowDuplicatesOnly)
        {
            filtered = filtered.Where(candidate => candidate.IsLikelyDuplicate);
        }

        if (!string.IsNullOrWhiteSpace(ReviewSearchText))
        {
            // Search splits on spaces, and every token must occur somewhere in the joined sender
            // name, address, subject and category, case-insensitively; e.g. "news sale" keeps only
            // rows containing both words.
            var tokens = ReviewSearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            filtered = filtered.Where(candidate =>
            {
                var haystack = string.Join(' ',
                    candidate.SenderName,
                    candidate.SenderAddress,
                    candidate.Subject,
                    candidate.CategoryDisplay);
                return tokens.All(token => haystack.Contains(token, StringComparison.OrdinalIgnoreCase));
            });
        }

        // Filtered rows are ordered by the current multi-column sort state using the key selectors
        // at the top of the class.
        var ordered = SortableCollection.Order(filtered.ToList(), _reviewSortState, BasicReviewSortKeys);

        // The visible collection is rebuilt in full rather than patched, so its order always
        // equals the sorted result.
        VisibleCandidates.Clear();
        foreach (var candidate in ordered)
        {
            VisibleCandidates.Add(candidate);
        }

        OnPropertyChanged(nameof(ReviewFilterSummary));
        OnPropertyChanged(nameof(ReviewEmptyFilterMessage));
        OnPropertyChanged(nameof(HasVisibleReviewRows));
        OnPropertyChanged(nameof(DuplicateReviewCount));
        SelectOnlyShownCommand.NotifyCanExecuteChanged();
        ExportVisibleReviewCommand?.NotifyCanExecuteChanged();
        ToggleDuplicatesOnlyCommand?.NotifyCanExecuteChanged();
    }

    private void MarkDuplicates()
    {
        // Groups rows by trimmed, upper-cased sender address and subject; any key shared by two or
        // more rows is a duplicate cluster. E.g. "Sale " and "sale" from the same address give one
        // key, so both rows are flagged.
        var duplicateClusters = Candidates
            .GroupBy(candidate => candidate.SenderAddress.Trim().ToUpperInvariant() + "|" + candidate.Subject.Trim().ToUpperInvariant(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in Candidates)
        {
            var key = candidate.SenderAddress.Trim().ToUpperInvariant() + "|" + candidate.Subject.Trim().ToUpperInvariant();
            // Each row's flag is reset from the current clusters, so removing one of a pair clears
            // the other's flag on the next refresh.
            candidate.IsLikelyDuplicate = duplicateClusters.Contains(key);
        }
    }

    private async Task LoadExcludedSendersAsync()
    {
        if (Account is null)
        {
            _excludedSenders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return;
        }

        try
        {
            // Loads exclusions for the current account id, bound to _lifetime so disposal stops
            // the load.
            var excluded = await _junkExclusionStore.LoadAsync(Account.AccountId, _lifetime.Token).ConfigureAwait(true);
            _excludedSenders = excluded.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            _excludedSenders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private bool CanExcludeSender(BasicJunkCandidateViewModel? candidate)
        => IsReview && !IsBusy && candidate is not null && Account is not null;

    private void ExcludeSenderFromJunk(BasicJunkCandidateViewModel? candidate)
    {
        // The guard repeats the command's check, because the command can be executed without
        // CanExecute being consulted first.
        if (!CanExcludeSender(candidate) || candidate is null || Account is null)
        {
            return;
        }

        try
        {
            // Waits synchronously for the store to save the raw address; the in-memory set
            // receives the normalized form used when filtering scan results.
            _junkExclusionStore
                .ExcludeAsync(Account.AccountId, candidate.SenderAddress, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            _excludedSenders.Add(OrganizationIdentity.NormalizeAddress(candidate.SenderAddress));
            // Only the clicked row is removed; other rows from the same sender stay in this review
            // and are dropped by the next scan's exclusion filter.
            Candidates.Remove(candidate);
            RefreshVisibleJunkCandidates();
            OnSelectionChanged();
            ReviewExportStatus = $"Excluded {candidate.SenderAddress} from future junk proposals on this PC.";
            OnPropertyChanged(nameof(HasReviewExportStatus));
        }
        catch (Exception ex)
        {
            // A failed save leaves the row and the exclusion set unchanged and reports the
            // exception message in the status line.
            ReviewExportStatus = "Could not save sender exclusion: " + ex.Message;
            OnPropertyChanged(nameof(HasReviewExportStatus));
        }
    }

    private void ExportVisibleReview()
    {
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export visible Basic Clean rows",
                Filter = "CSV files (*.csv)|*.csv",
                FileName = $"email-janitor-basic-review-{DateTime.Now:yyyyMMdd-HHmm}.csv",
                AddExtension = true,
                DefaultExt = ".csv"
            };
            // A cancelled dialog or empty file name exports nothing and leaves the status
            // unchanged.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
            {
                return;
            }

            // Exports only visible rows in their shown order. The sender appears as "Name
            // <address>", or the bare address when the name is blank, together with the account
            // email and source folder.
            var rows = VisibleCandidates.Select(candidate => new ReviewCsvRow(
                string.IsNullOrWhiteSpace(candidate.SenderName)
                    ? candidate.SenderAddress
                    : candidate.SenderName + " <" + candidate.SenderAddress + ">",
                candidate.Subject,
                ReviewCsvExporter.FormatDate(candidate.ReceivedAt),
                candidate.CategoryDisplay,
                AccountEmail,
                candidate.Candidate.FolderFullName));
            // Waits synchronously for the export, so the success message follows only a completed
            // write.
            ReviewCsvExporter.ExportAsync(dialog.FileName, rows, CancellationToken.None).GetAwaiter().GetResult();
            ReviewExportStatus = $"Exported {VisibleCandidates.Count:N0} rows to {Path.GetFileName(dialog.FileName)}.";
            OnPropertyChanged(nameof(HasReviewExportStatus));
        }
        catch (Exception ex)
        {
            ReviewExportStatus = "Export failed: " + ex.Message;
            OnPropertyChanged(nameof(HasReviewExportStatus));
        }
    }

    private void SaveReviewPreset()
    {
        // The trimmed name is used, and a same-named preset (ignoring case) is replaced in its
        // existing position rather than added twice.
        var name = NewPresetName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var preset = new ReviewSortFilterPreset
        {
            Name = name,
            Sort = SortPreferenceState.From(_reviewSortState),
            SearchText = ReviewSearchText,
            DuplicatesOnly = ShowDuplicatesOnly
        };
        var existing = ReviewPresets.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            ReviewPresets[ReviewPresets.IndexOf(existing)] = preset;
        }
        else
        {
            ReviewPresets.Add(preset);
        }

        // The name box is cleared, which also disables the save command until a new name is typed.
        NewPresetName = string.Empty;
        _ = PersistUiPreferencesAsync();
        ReviewExportStatus = $"Saved preset “{name}”.";
        OnPropertyChanged(nameof(HasReviewExportStatus));
    }

    private void ApplyReviewPreset(ReviewSortFilterPreset? preset)
    {
        if (preset is null)
        {
            return;
        }

        // Sort is applied first. The duplicates and search setters refresh only when their values
        // change, so a final refresh is still needed to apply the new sort.
        preset.Sort.ApplyTo(_reviewSortState);
        ShowDuplicatesOnly = preset.DuplicatesOnly;
        ReviewSearchText = preset.SearchText ?? string.Empty;
        _ = PersistUiPreferencesAsync();
        RefreshVisibleJunkCandidates();
        ReviewExportStatus = $"Applied preset “{preset.Name}”.";
        OnPropertyChanged(nameof(HasReviewExportStatus));
    }

    /// <summary>
    /// Applies the stored sort, density and named presets; presets with blank names are skipped.
    /// Rows are refreshed only if a review is already showing.
    /// </summary>
    private async Task LoadUiPreferencesAsync()
    {
        try
        {
            var document = await _uiPreferencesStore.LoadAsync(_lifetime.Token).ConfigureAwait(true);
            document.BasicCleanReviewSort.ApplyTo(_reviewSortState);
            // The setter tries to persist here, but _uiPreferencesLoaded is still false, so
            // nothing is written during the load.
            DenseReviewRows = document.DenseReviewRows;
            ReviewPresets.Clear();
            foreach (var preset in document.BasicCleanPresets.Where(item => !string.IsNullOrWhiteSpace(item.Name)))
            {
                ReviewPresets.Add(preset);
            }

            _uiPreferencesLoaded = true;
            if (IsReview)
            {
                RefreshVisibleJunkCandidates();
            }
        }
        catch
        {
            // Marked loaded even on failure, so later changes can still be saved.
            _uiPreferencesLoaded = true;
        }
    }

    private async Task PersistUiPreferencesAsync()
    {
        if (!_uiPreferencesLoaded)
        {
            return;
        }

        try
        {
            // Re-reads the stored document and overwrites only this screen's sort, density and
            // presets, keeping any other settings it holds.
            var document = await _uiPreferencesStore.LoadAsync(_lifetime.Token).ConfigureAwait(true);
            document.BasicCleanReviewSort = SortPreferenceState.From(_reviewSortState);
            document.DenseReviewRows = DenseReviewRows;
            document.BasicCleanPresets = ReviewPresets.ToList();
            await _uiPreferencesStore.SaveAsync(document, _lifetime.Token).ConfigureAwait(true);
        }
        catch
        {
            // Preferences are local convenience state and never block cleaning.
        }
    }
}
