/*
 * Shows one moved message from a completed run, built from a valid receipt, with display fallbacks
 * for a blank sender name, a blank subject and a missing date. Selection depends on undo state,
 * and the owner's selectionChanged callback runs whenever the effective selection changes.
 * MarkUndone swaps in the server-verified restore receipt after checking that it belongs to this
 * candidate. It then clears the selection, sets IsUndone and notifies the owner once.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class OrganizationRunMessageViewModel : ObservableObject
{
    private readonly Action _selectionChanged;
    private OrganizationMovedMessageReceipt _receipt;
    private bool _isSelected;
    private bool _isUndone;
    private string _undoDestinationDisplayName = string.Empty;

    public OrganizationRunMessageViewModel(
        OrganizationMovedMessageReceipt receipt, Action selectionChanged)
    {
        _receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
        if (!receipt.IsValid)
        {
            throw new ArgumentException(
                "A post-run message requires a valid server-verified move receipt.", nameof(receipt));
        }
        _selectionChanged = selectionChanged ?? throw new ArgumentNullException(nameof(selectionChanged));
        CandidateId = receipt.CandidateId;
        // A blank sender name falls back to the sender address.
        SenderName = string.IsNullOrWhiteSpace(receipt.SenderName)
            ? receipt.SenderAddress : receipt.SenderName.Trim();
        SenderAddress = receipt.SenderAddress.Trim();
        Subject = string.IsNullOrWhiteSpace(receipt.Subject)
            ? "(No subject)" : receipt.Subject.Trim();
        ReceivedAt = receipt.ReceivedAt;
    }

    public OrganizationMovedMessageReceipt Receipt => _receipt;
    public Guid CandidateId { get; }
    public string SenderName { get; }
    public string SenderAddress { get; }
    public string Subject { get; }
    public DateTimeOffset? ReceivedAt { get; }
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // An undone message can never be selected. Setting true on it stores false, and if the
            // value was already false nothing changes and the callback is skipped.
            if (SetProperty(ref _isSelected, value && !IsUndone))
            {
                _selectionChanged();
            }
        }
    }
    public bool IsUndone
    {
        get => _isUndone;
        private set
        {
            // IsUndoAvailable and UndoStatusText are derived from IsUndone, so they are notified
            // only when IsUndone actually changes.
            if (!SetProperty(ref _isUndone, value)) return;
            OnPropertyChanged(nameof(IsUndoAvailable));
            OnPropertyChanged(nameof(UndoStatusText));
        }
    }
    public bool IsUndoAvailable => !IsUndone;
    public string UndoStatusText => IsUndone
        ? "Restored to " + _undoDestinationDisplayName + " and confirmed on the server"
        : string.Empty;
    /// <summary>
    /// The received time is converted to local time; a null ReceivedAt shows "Date unavailable".
    /// </summary>
    public string ReceivedDisplay => ReceivedAt?.LocalDateTime.ToString("MMM d, yyyy · h:mm tt")
        ?? "Date unavailable";

    public void MarkUndone(
        OrganizationMovedMessageReceipt verifiedRestoreReceipt,
        string restoreDestinationDisplayName)
    {
        ArgumentNullException.ThrowIfNull(verifiedRestoreReceipt);
        if (!verifiedRestoreReceipt.IsValid || verifiedRestoreReceipt.CandidateId != CandidateId)
        {
            throw new ArgumentException(
                "The server-verified undo receipt does not match this completed-run message.",
                nameof(verifiedRestoreReceipt));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(restoreDestinationDisplayName);
        _receipt = verifiedRestoreReceipt;
        _undoDestinationDisplayName = restoreDestinationDisplayName.Trim();
        // The field is written directly instead of through IsSelected, so the callback runs only
        // once, at the end, after all state has been updated.
        _isSelected = false;
        OnPropertyChanged(nameof(Receipt));
        OnPropertyChanged(nameof(IsSelected));
        // This comes after the display name is stored, so the UndoStatusText notification raised
        // here reads the new destination.
        IsUndone = true;
        _selectionChanged();
    }
}
