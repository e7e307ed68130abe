namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// One account typed on the connection screen: a numbered slot (1–3) or an entry of the overflow
/// list (slot number 0). Entries are compared by reference, so each row is its own object.
/// </summary>
public sealed class PendingConnectionAccount : ObservableObject
{
    private string _emailAddress = string.Empty;
    private string _appPassword = string.Empty;
    private bool _isSaved;
    private bool _isActive;
    private string _errorText = string.Empty;
    private AccountSlotStatusKind _status;
    private string _statusText = string.Empty;

    /// <summary>
    /// 1–3 for the fixed slots; 0 for entries of the overflow list.
    /// </summary>
    public int SlotNumber { get; init; }

    public string EmailAddress
    {
        get => _emailAddress;
        set
        {
            if (SetProperty(ref _emailAddress, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsBlank));
            }
        }
    }

    public string AppPassword
    {
        get => _appPassword;
        set
        {
            if (SetProperty(ref _appPassword, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsBlank));
            }
        }
    }

    /// <summary>
    /// The address has a stored credential, so it can connect without a typed password.
    /// </summary>
    public bool IsSaved
    {
        get => _isSaved;
        private set => SetProperty(ref _isSaved, value);
    }

    /// <summary>
    /// The stored account is the one currently connected.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    /// <summary>
    /// Neither an address nor a password has been typed.
    /// </summary>
    public bool IsBlank => string.IsNullOrWhiteSpace(EmailAddress) && string.IsNullOrEmpty(AppPassword);

    public string ErrorText
    {
        get => _errorText;
        set
        {
            if (SetProperty(ref _errorText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public AccountSlotStatusKind Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value ?? string.Empty);
    }

    public void SetStatus(AccountSlotStatusKind status, string statusText)
    {
        Status = status;
        StatusText = statusText;
    }

    /// <summary>
    /// Clears the status and the error text before the entry is checked again.
    /// </summary>
    public void ResetStatus()
    {
        SetStatus(AccountSlotStatusKind.Idle, string.Empty);
        ErrorText = string.Empty;
    }

    /// <summary>
    /// Empties the entry: address, password, saved and active state, status and error.
    /// </summary>
    public void Clear()
    {
        EmailAddress = string.Empty;
        ClearPassword();
        IsSaved = false;
        IsActive = false;
        ResetStatus();
    }

    public void ClearPassword()
    {
        AppPassword = string.Empty;
    }

    public void MarkSaved(string emailAddress)
    {
        EmailAddress = emailAddress;
        IsSaved = true;
    }

    public void MarkNotSaved()
    {
        IsSaved = false;
    }

    /// <summary>
    /// Moves what was typed in this slot into a new overflow entry and leaves the slot empty.
    /// </summary>
    public PendingConnectionAccount TakeForList()
    {
        var entry = new PendingConnectionAccount
        {
            EmailAddress = EmailAddress.Trim(),
            AppPassword = AppPassword,
            IsSaved = IsSaved,
            IsActive = IsActive,
        };
        entry.SetStatus(Status, StatusText);
        Clear();
        return entry;
    }
}
