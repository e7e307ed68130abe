using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// The licence page: shows the Pro status, activates a registration key on this PC and deactivates
/// it. The shell learns of a change through Activated and Deactivated and passes every status back
/// through UpdateContext.
/// </summary>
public sealed class LicenseViewModel : ObservableObject, IDisposable
{
    private readonly IProLicenseService _licenseService;
    private readonly IInternalDiagnosticLog _diagnosticLog;
    private readonly CancellationTokenSource _lifetime = new();
    private ProLicenseStatus _status = ProLicenseStatus.Missing;
    private LicenseUiState _state = LicenseUiState.Ready;
    private bool _isConnected;
    private bool _disposed;
    private string _registrationKey = string.Empty;
    private string _message = string.Empty;

    public LicenseViewModel(IProLicenseService licenseService, IInternalDiagnosticLog diagnosticLog)
    {
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _diagnosticLog = diagnosticLog ?? throw new ArgumentNullException(nameof(diagnosticLog));

        ActivateCommand = new AsyncCommand(ActivateAsync, CanActivate);
        DeactivateCommand = new AsyncCommand(DeactivateAsync, () => IsActive);
        ContinueCommand = new RelayCommand(() => ContinueRequested?.Invoke());
    }

    /// <summary>Raised with the new, valid status after a key was activated.</summary>
    public event Action<ProLicenseStatus>? Activated;

    public event Action? Deactivated;

    public event Action? ContinueRequested;

    public AsyncCommand ActivateCommand { get; }

    public AsyncCommand DeactivateCommand { get; }

    public RelayCommand ContinueCommand { get; }

