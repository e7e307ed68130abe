/*
 * Drives a review-then-confirm flow that moves all messages of one mailbox folder to Trash, and a
 * second flow that restores the moves the server confirmed. Open fills the account list.
 * LoadFoldersAsync, PrepareAsync, ConfirmAsync and UndoAsync each run through ExecuteAsync, which
 * sets IsBusy, owns a cancellation source linked to the lifetime token, and turns failures into
 * status text. A pending Plan or undo prompt locks the account and folder choice through CanChoose
 * until ClearConfirmation resets them. _undoPlan survives clears and failures and is replaced only
 * by a confirmation with verified moves, while _undoRemaining shrinks as restores are verified.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>Choose a current mailbox folder, review its exact snapshot, empty it, and undo confirmed moves.</summary>
public sealed class FolderEmptyViewModel : ObservableObject
{
    private readonly IOrganizationFolderEmptyService _service;
    private readonly CancellationToken _lifetime;
    /// <summary>
    /// Created per operation in ExecuteAsync and disposed and nulled in its finally block, so
    /// StopCommand and CancelOperation do nothing outside an operation.
    /// </summary>
    private CancellationTokenSource? _operation;
    private bool _isOpen;
    private bool _isBusy;
    private bool _protectedAcknowledged;
    private bool _undoConfirmation;
    private string _selectedAccount = "";
    private string _status = "";
    private OrganizationMailboxFolder? _selectedFolder;
    private OrganizationFolderEmptyPlan? _plan;
    private OrganizationFolderEmptyPlan? _undoPlan;
    /// <summary>
    /// Verified moves from the last confirmation that are still eligible for restore; both undo
    /// commands require it to be above zero.
    /// </summary>
    private int _undoRemaining;

    public ObservableCollection<string> Accounts { get; } = new();
    public ObservableCollection<OrganizationMailboxFolder> Folders { get; } = new();
    /// <summary>
    /// Task of the latest RunAsync call, so a caller can await the operation in flight.
    /// </summary>
    public Task ActiveOperation { get; private set; } = Task.CompletedTask;

    public FolderEmptyViewModel(IOrganizationFolderEmptyService service, CancellationToken lifetime)
    {
        _service = service;
        _lifetime = lifetime;
        // Choosing commands depend on CanChoose, so they are blocked while busy or while a plan or
        // undo prompt is pending.
        LoadFoldersCommand = new(() => RunAsync(LoadFoldersAsync), () => CanChoose && SelectedAccount.Length > 0);
        PrepareCommand = new(() => RunAsync(PrepareAsync), () => CanChoose && SelectedFolder is not null);
        // Needs a plan with at least one message; a plan flagged for protected acknowledgement
        // also needs ProtectedAcknowledged set.
        ConfirmCommand = new(() => RunAsync(ConfirmAsync), () =>
            !IsBusy && Plan is { MessageCount: > 0 } && (!NeedsProtectedAcknowledgement || ProtectedAcknowledged));
        CancelConfirmationCommand = new(ClearConfirmation, () => !IsBusy && (Plan is not null || IsUndoConfirmation));
        RequestUndoCommand = new(() =>
        {
            // Any pending empty plan is discarded first, so the empty prompt and the undo prompt
            // never show together.
            ClearConfirmation();
            IsUndoConfirmation = true;
            Refresh();
        }, () => !IsBusy && _undoPlan is not null && _undoRemaining > 0);
        ConfirmUndoCommand = new(() => RunAsync(UndoAsync), () => !IsBusy && IsUndoConfirmation && _undoRemaining > 0);
        StopCommand = new(() => _operation?.Cancel(), () => IsBusy);
        CloseCommand = new(() =>
        {
            ClearConfirmation();
            IsOpen = false;
        }, () => !IsBusy);
    }

    public Func<bool>? CanOpenProvider { get; set; }

    /// <summary>Supplies all currently connected mailboxes.</summary>
    public Func<IReadOnlyList<string>>? AccountsProvider { get; set; }

    /// <summary>Connects and authenticates the selected mailbox.</summary>
    public Func<string, Task<bool>>? AccountActivatorAsync { get; set; }

    public bool IsAvailable => _service is not null;
    /// <summary>
    /// CanChoose is computed, so each setter it reads raises it explicitly alongside Refresh.
    /// </summary>
    public bool IsOpen { get => _isOpen; private set { if (SetProperty(ref _isOpen, value)) { OnPropertyChanged(nameof(CanChoose)); Refresh(); } } }
    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(CanChoose)); Refresh(); } }
    }
    public bool CanChoose => IsOpen && !IsBusy && Plan is null && !IsUndoConfirmation;
    public string SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            // Null is stored as an empty string, so the length check in LoadFoldersCommand's guard
            // never sees null; folders, selection and any plan belong to the old account and are
            // dropped.
            if (SetProperty(ref _selectedAccount, value ?? ""))
            {
                Folders.Clear();
                SelectedFolder = null;
                ClearConfirmation();
                Refresh();
            }
        }
    }
    public OrganizationMailboxFolder? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            if (SetProperty(ref _selectedFolder, value))
            {
                // A plan belongs to one folder, so any new selection discards it and its
                // acknowledgement.
                ClearConfirmation();
                Refresh();
            }
        }
    }
    public OrganizationFolderEmptyPlan? Plan
    {
        get => _plan;
        private set
        {
            if (SetProperty(ref _plan, value))
            {
                OnPropertyChanged(nameof(HasPlan));
                OnPropertyChanged(nameof(NeedsProtectedAcknowledgement));
                OnPropertyChanged(nameof(ConfirmationText));
                OnPropertyChanged(nameof(CanChoose));
                Refresh();
            }
        }
    }
    public bool HasPlan => Plan is not null;
    public bool NeedsProtectedAcknowledgement => Plan?.RequiresProtectedAcknowledgement == true;
    public bool ProtectedAcknowledged
    {
        get => _protectedAcknowledged;
        set { if (SetProperty(ref _protectedAcknowledged, value)) Refresh(); }
    }
    public bool IsUndoConfirmation
    {
        get => _undoConfirmation;
        private set { if (SetProperty(ref _undoConfirmation, value)) { OnPropertyChanged(nameof(CanChoose)); OnPropertyChanged(nameof(UndoConfirmationText)); Refresh(); } }
    }
    /// <summary>
    /// N0 formatting groups digits by the current culture; for example, 1234 messages shows as
    /// 1,234 under an English culture.
    /// </summary>
    public string ConfirmationText => Plan is null ? "" :
        $"Move {Plan.MessageCount:N0} messages from {Plan.FolderFullName} on {Plan.AccountEmail} to this account's Trash?\nThe folder stays. New arrivals after this snapshot are left in place.";
    public string UndoConfirmationText => _undoPlan is null ? "" :
        $"Restore {_undoRemaining:N0} confirmed messages from Trash to {_undoPlan.FolderFullName} on {_undoPlan.AccountEmail}?";
    public string UndoLabel => $"Undo last folder empty ({_undoRemaining:N0})";
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public AsyncCommand LoadFoldersCommand { get; }
    public AsyncCommand PrepareCommand { get; }
    public AsyncCommand ConfirmCommand { get; }
    public RelayCommand CancelConfirmationCommand { get; }
    public RelayCommand RequestUndoCommand { get; }
    public AsyncCommand ConfirmUndoCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand CloseCommand { get; }

    public void Open(string activeEmail)
    {
        ClearConfirmation();
        Accounts.Clear();
        Folders.Clear();
        SelectedFolder = null;
        // Falls back to just activeEmail when no provider is set; blank entries are dropped and
        // duplicates are removed ignoring case, keeping the first spelling.
        foreach (var account in (AccountsProvider?.Invoke() ?? [activeEmail]).Where(email => !string.IsNullOrWhiteSpace(email)).Distinct(StringComparer.OrdinalIgnoreCase))
            Accounts.Add(account);
        // Prefers the active account if it is listed, compared case-insensitively, then the first
        // account, then empty; empty leaves LoadFoldersCommand disabled.
        SelectedAccount = Accounts.FirstOrDefault(email => email.Equals(activeEmail, StringComparison.OrdinalIgnoreCase))
            ?? Accounts.FirstOrDefault() ?? "";
        IsOpen = true;
        Status = "Choose an account, load its folders, then prepare a folder snapshot. Nothing moves during preparation.";
    }

    public void CancelOperation() => _operation?.Cancel();

    private void ClearConfirmation()
    {
        Plan = null;
        // Reset so that a later plan needs a fresh acknowledgement.
        ProtectedAcknowledged = false;
        IsUndoConfirmation = false;
        OnPropertyChanged(nameof(CanChoose));
        Refresh();
    }

    private async Task<bool> ActivateAsync(string email)
    {
        // A missing activator counts as a failure, so each operation stops early with the
        // connection message.
        if (AccountActivatorAsync is null || !await AccountActivatorAsync(email))
        {
            Status = "The selected account could not be connected. Check its connection and try again.";
            return false;
        }
        return true;
    }

    private Task RunAsync(Func<CancellationToken, Task> action) => ActiveOperation = ExecuteAsync(action);

    private async Task ExecuteAsync(Func<CancellationToken, Task> action)
    {
        IsBusy = true;
        // Because the source is linked, cancelling the lifetime token also stops the operation and
        // ends in the OperationCanceledException branch.
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime);
        try
        {
            await action(_operation.Token);
        }
        catch (OperationCanceledException)
        {
            // Every failure branch clears the pending prompt but leaves _undoPlan and
            // _undoRemaining alone, so earlier receipts stay usable.
            ClearConfirmation();
            Status = "Stopped. Only server-confirmed moves count as completed; available Undo receipts are retained.";
        }
        catch (OrganizationException ex)
        {
            ClearConfirmation();
            // A conflict means the snapshot no longer matches the server, so the user is sent back
            // to reload and prepare.
            Status = ex.FailureKind == OrganizationFailureKind.Conflict
                ? "The account, folder or message snapshot changed. Load folders and prepare again. Existing confirmed Undo receipts are retained."
                : "The folder operation could not finish safely. Check the connection or folder and try again. No unverified success is reported.";
        }
        catch
        {
            ClearConfirmation();
            Status = "The folder operation could not finish safely. No unverified success is reported; existing Undo receipts are retained.";
        }
        finally
        {
            _operation?.Dispose();
            _operation = null;
            // IsBusy is cleared last, after the source is gone, so commands re-enabled by it start
            // with no stale source.
            IsBusy = false;
        }
    }

    private async Task LoadFoldersAsync(CancellationToken token)
    {
        Status = "Loading the selected account's folders…";
        if (!await ActivateAsync(SelectedAccount)) return;
        // The service call takes no account, so activation has to succeed first; on failure the
        // previous folder list is kept.
        var choices = await _service.GetFolderEmptyChoicesAsync(token);
        Folders.Clear();
        foreach (var folder in choices) Folders.Add(folder);
        // Reloading clears the selection, so a plan can only be prepared from a folder chosen in
        // the fresh list.
        SelectedFolder = null;
        Status = "Choose the exact folder. Trash and aggregate All Mail views are excluded.";
    }

    private async Task PrepareAsync(CancellationToken token)
    {
        var folder = SelectedFolder;
        if (folder is null) return;
        Status = "Preparing a read-only snapshot of the chosen folder…";
        if (!await ActivateAsync(SelectedAccount)) return;
        // A zero-message plan is still kept: ConfirmCommand stays disabled for it, and CanChoose
        // stays false until cancel or a new selection clears it.
        Plan = await _service.PrepareFolderEmptyAsync(folder.FolderId, token);
        Status = Plan.MessageCount == 0
            ? "This folder has no messages to move."
            : "Review the account, folder and snapshot count before confirming. Confirming another empty action replaces the previous folder-empty Undo choice.";
    }

    /// <summary>
    /// Reports are marshalled to the dispatcher of the thread that calls Progress; the status shows
    /// effective processed and server-verified counts with the current stage.
    /// </summary>
    private IProgress<OrganizationMoveProgress> Progress(string verb) => new DispatcherProgress<OrganizationMoveProgress>(Dispatcher.CurrentDispatcher, update =>
        Status = $"{verb} · {update.EffectiveProcessed:N0} of {update.Total:N0} processed · {update.EffectiveVerified:N0} server-verified · {update.Stage}");

    private async Task ConfirmAsync(CancellationToken token)
    {
        var plan = Plan;
        if (plan is null) return;
        // Activates the account stored in the plan, not the current selection.
        if (!await ActivateAsync(plan.AccountEmail)) return;
        var result = await _service.EmptyFolderAsync(plan.PlanId, ProtectedAcknowledged, Progress("Moving to Trash"), token);
        // Counts only valid receipts whose candidate id is also in MovedCandidateIds; a null list
        // gives zero. For example, 5 receipts with 4 valid and 3 of those listed gives 3.
        var verificationCount = result.VerifiedMoves?.Count(receipt => receipt.IsValid && result.MovedCandidateIds.Contains(receipt.CandidateId)) ?? 0;
        // A run with no verified moves keeps the previous undo target instead of replacing it.
        if (verificationCount > 0)
        {
            _undoPlan = plan;
            _undoRemaining = verificationCount;
            OnPropertyChanged(nameof(UndoLabel));
        }
        ClearConfirmation();
        // For example, Requested 100 and Moved 97 reports 3 not confirmed; Math.Max keeps that
        // figure from going negative.
        Status = $"{result.Moved:N0} of {result.Requested:N0} moves server-confirmed; {Math.Max(0, result.Requested - result.Moved):N0} not confirmed. The folder remains. New arrivals may remain there.";
        if (!result.Completed) Status += " The operation stopped before completion; Undo is available for confirmed moves.";
    }
    private async Task UndoAsync(CancellationToken token)
    {
        var plan = _undoPlan;
        if (plan is null) return;
        if (!await ActivateAsync(plan.AccountEmail)) return;
        var result = await _service.UndoFolderEmptyAsync(plan.PlanId, Progress("Restoring from Trash"), token);
        var restored = result.VerifiedMoves?.Count(receipt => receipt.IsValid && result.MovedCandidateIds.Contains(receipt.CandidateId)) ?? 0;
        // For example, 40 remaining and 15 restored leaves 25; at zero both undo commands disable,
        // though _undoPlan stays set.
        _undoRemaining = Math.Max(0, _undoRemaining - restored);
        IsUndoConfirmation = false;
        OnPropertyChanged(nameof(UndoLabel));
        Refresh();
        Status = $"{restored:N0} restores server-confirmed; {_undoRemaining:N0} messages still eligible for this Undo. Nothing unverified is counted as restored.";
    }

    /// <summary>
    /// Re-evaluates every command guard; any state change that a guard reads has to end here.
    /// </summary>
    private void Refresh()
    {
        LoadFoldersCommand.NotifyCanExecuteChanged();
        PrepareCommand.NotifyCanExecuteChanged();
        ConfirmCommand.NotifyCanExecuteChanged();
        CancelConfirmationCommand.NotifyCanExecuteChanged();
        RequestUndoCommand.NotifyCanExecuteChanged();
        ConfirmUndoCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        CloseCommand.NotifyCanExecuteChanged();
    }
}