    public LicenseUiState State
    {
        get => _state;
        private set
        {
            if (!SetProperty(ref _state, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(IsActivating));
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(LicenseSummary));
            OnPropertyChanged(nameof(ContinueText));
            ActivateCommand.NotifyCanExecuteChanged();
            DeactivateCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsActive => State == LicenseUiState.Active;

    public bool IsActivating => State == LicenseUiState.Activating;

    public bool HasError => State == LicenseUiState.Error;

    /// <summary>
    /// The key as typed. It is kept while the page is hidden, so the user can come back and finish
    /// it, and cleared once it is activated.
    /// </summary>
    public string RegistrationKey
    {
        get => _registrationKey;
        set
        {
            if (!SetProperty(ref _registrationKey, value ?? string.Empty))
            {
                return;
            }

            // Editing the key after a refused activation starts over.
            if (State == LicenseUiState.Error)
            {
                State = LicenseUiState.Ready;
                Message = string.Empty;
            }

            ActivateCommand.NotifyCanExecuteChanged();
        }
    }

    public string Message
    {
        get => _message;
        private set
        {
            if (SetProperty(ref _message, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasMessage));
            }
        }
    }

    public bool HasMessage => Message.Length > 0;

    /// <summary>
    /// Edition, masked key and dates of the active licence; empty while none is active.
    /// </summary>
    public string LicenseSummary
    {
        get
        {
            if (!IsActive)
            {
                return string.Empty;
            }

            var parts = new List<string> { $"{_status.Edition} edition" };
            if (!string.IsNullOrWhiteSpace(_status.MaskedKey))
            {
                parts.Add($"key {_status.MaskedKey}");
            }

            if (_status.ActivatedOn is { } activatedOn)
            {
                parts.Add($"activated {activatedOn:d}");
            }

            parts.Add(_status.ExpiresOn is { } expiresOn ? $"valid until {expiresOn:d}" : "no expiry date");
            if (_status.UpdateCoverageExpiresOn is { } updatesUntil)
            {
                parts.Add($"updates until {updatesUntil:d}");
            }

            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Continue leads to the organization page when Pro is active and a mailbox is connected, and
    /// to the connection page otherwise.
    /// </summary>
    public string ContinueText => IsActive && _isConnected ? "Continue to Inbox organization" : "Continue to your mailbox";

    /// <summary>
    /// Takes the shell's current connection and licence status. While an activation runs, its own
    /// result decides the state; a refused activation keeps its message until the key is edited
    /// or the page is shown again.
    /// </summary>
    public void UpdateContext(bool isConnected, ProLicenseStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        _isConnected = isConnected;
        _status = status;
        if (State != LicenseUiState.Activating)
        {
            if (status.IsValid)
            {
                State = LicenseUiState.Active;
                Message = string.Empty;
            }
            else if (State != LicenseUiState.Error)
            {
                State = LicenseUiState.Ready;
                Message = DescribeFailure(status.FailureKind);
            }
        }

        OnPropertyChanged(nameof(LicenseSummary));
        OnPropertyChanged(nameof(ContinueText));
    }

    /// <summary>
    /// Called each time the page is opened: an old error is cleared, the typed key is kept.
    /// </summary>
    public void PrepareForDisplay()
    {
        if (State == LicenseUiState.Activating)
        {
            return;
        }

        if (State == LicenseUiState.Error)
        {
            State = LicenseUiState.Ready;
        }

        Message = IsActive ? string.Empty : DescribeFailure(_status.FailureKind);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    private bool CanActivate() =>
        !_disposed && State is (LicenseUiState.Ready or LicenseUiState.Error) && !string.IsNullOrWhiteSpace(RegistrationKey);

    private async Task ActivateAsync()
    {
        State = LicenseUiState.Activating;
        Message = "Checking the registration key…";
        try
        {
            var status = await _licenseService.ActivateAsync(RegistrationKey.Trim(), _lifetime.Token).ConfigureAwait(true);
            _status = status;
            if (!status.IsValid)
            {
                State = LicenseUiState.Error;
                var reason = DescribeFailure(status.FailureKind);
                Message = reason.Length > 0 ? reason : "The registration key could not be activated.";
                await LogEventSafelyAsync("License", "Pro activation refused.", new Dictionary<string, string?>
                {
                    ["failureKind"] = status.FailureKind.ToString()
                });
                return;
            }

            _registrationKey = string.Empty;
            OnPropertyChanged(nameof(RegistrationKey));
            State = LicenseUiState.Active;
            Message = string.Empty;
            await LogEventSafelyAsync("License", "Pro activated.", new Dictionary<string, string?>
            {
                ["edition"] = status.Edition,
                ["keyFingerprint"] = status.KeyFingerprint,
                ["expiresOn"] = status.ExpiresOn?.ToString("yyyy-MM-dd")
            });
            Activated?.Invoke(status);
        }
        catch (OperationCanceledException)
        {
            // Only closing the app cancels an activation; nothing is shown any more.
        }
        catch (Exception exception)
        {
            State = LicenseUiState.Error;
            Message = "The registration key could not be activated. Try again, or contact support if it keeps failing.";
            await LogExceptionSafelyAsync("License", "Pro activation failed.", exception);
        }
    }

    private async Task DeactivateAsync()
    {
        try
        {
            await _licenseService.DeactivateAsync(_lifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            // The activation is still in place, so the page stays active and says so.
            Message = "Pro could not be deactivated on this PC. Try again.";
            await LogExceptionSafelyAsync("License", "Pro deactivation failed.", exception);
            return;
        }

        _status = ProLicenseStatus.Missing;
        State = LicenseUiState.Ready;
        await LogEventSafelyAsync("License", "Pro deactivated.", new Dictionary<string, string?>());
        Deactivated?.Invoke();
        // Set after the shell has passed the Basic status back, which would clear it.
        Message = DescribeFailure(ProLicenseFailureKind.Deactivated);
    }

    private static string DescribeFailure(ProLicenseFailureKind failureKind) => failureKind switch
    {
        ProLicenseFailureKind.None or ProLicenseFailureKind.NotActivated => string.Empty,
        ProLicenseFailureKind.InvalidKey => "This registration key is not valid. Check that it was copied completely.",
        ProLicenseFailureKind.Deactivated => "Pro was deactivated on this PC. Enter a registration key to activate it again.",
        ProLicenseFailureKind.Revoked => "This registration key is no longer valid. Contact support.",
        ProLicenseFailureKind.SignatureInvalid => "The saved activation could not be verified. Enter your registration key again.",
        ProLicenseFailureKind.MachineMismatch => "The saved activation belongs to another PC. Enter your registration key to activate this PC.",
        ProLicenseFailureKind.IntegrityFailed => "E-Mail Janitor could not verify its own files. Reinstall the app, then activate again.",
        _ => "Pro is not active on this PC."
    };

    private async ValueTask LogEventSafelyAsync(string category, string message, IReadOnlyDictionary<string, string?> context)
    {
        // CancellationToken.None lets the log write finish even while the app is closing.
        try { await _diagnosticLog.WriteEventAsync(category, message, context, CancellationToken.None); }
        catch { /* Logging must never interrupt licence handling. */ }
    }

    private async ValueTask LogExceptionSafelyAsync(string category, string message, Exception exception)
    {
        try { await _diagnosticLog.WriteExceptionAsync(category, message, exception, cancellationToken: CancellationToken.None); }
        catch { /* Logging must never interrupt licence handling. */ }
    }
}
