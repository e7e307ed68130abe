/*
 * Runs the main window's account and navigation flow. It fills a connection form from typing, a
 * saved credential or a batch slot, checks the endpoint, connects through the shared
 * IEmailConnection, stores the credential and refreshes the licence before handing the live
 * account to the BasicClean and Organization child view models. For Pro, a multi-account
 * Organization queue visits the checked saved accounts one at a time, reconnecting each mailbox,
 * collecting a review snapshot per mailbox and writing checkpoints so an interrupted pass can
 * resume after restart. Navigation between sections is a single CurrentSection value, and most
 * state changes end in RefreshCommandState because nearly every command's CanExecute depends on
 * IsBusy, IsConnected, IsProEnabled and child view model flags.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.Sorting;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// Owns the child view models passed in: it subscribes to their events in the constructor,
/// unsubscribes in DisposeAsync, and disposes License, BasicClean, Organization and the connection
/// there, in that order.
/// </summary>
public sealed class ConnectionViewModel : ObservableObject, IAsyncDisposable
{
    private readonly IEmailProviderResolver _providerResolver;
    private readonly IEmailConnection _emailConnection;
    private readonly ICredentialVault _credentialVault;
    private readonly LocalOrganizationAccountSelectionStore _organizationAccountSelectionStore;
    private readonly IEmailOAuthTokenProvider _oauthTokenProvider;
    private readonly ConnectionMessageFactory _messageFactory;
    private readonly IInternalDiagnosticLog _diagnosticLog;
    private readonly IProLicenseService _proLicenseService;
    /// <summary>
    /// Token handed to nearly every vault, store and connection call; ShutdownAsync cancels it, so
    /// pending work ends and later entitlement refreshes and scheduler runs return early.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Serialises RefreshEntitlementAsync so two overlapping refreshes cannot interleave their
    /// status writes; DisposeAsync waits on it before disposing it.
    /// </summary>
    private readonly SemaphoreSlim _entitlementGate = new(1, 1);
    /// <summary>
    /// Taken with a zero timeout by the scheduler, so a tick that overlaps a running scheduled scan
    /// returns Deferred instead of queueing behind it.
    /// </summary>
    private readonly SemaphoreSlim _scheduledScanGate = new(1, 1);

    /// <summary>
    /// Shown as the provider hint whenever the typed address has no release provider key.
    /// </summary>
    private const string ReleaseSupportLine = "E-Mail Janitor 1.0 supports Gmail and Yahoo Mail with a provider-issued app password.";

    private string _emailAddress = string.Empty;
    private string _appPassword = string.Empty;
    private string _server = string.Empty;
    /// <summary>
    /// Kept as text because the form binds it directly; TryBuildEndpoint parses and range-checks it
    /// when an endpoint is needed.
    /// </summary>
    private string _port = "993";
    private EncryptionOption _selectedEncryption;
    private AuthenticationOption _selectedAuthentication;
    private string _providerHint = "Enter your Gmail or Yahoo Mail address.";
    private ConnectionUiState _state;
    private ConnectionMessage _message;
    private bool _isAdvancedOpen;
    /// <summary>
    /// Set when the user edits server, port or encryption through the properties; while set,
    /// changing the address or authentication no longer overwrites the endpoint with the resolved
    /// provider profile. Applying a stored credential or a typed slot entry resets it.
    /// </summary>
    private bool _endpointEdited;
    /// <summary>
    /// While false, ApplyProviderProfile replaces the authentication choice with the profile's
    /// recommended option; ApplyStoredAuthentication sets it for any non-default stored method.
    /// </summary>
    private bool _authenticationEdited;
    /// <summary>
    /// Makes InitializeAsync run once; later calls return immediately.
    /// </summary>
    private bool _initialized;
    private NavigationSection _currentSection;

    public RelayCommand ShowDashboardCommand { get; }

    public RelayCommand ShowSettingsCommand { get; }

    public RelayCommand ShowInboxCleanupCommand { get; }

    public DashboardViewModel Dashboard { get; }

    /// <summary>
    /// Holds both the last visited work page and the saved-accounts sort, each written by
    /// load-modify-save.
    /// </summary>
    private readonly LocalUiPreferencesStore _uiPreferencesStore = new();
    private readonly MultiColumnSortState _savedAccountsSortState = new();

    private bool _isProEnabled;
    private bool _entitlementInitialized;
    private ProLicenseStatus _proLicenseStatus = ProLicenseStatus.Missing;
    private SavedEmailAccountViewModel? _selectedSavedAccount;
    /// <summary>
    /// Raised during account switches and removals and folded into IsBusy so commands are disabled
    /// while the live session changes hands.
    /// </summary>
    private bool _accountSwitchInProgress;
    private readonly LocalOrganizationScanRecoveryStore _scanRecoveryStore = new();
    /// <summary>
    /// Ordered addresses for the current queue pass; a resume replaces it with the plan built from
    /// the previous queue and the completed set.
    /// </summary>
    private readonly List<string> _organizationAccountQueue = [];
    /// <summary>
    /// Case-insensitive, so an address completed under one capitalisation is not scanned again
    /// under another.
    /// </summary>
    private readonly HashSet<string> _organizationAccountsCompletedThisCycle = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One snapshot per mailbox that produced a review, empty result or completion this cycle; they
    /// are combined into one review when the pass ends and written into every checkpoint.
    /// </summary>
    private readonly List<OrganizationReviewSnapshot> _organizationReviewSnapshots = [];
    /// <summary>
    /// Settings fingerprint captured when a pass starts or a checkpoint is restored. Null means no
    /// recoverable review exists, which also disables PersistRecoveryReviewChanges; a resume whose
    /// fingerprint differs from the current one starts a full new scan.
    /// </summary>
    private string? _scanRecoverySettings;
    private bool _organizationQueueActive;
    private bool _organizationScanRetryPending;
    /// <summary>
    /// True while the queue loop or an event-triggered checkpoint save runs; the Organization state
    /// handler ignores transitions then, and AdvanceOrganizationQueueAsync refuses to start a
    /// second loop.
    /// </summary>
    private bool _organizationQueueTransitioning;
    /// <summary>
    /// True from the moment a mailbox scan is started until its outcome is recorded; the state
    /// handler only reacts to queue outcomes while it is set.
    /// </summary>
    private bool _organizationQueueWaitingForOutcome;
    /// <summary>
    /// Index of the next queued address. It is incremented before a mailbox is processed, so during
    /// that mailbox it equals the one-based ordinal shown in status text and position minus one is
    /// the current entry.
    /// </summary>
    private int _organizationQueuePosition;
    /// <summary>
    /// Previous Organization.State, kept so the handler can tell transitions apart, for example
    /// Ready after Review from Ready after Scanning.
    /// </summary>
    private OrganizationUiState _organizationQueueLastState;
    private string _organizationQueueStatus = string.Empty;

    /// <summary>
    /// Wires the child view models to callbacks on this instance, builds the option lists and
    /// commands, and applies the Basic slot limit. AccountSlots and every command must exist before
    /// ApplyEditionToAccountSlots runs, because it ends in RefreshCommandState.
    /// </summary>
    public ConnectionViewModel(
        IEmailProviderResolver providerResolver,
        IEmailConnection emailConnection,
        ICredentialVault credentialVault,
        LocalOrganizationAccountSelectionStore organizationAccountSelectionStore,
        IEmailOAuthTokenProvider oauthTokenProvider,
        ConnectionMessageFactory messageFactory,
        IInternalDiagnosticLog diagnosticLog,
        IProLicenseService proLicenseService,
        BasicCleanViewModel basicClean,
        OrganizationViewModel organization,
        LicenseViewModel license,
        HelpViewModel help)
    {
        _providerResolver = providerResolver;
        _emailConnection = emailConnection;
        _credentialVault = credentialVault;
        _organizationAccountSelectionStore = organizationAccountSelectionStore ?? throw new ArgumentNullException(nameof(organizationAccountSelectionStore));
        _oauthTokenProvider = oauthTokenProvider ?? throw new ArgumentNullException(nameof(oauthTokenProvider));
        _messageFactory = messageFactory;
        _diagnosticLog = diagnosticLog ?? throw new ArgumentNullException(nameof(diagnosticLog));
        _proLicenseService = proLicenseService ?? throw new ArgumentNullException(nameof(proLicenseService));
        BasicClean = basicClean ?? throw new ArgumentNullException(nameof(basicClean));
        Organization = organization ?? throw new ArgumentNullException(nameof(organization));
        License = license ?? throw new ArgumentNullException(nameof(license));
        Help = help ?? throw new ArgumentNullException(nameof(help));
        // Each subscription here has a matching unsubscription in DisposeAsync.
        License.Activated += OnLicenseActivated;
        License.Deactivated += OnLicenseDeactivated;
        License.ContinueRequested += OnLicenseContinueRequested;
        Help.NavigationRequested += OnHelpNavigationRequested;
        Organization.PropertyChanged += OnOrganizationPropertyChanged;
        Organization.FirstRunNoticeDismissed += OnOrganizationFirstRunNoticeDismissed;
        // Organization calls this when a review tab for another address is chosen, so the live
        // connection is switched to that mailbox before its rows are shown.
        Organization.ReviewAccountActivatorAsync = ActivateOrganizationReviewAccountAsync;
        // Clearing both the in-memory fingerprint and the stored checkpoint means neither
        // PersistRecoveryReviewChanges nor the next launch's restore can bring this review back
        // after moves are confirmed.
        Organization.BeforeConfirmedMovesAsync = async () =>
        {
            // Dry-run success is not authorization to reuse it indefinitely. Any later
            // confirmed live run requires a fresh preview in the current process after
            // exact content and scope revalidation.
            _scanRecoverySettings = null;
            await _scanRecoveryStore.ClearAsync().ConfigureAwait(true);
        };
        // Called by Organization when a recovered review changes so the checkpoint on disk follows
        // the edits.
        Organization.RecoveryReviewChanged = PersistRecoveryReviewChanges;
        // The provider page for folder emptying opens only when no connect, switch or queue
        // transition is running and basic cleaning is idle.
        Organization.FolderEmpty.CanOpenProvider = () => !IsBusy &&
            !IsOrganizationQueueActive &&
            !BasicClean.IsBusy;
        Organization.FolderEmpty.AccountActivatorAsync = ActivateOrganizationReviewAccountAsync;

        // The first entry is the default and the reset value. ApplyProviderEndpointOnly picks by
        // value with First, so every encryption a provider profile can return needs an entry here.
        EncryptionOptions =
        [
            new EncryptionOption("SSL/TLS — recommended", ConnectionEncryption.Ssl),
            new EncryptionOption("STARTTLS", ConnectionEncryption.StartTls),
            new EncryptionOption("Automatic", ConnectionEncryption.AutoDetect)
        ];

        // With a single entry, every lookup that falls back to the first option lands on the
        // app-password method.
        AuthenticationOptions =
        [
            new AuthenticationOption(
                "App password",
                EmailAuthenticationMethod.AppPassword,
                EmailOAuthProvider.None,
                "E-Mail Janitor 1.0 supports Gmail and Yahoo Mail with a provider-issued app password. Your normal mailbox password is not requested.")
        ];

        _selectedEncryption = EncryptionOptions[0];
        _selectedAuthentication = AuthenticationOptions[0];
        _message = _messageFactory.Ready();

        // Created before the two providers below; they read the collection on each call, so later
        // refreshes are reflected.
        SavedAccounts = [];
        // Keep the Organization summary's stay-local address list aligned with the saved accounts.
        Organization.FolderEmpty.AccountsProvider = () =>
            SavedAccounts.Select(account => account.EmailAddress).ToArray();
        Organization.OwnEmailAddressesProvider = () =>
            SavedAccounts.Select(account => account.EmailAddress).ToArray();

        // Slot addresses are validated with the same resolver check as the form's IsEmailValid.
        AccountSlots = new AccountSlotList(email => _providerResolver.IsValidEmailAddress(email));
        AccountSlots.PropertyChanged += OnAccountSlotsPropertyChanged;

        // Each CanExecute here is re-evaluated only when RefreshCommandState or a targeted
        // NotifyCanExecuteChanged runs.
        ConnectAllCommand = new AsyncCommand(ConnectAllAccountsAsync, CanConnectAll);
        AddMoreCommand = new RelayCommand(AddMoreAccounts, () => CanEditAccountSlots && AccountSlots.CanAddMore);
        RemovePendingEntryCommand = new RelayCommand<PendingConnectionAccount>(
            RemovePendingEntry,
            entry => CanEditAccountSlots && entry is not null);
        ConnectCommand = new AsyncCommand(ConnectAsync, CanConnect);
        // Disconnecting is blocked while the folder-empty page is open, as is most navigation
        // below.
        DisconnectCommand = new AsyncCommand(DisconnectAsync, () => IsConnected && !IsBusy && !Organization.FolderEmpty.IsOpen);
        AddAnotherAccountCommand = new AsyncCommand(PrepareAddAnotherAccountAsync, CanManageAccounts);
        UseSelectedAccountCommand = new AsyncCommand(UseSelectedAccountAsync, CanUseSelectedAccount);
        SwitchOrganizationAccountTabCommand = new AsyncCommand<SavedEmailAccountViewModel>(
            SwitchOrganizationAccountTabAsync,
            CanSwitchOrganizationAccountTab);
        RemoveSelectedAccountCommand = new AsyncCommand(RemoveSelectedAccountAsync, CanRemoveSelectedAccount);
        OrganizeSelectedAccountsCommand = new AsyncCommand(
            OrganizeSelectedAccountsAsync,
            CanOrganizeSelectedAccounts);
        ToggleAdvancedCommand = new RelayCommand(ToggleAdvanced, () => !IsBusy && !IsConnected);
        ShowConnectionCommand = new RelayCommand(ShowConnection, () => !IsOrganizationQueueActive && !Organization.FolderEmpty.IsOpen);
        ShowBasicCleanCommand = new RelayCommand(ShowBasicClean, () => IsConnected && !IsOrganizationQueueActive && !Organization.FolderEmpty.IsOpen);
        // Unlike the other navigation commands, this one stays available while the Organization
        // queue runs, so the queue's page stays reachable.
        ShowOrganizationCommand = new RelayCommand(ShowOrganization, () => IsConnected && IsProEnabled && !Organization.FolderEmpty.IsOpen);
        ShowLicenseCommand = new RelayCommand(ShowLicense, () => !IsOrganizationQueueActive && !Organization.FolderEmpty.IsOpen);
        ShowHelpCommand = new RelayCommand(ShowHelp, () => !IsOrganizationQueueActive && !Organization.FolderEmpty.IsOpen);
        ContinueAfterConnectionCommand = new RelayCommand(ContinueAfterConnection, () => IsConnected);
        ShowDashboardCommand = new RelayCommand(ShowDashboard, () => !IsOrganizationQueueActive && !Organization.FolderEmpty.IsOpen);
        ShowSettingsCommand = new RelayCommand(ShowSettings, () => !IsOrganizationQueueActive && !Organization.FolderEmpty.IsOpen);
        // Delegates to whichever command the edition would actually run, so the button's enabled
        // state matches the target page.
        ShowInboxCleanupCommand = new RelayCommand(ShowInboxCleanup, () =>
            IsProEnabled ? ShowOrganizationCommand.CanExecute(null) : ShowBasicCleanCommand.CanExecute(null));

        // The Pro flag is passed as a lambda so the dashboard reads the current edition on every
        // refresh.
        Dashboard = new DashboardViewModel(basicClean, organization, () => IsProEnabled);
        // IsProEnabled is still false here, so slots start limited to one account until the first
        // entitlement refresh.
        ApplyEditionToAccountSlots();
    }

    public bool IsDashboardPage => CurrentSection == NavigationSection.Dashboard;

    public bool IsSettingsPage => CurrentSection == NavigationSection.Settings;

    public bool IsInboxCleanupPage => IsBasicPage || IsOrganizationPage;

    /// <summary>
    /// Requires both the UI Connected state and a current account on the connection; either missing
    /// shows the placeholder text.
    /// </summary>
    public string ConnectedAccountDisplay =>
        IsConnected && _emailConnection.CurrentAccount is { } account
            ? $"{account.ProviderDisplayName} ({account.EmailAddress})"
            : "No account connected";

    private void ShowDashboard()
    {
        Dashboard.Refresh();
        CurrentSection = NavigationSection.Dashboard;
    }

    private void ShowSettings()
    {
        // Settings re-activates Organization with the Pro flag so rule settings reflect the
        // connected Pro account.
        if (IsConnected &&
            IsProEnabled &&
            _emailConnection.CurrentAccount is { } organizationAccount)
        {
            Organization.Activate(organizationAccount, proEnabled: true);
        }

        // Called on every visit so the settings page shows the current connection and licence
        // state.
        License.UpdateContext(IsConnected, _proLicenseStatus);
        CurrentSection = NavigationSection.Settings;
    }

    private void ShowInboxCleanup()
    {
        if (IsProEnabled)
        {
            ShowOrganization();
        }
        else
        {
            ShowBasicClean();
        }
    }
    public IReadOnlyList<EncryptionOption> EncryptionOptions { get; }

    public IReadOnlyList<AuthenticationOption> AuthenticationOptions { get; }

    public AsyncCommand ConnectCommand { get; }

    public AsyncCommand DisconnectCommand { get; }

    public AsyncCommand AddAnotherAccountCommand { get; }

    public AsyncCommand UseSelectedAccountCommand { get; }

    public AsyncCommand<SavedEmailAccountViewModel> SwitchOrganizationAccountTabCommand { get; }

    public AsyncCommand RemoveSelectedAccountCommand { get; }

    public AsyncCommand OrganizeSelectedAccountsCommand { get; }

    public RelayCommand ToggleAdvancedCommand { get; }

    public RelayCommand ShowConnectionCommand { get; }

    public RelayCommand ShowBasicCleanCommand { get; }

    public RelayCommand ShowOrganizationCommand { get; }

    public RelayCommand ShowLicenseCommand { get; }

    public RelayCommand ShowHelpCommand { get; }

    public RelayCommand ContinueAfterConnectionCommand { get; }

    public BasicCleanViewModel BasicClean { get; }

    public OrganizationViewModel Organization { get; }

    public LicenseViewModel License { get; }

    public HelpViewModel Help { get; }

    public ObservableCollection<SavedEmailAccountViewModel> SavedAccounts { get; }

    /// <summary>
    /// An unchanged value returns early, so neither the dependent notification nor the command
    /// refresh runs.
    /// </summary>
    public SavedEmailAccountViewModel? SelectedSavedAccount
    {
        get => _selectedSavedAccount;
        set
        {
            if (!SetProperty(ref _selectedSavedAccount, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasSelectedSavedAccount));
            RefreshCommandState();
        }
    }

    public bool HasSavedAccounts => SavedAccounts.Count > 0;

    public bool HasSelectedSavedAccount => SelectedSavedAccount is not null;

    public string SavedAccountSummary => SavedAccounts.Count switch
    {
        0 => "No saved accounts",
        1 => "1 account saved on this PC",
        _ => $"{SavedAccounts.Count} accounts saved on this PC"
    };

    /// <summary>
    /// Recomputed on every read; OnSavedAccountPropertyChanged raises the change when a row's
    /// checkbox flips.
    /// </summary>
    public int OrganizationSelectedAccountCount =>
        SavedAccounts.Count(account => account.IsSelectedForOrganization);

    public string OrganizationSelectionSummary => OrganizationSelectedAccountCount switch
    {
        0 => "No accounts selected for Organization",
        1 => "1 account will be organized",
        _ => $"{OrganizationSelectedAccountCount} accounts will be organized"
    };

    /// <summary>
    /// True from the start of a multi-account pass until it finishes, pauses or stops; it makes
    /// IsBusy true for that whole span.
    /// </summary>
    public bool IsOrganizationQueueActive
    {
        get => _organizationQueueActive;
        private set
        {
            if (SetProperty(ref _organizationQueueActive, value))
            {
                // Reuse the app-wide operational guard so ordinary IMAP commands already
                // disabled during scans, moves and undo also wait for queue transitions.
                OnPropertyChanged(nameof(IsBusy));
                RefreshCommandState();
            }
        }
    }

    public bool HasOrganizationScanRetryPending => _organizationScanRetryPending;

    public string OrganizationScanActionLabel => HasOrganizationScanRetryPending
        ? "Retry interrupted scan"
        : "Clean + organize selected accounts";

    /// <summary>
    /// Raises its notifications and refreshes commands even when the value does not change.
    /// </summary>
    private void SetOrganizationScanRetryPending(bool pending)
    {
        _organizationScanRetryPending = pending;
        OnPropertyChanged(nameof(HasOrganizationScanRetryPending));
        OnPropertyChanged(nameof(OrganizationScanActionLabel));
        RefreshCommandState();
    }

    public string OrganizationQueueStatus
    {
        get => _organizationQueueStatus;
        private set => SetProperty(ref _organizationQueueStatus, value);
    }

    public AccountSlotList AccountSlots { get; }

    public AsyncCommand ConnectAllCommand { get; }

    public RelayCommand AddMoreCommand { get; }

    public RelayCommand<PendingConnectionAccount> RemovePendingEntryCommand { get; }

    /// <summary>
    /// Unless the endpoint was edited, every address change re-resolves the provider profile:
    /// typing a supported address fills server, port, encryption and hint; after the user edits the
    /// port, later address changes keep the custom endpoint. An unchanged value skips all of this.
    /// </summary>
    public string EmailAddress
    {
        get => _emailAddress;
        set
        {
            if (!SetProperty(ref _emailAddress, value))
            {
                return;
            }

            if (!_endpointEdited)
            {
                ApplyProviderProfile(_providerResolver.Resolve(value));
            }

            // Any form edit clears an Error state, so the primary button returns from "Try again"
            // to its normal text.
            ResetRecoverableError();
            RefreshCommandState();
            OnPropertyChanged(nameof(IsEmailValid));
        }
    }

    public string AppPassword
    {
        get => _appPassword;
        set
        {
            if (SetProperty(ref _appPassword, value))
            {
                ResetRecoverableError();
                RefreshCommandState();
            }
        }
    }

    /// <summary>
    /// Writing through this setter marks the endpoint as user-edited; provider and profile code
    /// writes the backing field instead so that flag stays clear.
    /// </summary>
    public string Server
    {
        get => _server;
        set
        {
            if (SetProperty(ref _server, value))
            {
                _endpointEdited = true;
                ResetRecoverableError();
                RefreshCommandState();
            }
        }
    }

    public string Port
    {
        get => _port;
        set
        {
            if (SetProperty(ref _port, value))
            {
                _endpointEdited = true;
                ResetRecoverableError();
                RefreshCommandState();
            }
        }
    }

    public EncryptionOption SelectedEncryption
    {
        get => _selectedEncryption;
        set
        {
            if (SetProperty(ref _selectedEncryption, value))
            {
                _endpointEdited = true;
                ResetRecoverableError();
                RefreshCommandState();
            }
        }
    }

    public AuthenticationOption SelectedAuthentication
    {
        get => _selectedAuthentication;
        set
        {
            if (!SetProperty(ref _selectedAuthentication, value))
            {
                return;
            }

            _authenticationEdited = true;
            // The fixed endpoint is applied only when the user has not edited the endpoint, so a
            // custom server survives switching authentication.
            if (UsesOAuth2 &&
                SelectedAuthentication.OAuthProvider == EmailOAuthProvider.Microsoft &&
                !_endpointEdited)
            {
                ApplyMicrosoftEndpoint();
            }
            else if (UsesAppPassword && !_endpointEdited)
            {
                ApplyProviderProfile(_providerResolver.Resolve(EmailAddress));
            }

            if (UsesOAuth2)
            {
                // Passwords and OAuth tokens are deliberately not interchangeable.
                AppPassword = string.Empty;
            }

            ResetRecoverableError();
            OnPropertyChanged(nameof(UsesAppPassword));
            OnPropertyChanged(nameof(UsesOAuth2));
            OnPropertyChanged(nameof(AuthenticationHelpText));
            OnPropertyChanged(nameof(IsOAuthConfigured));
            OnPropertyChanged(nameof(PrimaryActionText));
            RefreshCommandState();
        }
    }

    public bool UsesAppPassword => SelectedAuthentication.Method == EmailAuthenticationMethod.AppPassword;

    public bool UsesOAuth2 => SelectedAuthentication.Method == EmailAuthenticationMethod.OAuth2;

    /// <summary>
    /// True for every non-OAuth method; for OAuth it asks the token provider about the selected
    /// provider.
    /// </summary>
    public bool IsOAuthConfigured => !UsesOAuth2 || _oauthTokenProvider.IsConfigured(SelectedAuthentication.OAuthProvider);

    public string AuthenticationHelpText => SelectedAuthentication.HelpText;

    public string ProviderHint
    {
        get => _providerHint;
        private set => SetProperty(ref _providerHint, value);
    }

    /// <summary>
    /// The dependent notifications and License.UpdateContext run only on a real change, so the
    /// licence page always sees the latest connection state.
    /// </summary>
    public ConnectionUiState State
    {
        get => _state;
        private set
        {
            if (!SetProperty(ref _state, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsError));
            OnPropertyChanged(nameof(CanEditConnectionDetails));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(PageSubtitle));
            OnPropertyChanged(nameof(CanNavigateAfterConnection));
            License.UpdateContext(IsConnected, _proLicenseStatus);
            RefreshCommandState();
        }
    }

    public ConnectionMessage Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    /// <summary>
    /// Only the two mailbox work pages are persisted; the write runs unawaited and
    /// PersistLastNavigationAsync swallows its errors.
    /// </summary>
    public NavigationSection CurrentSection
    {
        get => _currentSection;
        private set
        {
            if (!SetProperty(ref _currentSection, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsConnectionPage));
            OnPropertyChanged(nameof(IsBasicPage));
            OnPropertyChanged(nameof(IsOrganizationPage));
            OnPropertyChanged(nameof(IsLicensePage));
            OnPropertyChanged(nameof(IsHelpPage));
            OnPropertyChanged(nameof(IsDashboardPage));
            OnPropertyChanged(nameof(IsSettingsPage));
            OnPropertyChanged(nameof(IsInboxCleanupPage));
            // Only the mailbox work pages are restored on the next launch.
            if (value is NavigationSection.BasicClean or NavigationSection.Organization)
            {
                _ = PersistLastNavigationAsync(value);
            }
        }
    }

    public bool IsConnectionPage => CurrentSection == NavigationSection.Connection;

    public bool IsBasicPage => CurrentSection == NavigationSection.BasicClean;

    public bool IsOrganizationPage => CurrentSection == NavigationSection.Organization;

    public bool IsLicensePage => CurrentSection == NavigationSection.License;

    public bool IsHelpPage => CurrentSection == NavigationSection.Help;

    /// <summary>
    /// Gaining Pro with a live account re-activates Organization as Pro; losing Pro while on the
    /// Organization page deactivates it and leaves for Basic Clean or Connection, unless a queued
    /// scan screen is being preserved. Slot limits, edition texts, the licence page and the
    /// dashboard are refreshed in both cases.
    /// </summary>
    public bool IsProEnabled
    {
        get => _isProEnabled;
        private set
        {
            if (!SetProperty(ref _isProEnabled, value))
            {
                return;
            }

            Organization.UpdateProStatus(value);
            if (value && IsConnected && _emailConnection.CurrentAccount is not null)
            {
                Organization.Activate(_emailConnection.CurrentAccount, proEnabled: true);
            }
            else if (!value && IsOrganizationPage && !Organization.PreserveQueuedScanScreen)
            {
                Organization.Deactivate();
                CurrentSection = IsConnected ? NavigationSection.BasicClean : NavigationSection.Connection;
            }

            // Switches the slot limit between one account for Basic and no limit for Pro.
            ApplyEditionToAccountSlots();
            OnPropertyChanged(nameof(IsBasicEdition));
            OnPropertyChanged(nameof(ProductName));
            OnPropertyChanged(nameof(EditionLabel));
            OnPropertyChanged(nameof(ConnectedPrimaryActionText));
            OnPropertyChanged(nameof(ProKeyFingerprint));
            OnPropertyChanged(nameof(LicenseNavigationText));
            License.UpdateContext(IsConnected, _proLicenseStatus);
            Dashboard?.Refresh();
            RefreshCommandState();
        }
    }

    public bool IsBasicEdition => !IsProEnabled;

    public string ProductName => "E-Mail Janitor";

    public string EditionLabel => IsProEnabled ? "PRO" : "BASIC";

    public string ConnectedPrimaryActionText =>
        IsProEnabled ? "Continue to Organization" : "Continue to Basic Clean";

    public string ProKeyFingerprint => _proLicenseStatus.KeyFingerprint;

    public string LicenseNavigationText => IsProEnabled ? "Pro License" : "Unlock Pro";

    public bool IsAdvancedOpen
    {
        get => _isAdvancedOpen;
        private set
        {
            if (SetProperty(ref _isAdvancedOpen, value))
            {
                OnPropertyChanged(nameof(AdvancedActionText));
            }
        }
    }

    /// <summary>
    /// Covers only this view model's own work; BasicClean and Organization busy flags are checked
    /// separately by CanManageAccounts and the command predicates.
    /// </summary>
    public bool IsBusy => State == ConnectionUiState.Connecting || _accountSwitchInProgress || IsOrganizationQueueActive;

    public bool IsConnected => State == ConnectionUiState.Connected;

    public bool CanNavigateAfterConnection => IsConnected;
    public bool IsError => State == ConnectionUiState.Error;

    public bool CanEditConnectionDetails => !IsBusy && !IsConnected;

    public bool IsEmailValid => _providerResolver.IsValidEmailAddress(EmailAddress);

    /// <summary>
    /// Three texts: connected, not connected with saved accounts, and first run with none.
    /// </summary>
    public string PageTitle => IsConnected ? "Account connected" : HasSavedAccounts ? "Manage email accounts" : "Connect your email";

    public string PageSubtitle => IsConnected
        ? "This mailbox is active. You can add, switch, or remove saved Gmail and Yahoo accounts without changing mail on the server."
        : HasSavedAccounts
            ? "Choose a saved mailbox or add another Gmail or Yahoo account. Credentials stay protected by Windows Credential Manager."
            : "E-Mail Janitor 1.0 supports Gmail and Yahoo Mail with a provider-issued app password. Nothing is cleaned or moved during this step.";

    public string PrimaryActionText => State switch
    {
        ConnectionUiState.Connecting => "Connecting…",
        ConnectionUiState.Connected => "Connection verified",
        ConnectionUiState.Error => "Try again",
        _ => "Connect securely"
    };

    public string AdvancedActionText => IsAdvancedOpen ? "Hide advanced Gmail/Yahoo server settings" : "Advanced Gmail/Yahoo server settings";

    /// <summary>
    /// Order matters: the licence is read first because restoring a scan and prefilling slots both
    /// depend on the edition; saved accounts are loaded before the checkpoint restore because it
    /// rejects any queued address that is not a saved account; and navigation restore runs after
    /// both because it reads IsProEnabled and IsConnected.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // RefreshEntitlementAsync handles its own failures, so this await does not throw into the
        // restore below.
        await RefreshEntitlementAsync();

        try
        {
            await RefreshSavedAccountsAsync().ConfigureAwait(true);
            ApplySavedAccountsSort();
            await RestoreOrganizationScanAsync().ConfigureAwait(true);
            await RestoreLastNavigationAsync().ConfigureAwait(true);
            // Falls back to the first saved credential when the vault has no last-used entry.
            var stored = await _credentialVault.LoadLastAsync(_lifetime.Token).ConfigureAwait(true)
                ?? await GetFirstSavedCredentialAsync().ConfigureAwait(true);

            // Runs before the null check so the slots still reflect the saved list when nothing
            // was restored.
            PrefillAccountSlotsFromSaved(stored?.EmailAddress);
            if (stored is null)
            {
                return;
            }

            ApplyStoredCredentialToForm(stored);

            // Restore only the form state so the user can reconnect without exposing a stored
            // password in the text box or opening another background mailbox session.
            AppPassword = string.Empty;
            SelectedSavedAccount = SavedAccounts.FirstOrDefault(account =>
                string.Equals(account.EmailAddress, stored.EmailAddress, StringComparison.OrdinalIgnoreCase));
            Message = _messageFactory.Restored(stored.EmailAddress);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("CredentialVault", "Credential restore failed.", exception);
        }
    }

    /// <summary>
    /// Reads the licence status under the gate and pushes it into IsProEnabled, whose setter does
    /// the activation, navigation and slot work. A product-mode event is logged only when validity,
    /// failure kind or fingerprint changed: going from Missing to a valid Pro status logs once, and
    /// repeating the refresh with the same status logs nothing.
    /// </summary>
    public async Task RefreshEntitlementAsync()
    {
        if (_lifetime.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // A shutdown while waiting for the gate returns without touching state; the finally
            // below is not reached, so no unowned release happens.
            await _entitlementGate.WaitAsync(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            var status = await _proLicenseService.GetStatusAsync(_lifetime.Token);
            var previous = _proLicenseStatus;
            _proLicenseStatus = status;
            _entitlementInitialized = true;
            IsProEnabled = status.IsValid;
            License.UpdateContext(IsConnected, status);
            OnPropertyChanged(nameof(ProKeyFingerprint));
            OnPropertyChanged(nameof(LicenseNavigationText));

            if (status.IsValid != previous.IsValid ||
                status.FailureKind != previous.FailureKind ||
                !string.Equals(status.KeyFingerprint, previous.KeyFingerprint, StringComparison.Ordinal))
            {
                await LogEventSafelyAsync(
                    "ProductMode",
                    status.IsValid ? "Product mode changed to Pro." : "Product mode changed to Basic.",
                    new Dictionary<string, string>
                    {
                        ["edition"] = status.Edition,
                        ["isValid"] = status.IsValid.ToString(),
                        ["keyFingerprint"] = status.KeyFingerprint,
                        ["activatedOn"] = status.ActivatedOn?.ToString("yyyy-MM-dd"),
                        ["expiresOn"] = status.ExpiresOn?.ToString("yyyy-MM-dd"),
                        ["failureKind"] = status.FailureKind.ToString(),
                        ["machineBound"] = status.IsMachineBound.ToString(),
                        ["integrityState"] = status.IntegrityState.ToString()
                    });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Only before any status has been read does a failure fall back to Basic; after a
            // successful read, a later failure keeps the last known status.
            if (!_entitlementInitialized)
            {
                _proLicenseStatus = ProLicenseStatus.Missing;
                IsProEnabled = false;
                _entitlementInitialized = true;
            }

            await LogExceptionSafelyAsync("ProductMode", "Pro entitlement refresh failed.", exception);
        }
        finally
        {
            _entitlementGate.Release();
        }
    }

    /// <summary>
    /// Handles one scheduler tick. Basic editions disable the scheduled task for every saved
    /// account and report NotEligible; any busy view model or open dialog defers. Otherwise the
    /// accounts are tried in vault order, and the first one Organization claims is connected if
    /// needed, activated and scanned. Since the loop returns after that scan, at most one mailbox
    /// is scanned per call; if none is claimed the result is NotDue.
    /// </summary>
    public async Task<ScheduledOrganizationScanResult> RunScheduledOrganizationScanIfDueAsync(DateTimeOffset now)
    {
        if (_lifetime.IsCancellationRequested)
        {
            return ScheduledOrganizationScanResult.NotEligible;
        }

        // A zero timeout returns false at once when another run holds the gate.
        if (!await _scheduledScanGate.WaitAsync(0, _lifetime.Token).ConfigureAwait(true))
        {
            return ScheduledOrganizationScanResult.Deferred;
        }

        try
        {
            await RefreshEntitlementAsync().ConfigureAwait(true);
            var credentials = await _credentialVault.LoadAllAsync(_lifetime.Token).ConfigureAwait(true);
            if (!IsProEnabled)
            {
                foreach (var credential in credentials)
                {
                    await Organization.DisableScheduledTaskForAccountAsync(credential.EmailAddress).ConfigureAwait(true);
                }

                return ScheduledOrganizationScanResult.NotEligible;
            }

            if (credentials.Count == 0)
            {
                return ScheduledOrganizationScanResult.NotDue;
            }

            // An internal Organize persists state only after a scan has produced a safe review.
            // Re-checking immediately prevents two selected mailboxes from racing and also makes
            // the scheduler safe if the user opens another (non-mailbox) Pro screen first.
            if (IsBusy || BasicClean.IsBusy || Organization.IsBusy || Organization.IsAnyDialogOpen)
            {
                return ScheduledOrganizationScanResult.Deferred;
            }

            foreach (var credential in credentials)
            {
                // Blank addresses are skipped; the trimmed address is what gets claimed.
                var email = credential.EmailAddress.Trim();
                if (string.IsNullOrWhiteSpace(email))
                {
                    continue;
                }

                var claim = await Organization.TryClaimScheduledScanForAccountAsync(email, now, _lifetime.Token).ConfigureAwait(true);
                if (!claim)
                {
                    continue;
                }

                // SecurePreScan owns one live IMAP session for its worker. Disconnect the
                // selected account first so a background scan can never race a manual one.
                var selected = IsConnected &&
                               _emailConnection.CurrentAccount is { } currentAccount &&
                               string.Equals(currentAccount.EmailAddress, credential.EmailAddress, StringComparison.OrdinalIgnoreCase);
                if (!selected)
                {
                    // Closing the other mailbox and deactivating both children keeps nothing bound
                    // to the closed session before the form is refilled.
                    if (IsConnected)
                    {
                        await _emailConnection.DisconnectAsync(_lifetime.Token).ConfigureAwait(true);
                        BasicClean.Deactivate();
                        Organization.Deactivate();
                        State = ConnectionUiState.Ready;
                    }

                    ApplyStoredCredentialToForm(credential);
                    // Unattended runs never open an interactive OAuth prompt.
                    await ConnectAsync(allowInteractiveOAuth: false).ConfigureAwait(true);
                    // ConnectAsync refreshes the licence, so Pro is checked again after it
                    // returns.
                    if (!IsConnected || !IsProEnabled)
                    {
                        return ScheduledOrganizationScanResult.Failed;
                    }
                }

                if (_emailConnection.CurrentAccount is not { } account)
                {
                    return ScheduledOrganizationScanResult.Failed;
                }

                // A preserved question, error or actionable review must remain visible.
                Organization.Activate(account, proEnabled: true);
                CurrentSection = NavigationSection.Organization;
                var result = await Organization.RunScheduledClaimedScanAsync().ConfigureAwait(true);
                if (result is ScheduledOrganizationScanResult.Failed or ScheduledOrganizationScanResult.ReviewReady)
                {
                    CurrentSection = NavigationSection.Organization;
                }
                return result;
            }

            return ScheduledOrganizationScanResult.NotDue;
        }
        catch (OperationCanceledException)
        {
            return ScheduledOrganizationScanResult.Deferred;
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("DailySchedule", "The scheduled Pro scan did not complete.", exception);
            return ScheduledOrganizationScanResult.Failed;
        }
        finally
        {
            _scheduledScanGate.Release();
        }
    }

    /// <summary>
    /// Cancels first so pending vault and connection work stops, then disconnects with
    /// CancellationToken.None so the just-cancelled token does not abort the disconnect itself.
    /// </summary>
    public async Task ShutdownAsync()
    {
        _lifetime.Cancel();
        try
        {
            await _emailConnection.DisconnectAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("ApplicationShutdown", "Disconnect during shutdown failed.", exception);
        }
    }

    /// <summary>
    /// Unsubscribes first so child events raised during disposal do not reach this instance.
    /// Children are disposed before the connection, and the finally waits on each gate before
    /// disposing it, so an in-flight refresh or scheduled scan has released its gate first.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            License.Activated -= OnLicenseActivated;
            License.Deactivated -= OnLicenseDeactivated;
            License.ContinueRequested -= OnLicenseContinueRequested;
            Help.NavigationRequested -= OnHelpNavigationRequested;
            Organization.PropertyChanged -= OnOrganizationPropertyChanged;
            Organization.FirstRunNoticeDismissed -= OnOrganizationFirstRunNoticeDismissed;
            foreach (var account in SavedAccounts)
            {
                account.PropertyChanged -= OnSavedAccountPropertyChanged;
            }
            License.Dispose();
            await BasicClean.DisposeAsync();
            await Organization.DisposeAsync();
            await ShutdownAsync();
            await _emailConnection.DisposeAsync();
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("ApplicationShutdown", "Connection disposal failed.", exception);
        }
        finally
        {
            await _entitlementGate.WaitAsync(CancellationToken.None);
            _entitlementGate.Release();
            _entitlementGate.Dispose();
            await _scheduledScanGate.WaitAsync(CancellationToken.None);
            _scheduledScanGate.Release();
            _scheduledScanGate.Dispose();
            _lifetime.Dispose();
            // Cleared through the field so no notifications are raised during disposal.
            _appPassword = string.Empty;
        }
    }

    /// <summary>
    /// For example, a valid address with a blank password under the app-password method gives
    /// false, as does a port of "0".
    /// </summary>
    private bool CanConnect()
    {
        return !IsBusy &&
               !IsConnected &&
               IsEmailValid &&
               (UsesOAuth2 || !string.IsNullOrWhiteSpace(AppPassword)) &&
               TryBuildEndpoint(out _);
    }

    public bool IsBatchConnecting => _batchConnecting;

    public bool CanEditAccountSlots => !_batchConnecting && CanManageAccounts();

    /// <summary>
    /// While a batch runs, the button shows the slot list's progress text, or a plain "Connecting…"
    /// when that text is empty.
    /// </summary>
    public string ConnectAllButtonText => _batchConnecting
        ? AccountSlots.ProgressText is { Length: > 0 } ? AccountSlots.ProgressText : "Connecting…"
        : "Connect all";

    public string AccountSlotsIntroText => IsProEnabled
        ? "Type up to three Gmail or Yahoo Mail addresses with their app passwords. Need more? Select Add more: the three are saved to the list above and the slots clear so you can type the next ones. Connect all connects everything, one account after another."
        : "Type your Gmail or Yahoo Mail address and app password, then select Connect all. Unlock Pro to add and connect several accounts at once.";

    public string AddMoreToolTip => AccountSlots.CanAddMore
        ? "Save the filled slots to the list and clear them for more addresses"
        : IsProEnabled
            ? "Wait for Connect all to finish"
            : "Connecting several accounts at once is a Pro feature";

    /// <summary>
    /// Set for the whole of ConnectAllAccountsAsync; it blocks slot editing, a second Connect all,
    /// and SyncAccountSlotsWithSavedAccounts.
    /// </summary>
    private bool _batchConnecting;

    private bool CanConnectAll() => !_batchConnecting && CanManageAccounts() && AccountSlots.HasAnythingToConnect;

    private void AddMoreAccounts()
    {
        if (!CanEditAccountSlots)
        {
            return;
        }

        AccountSlots.AddMore();
        RefreshCommandState();
    }

    private void RemovePendingEntry(PendingConnectionAccount entry)
    {
        if (entry is null || !CanEditAccountSlots)
        {
            return;
        }

        AccountSlots.Remove(entry);
        RefreshCommandState();
    }

    /// <summary>
    /// A null maximum lifts the limit for Pro; Basic allows one slot.
    /// </summary>
    private void ApplyEditionToAccountSlots()
    {
        if (AccountSlots is null)
        {
            return;
        }

        AccountSlots.MaximumAccounts = IsProEnabled ? null : 1;
        OnPropertyChanged(nameof(AccountSlotsIntroText));
        OnPropertyChanged(nameof(AddMoreToolTip));
        RefreshCommandState();
    }

    /// <summary>
    /// For saved a, b and c with b last used, Pro prefills all three and Basic prefills only b; if
    /// the last-used address is not among the saved ones, Basic takes the first saved address.
    /// </summary>
    private void PrefillAccountSlotsFromSaved(string? lastUsedEmail)
    {
        var emails = SavedAccounts.Select(account => account.EmailAddress).ToList();
        if (!IsProEnabled)
        {
            // Basic keeps exactly one account. The most recently used one becomes
            // the field, so its saved app password opens connected on the next
            // launch instead of sitting empty.
            var single = emails.FirstOrDefault(email =>
                             !string.IsNullOrWhiteSpace(lastUsedEmail) &&
                             string.Equals(email, lastUsedEmail, StringComparison.OrdinalIgnoreCase)) ??
                         emails.FirstOrDefault();
            emails = single is null ? [] : [single];
        }

        AccountSlots.Prefill(emails);
        SyncAccountSlotsWithSavedAccounts();
    }

    /// <summary>
    /// Skipped while a batch runs so the slot list is not rewritten mid-connection. Each saved
    /// address is marked active when it matches the live account.
    /// </summary>
    private void SyncAccountSlotsWithSavedAccounts()
    {
        if (_batchConnecting || AccountSlots is null)
        {
            return;
        }

        var activeEmail = IsConnected ? _emailConnection.CurrentAccount?.EmailAddress : null;
        AccountSlots.SyncSavedState(SavedAccounts
            .Select(account => new SavedAccountSlotInfo(
                account.EmailAddress,
                !string.IsNullOrWhiteSpace(activeEmail) &&
                string.Equals(account.EmailAddress, activeEmail, StringComparison.OrdinalIgnoreCase)))
            .ToArray());
        RefreshCommandState();
    }

    /// <summary>
    /// Forwards only the slot properties that affect this view model's texts and commands.
    /// </summary>
    private void OnAccountSlotsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AccountSlotList.ProgressText))
        {
            OnPropertyChanged(nameof(ConnectAllButtonText));
        }
        else if (e.PropertyName == nameof(AccountSlotList.CanAddMore))
        {
            OnPropertyChanged(nameof(AddMoreToolTip));
            AddMoreCommand?.NotifyCanExecuteChanged();
        }
        else if (e.PropertyName == nameof(AccountSlotList.HasAnythingToConnect))
        {
            ConnectAllCommand?.NotifyCanExecuteChanged();
        }
    }

    private void SetBatchConnecting(bool value)
    {
        _batchConnecting = value;
        OnPropertyChanged(nameof(IsBatchConnecting));
        OnPropertyChanged(nameof(CanEditAccountSlots));
        OnPropertyChanged(nameof(ConnectAllButtonText));
        RefreshCommandState();
    }

    /// <summary>
    /// AccountSlots.ConnectAllAsync calls ConnectAccountSlotAsync for each entry, and each attempt
    /// replaces the live session. If the last attempt failed, the last verified account is
    /// reconnected from the vault: slots a and b succeed and c fails, so b is reconnected.
    /// Passwords are cleared in the finally whether the batch ends normally or throws.
    /// </summary>
    private async Task ConnectAllAccountsAsync()
    {
        if (_batchConnecting)
        {
            return;
        }

        if (!CanManageAccounts())
        {
            // No credential may keep waiting behind a busy mailbox. Nothing has connected,
            // so the entered passwords are discarded immediately instead of later.
            ClearPendingConnectionSecrets();
            return;
        }

        SetBatchConnecting(true);
        var summary = AccountSlotConnectSummary.Empty;
        try
        {
            summary = await AccountSlots.ConnectAllAsync(ConnectAccountSlotAsync, _lifetime.Token)
                                        .ConfigureAwait(true);

            // Each attempt ends with its own connected session; leave the last
            // verified account connected, like manual connecting does.
            var lastEmail = summary.LastConnectedEmail;
            if (lastEmail is not null && !IsActiveAccount(lastEmail) && !_lifetime.IsCancellationRequested)
            {
                await ReconnectSavedAccountAsync(lastEmail).ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("BatchConnection", "Connect all did not complete.", exception);
            // Reset so the event logged below reports zero counts after a failed batch.
            summary = AccountSlotConnectSummary.Empty;
        }
        finally
        {
            ClearPendingConnectionSecrets();
            SetBatchConnecting(false);
        }

        await LogEventSafelyAsync("BatchConnection", "Connect all finished.", new Dictionary<string, string>
        {
            ["attempted"] = summary.Attempted.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["connected"] = summary.Connected.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["failed"] = summary.Failed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["invalid"] = summary.Invalid.ToString(System.Globalization.CultureInfo.InvariantCulture)
        });
        // Runs after the batch flag is cleared, because the sync returns early while a batch is
        // running.
        SyncAccountSlotsWithSavedAccounts();
        if (IsConnected && _emailConnection.CurrentAccount is { } current)
        {
            Message = _messageFactory.Connected(current.EmailAddress);
        }

        RefreshCommandState();
    }

    /// <summary>True exactly when the visible session is at this address — which is what makes its row's tab current.</summary>
    private bool IsActiveAccount(string emailAddress)
        => IsConnected && _emailConnection.CurrentAccount is { } account &&
           string.Equals(account.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the address from the vault and connects without interaction; the form's password is
    /// cleared in the finally in every case.
    /// </summary>
    private async Task ReconnectSavedAccountAsync(string emailAddress)
    {
        try
        {
            var stored = await _credentialVault.LoadAsync(emailAddress, _lifetime.Token).ConfigureAwait(true);
            if (stored is null)
            {
                return;
            }

            ApplyStoredCredentialToForm(stored);
            await ConnectAsync(allowInteractiveOAuth: false).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("BatchConnection", "Restoring the last connected account failed.", exception);
        }
        finally
        {
            AppPassword = string.Empty;
        }
    }

    /// <summary>One verified connection attempt from the slots: the address goes into the
    /// ordinary form and through the normal connect path (validation, the OAuth banner,
    /// first-open credential prompts and verification), and the password is cleared again
    /// as soon as the attempt ends.</summary>
    private async Task<AccountSlotConnectResult> ConnectAccountSlotAsync(
        PendingConnectionAccount entry,
        CancellationToken cancellationToken)
    {
        // The trimmed address is both the one connected and the one checked for success below.
        var email = entry.EmailAddress.Trim();
        try
        {
            if (IsConnected)
            {
                // Close the previous verification session; its login code is never reused.
                try
                {
                    await _emailConnection.DisconnectAsync(cancellationToken).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    await LogExceptionSafelyAsync("BatchConnection", "Disconnect before the next account failed.", exception);
                    // An undisconnected session would leave the batch on the wrong mailbox, so
                    // this failure asks to stop the whole batch; cancellation is rethrown to end
                    // the batch instead.
                    return AccountSlotConnectResult.Failure("the previous mailbox could not be disconnected", stopBatch: true);
                }

                BasicClean.Deactivate();
                Organization.Deactivate();
                State = ConnectionUiState.Ready;
            }

            // A saved entry with nothing typed reuses its vault credential; a missing one fails
            // only this entry.
            if (string.IsNullOrEmpty(entry.AppPassword) && entry.IsSaved)
            {
                // Re-connected from the menu: nothing new was typed, so reuse the saved
                // credential exactly as dropdown switching does.
                var stored = await _credentialVault.LoadAsync(email, cancellationToken).ConfigureAwait(true);
                if (stored is null)
                {
                    return AccountSlotConnectResult.Failure("saved sign-in not found — enter the app password");
                }

                ApplyStoredCredentialToForm(stored);
            }
            else
            {
                // Edit flags and authentication are reset through the fields so no setter side
                // effects run. The explicit profile call afterwards is needed because the
                // EmailAddress setter does nothing when the address is unchanged.
                _endpointEdited = false;
                _authenticationEdited = false;
                _selectedAuthentication = AuthenticationOptions[0];
                EmailAddress = email;
                ApplyProviderProfile(_providerResolver.Resolve(email));
                AppPassword = entry.AppPassword;
            }

            await ConnectAsync(allowInteractiveOAuth: false).ConfigureAwait(true);
            // ConnectAsync returns no result, so success is judged by whether the live session is
            // now at this address.
            if (IsActiveAccount(email))
            {
                return AccountSlotConnectResult.Success();
            }

            // The failure reason comes from an error message title when there is one: a title of
            // "Sign-in failed." becomes "Sign-in failed".
            var raw = Message.Tone == ConnectionMessageTone.Error && !string.IsNullOrWhiteSpace(Message.Title)
                ? Message.Title
                : "connection was not verified";
            return AccountSlotConnectResult.Failure(raw.TrimEnd('.'), stopBatch: false);
        }
        finally
        {
            // The password leaves memory as soon as this attempt ends, connected or not.
            entry.ClearPassword();
            AppPassword = string.Empty;
        }
    }

    private void ClearPendingConnectionSecrets()
    {
        foreach (var entry in AccountSlots.AllEntries)
        {
            entry.ClearPassword();
        }

        AppPassword = string.Empty;
    }

    /// <summary>
    /// Bound to ConnectCommand, so only the user's own Connect click may open interactive OAuth;
    /// every programmatic caller passes false.
    /// </summary>
    private Task ConnectAsync()
    {
        return ConnectAsync(allowInteractiveOAuth: true);
    }

    /// <summary>
    /// Validates the endpoint and release support, connects, then saves the credential. If saving
    /// fails or is cancelled, the session is disconnected so no session stays open without a stored
    /// credential. The licence is refreshed before the Connected state is set, so the Organization
    /// activation at the end gets the current Pro flag.
    /// </summary>
    private async Task ConnectAsync(bool allowInteractiveOAuth)
    {
        if (!TryBuildEndpoint(out var endpoint))
        {
            State = ConnectionUiState.Error;
            Message = _messageFactory.InvalidServerSettings();
            return;
        }

        if (!IsReleaseSupportedConfiguration(endpoint))
        {
            State = ConnectionUiState.Error;
            Message = _messageFactory.UnsupportedProvider();
            return;
        }

        State = ConnectionUiState.Connecting;
        Message = _messageFactory.Connecting();

        // The password is sent only for the app-password method; OAuth requests carry an empty
        // string.
        var request = new ConnectionRequest(
            EmailAddress.Trim(),
            UsesAppPassword ? AppPassword : string.Empty,
            endpoint,
            SelectedAuthentication.Method,
            SelectedAuthentication.OAuthProvider,
            allowInteractiveOAuth);

        var result = await _emailConnection.ConnectAsync(request, _lifetime.Token);
        if (!result.Succeeded)
        {
            // A cancelled connect returns to Ready with no error message.
            if (result.FailureKind == ConnectionFailureKind.Cancelled)
            {
                State = ConnectionUiState.Ready;
                Message = _messageFactory.Ready();
                return;
            }

            State = ConnectionUiState.Error;
            // A failure with no kind is reported as Unknown.
            Message = _messageFactory.Failure(result.FailureKind.GetValueOrDefault(ConnectionFailureKind.Unknown));
            return;
        }

        try
        {
            await _credentialVault.SaveAsync(
                new StoredCredential(
                    EmailAddress.Trim(),
                    UsesAppPassword ? AppPassword : string.Empty,
                    SelectedAuthentication.Method,
                    SelectedAuthentication.OAuthProvider),
                _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            await _emailConnection.DisconnectAsync(CancellationToken.None);
            State = ConnectionUiState.Ready;
            Message = _messageFactory.Ready();
            return;
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("CredentialVault", "Credential storage failed.", exception);
            await _emailConnection.DisconnectAsync(CancellationToken.None);
            State = ConnectionUiState.Error;
            Message = _messageFactory.CredentialStorageUnavailable();
            return;
        }

        await RefreshEntitlementAsync();
        IsAdvancedOpen = false;
        State = ConnectionUiState.Connected;
        Message = _messageFactory.Connected(EmailAddress.Trim());
        // The preferred address makes the just-connected account the selected row.
        await RefreshSavedAccountsAsync(EmailAddress.Trim()).ConfigureAwait(true);
        if (_emailConnection.CurrentAccount is { } connectedAccount)
        {
            BasicClean.Activate(connectedAccount);
            Organization.Activate(connectedAccount, proEnabled: IsProEnabled);
        }
    }

    /// <summary>
    /// Children are deactivated and navigation moves to Connection only after the disconnect
    /// succeeds; a failure shows an error state instead.
    /// </summary>
    private async Task DisconnectAsync()
    {
        try
        {
            await _emailConnection.DisconnectAsync(_lifetime.Token);
            BasicClean.Deactivate();
            Organization.Deactivate();
            CurrentSection = NavigationSection.Connection;
            State = ConnectionUiState.Ready;
            Message = _messageFactory.Disconnected();
            UpdateActiveAccountIndicators();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("ImapDisconnect", "Disconnect failed.", exception);
            State = ConnectionUiState.Error;
            Message = _messageFactory.DisconnectFailed();
        }
    }

    /// <summary>
    /// Returns false for a blank address, an address that is not saved, or a missing vault
    /// credential. A live session already at that address is only re-activated; otherwise the
    /// session is closed, the stored credential is applied and a non-interactive connect runs, and
    /// the result is true only if the new session is at the requested address.
    /// </summary>
    private async Task<bool> ActivateOrganizationReviewAccountAsync(string emailAddress)
    {
        if (string.IsNullOrWhiteSpace(emailAddress))
        {
            return false;
        }

        var selected = SavedAccounts.FirstOrDefault(candidate =>
            string.Equals(candidate.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase));
        if (selected is null)
        {
            return false;
        }

        // A missing/partial authoritative server UID must be combined with volatile rows
        // from the exact mailbox that produced them, never with the previous session.
        if (IsConnected &&
            _emailConnection.CurrentAccount is { } alreadyCurrent &&
            string.Equals(alreadyCurrent.EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase))
        {
            SelectedSavedAccount = selected;
            Organization.Activate(alreadyCurrent, proEnabled: IsProEnabled);
            return true;
        }

        // The switch flag makes IsBusy true so commands are disabled while the session changes;
        // the finally clears it on every path.
        _accountSwitchInProgress = true;
        OnPropertyChanged(nameof(IsBusy));
        RefreshCommandState();
        try
        {
            var stored = await _credentialVault.LoadAsync(selected.EmailAddress, _lifetime.Token).ConfigureAwait(true);
            if (stored is null)
            {
                return false;
            }

            if (IsConnected)
            {
                await _emailConnection.DisconnectAsync(_lifetime.Token).ConfigureAwait(true);
                BasicClean.Deactivate();
                State = ConnectionUiState.Ready;
            }

            ApplyStoredCredentialToForm(stored);
            await ConnectAsync(false).ConfigureAwait(true);
            return IsConnected &&
                   _emailConnection.CurrentAccount is { } current &&
                   string.Equals(current.EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            _accountSwitchInProgress = false;
            OnPropertyChanged(nameof(IsBusy));
            RefreshCommandState();
        }
    }

    /// <summary>
    /// Account list changes are blocked while the queue runs, while anything connects or cleans,
    /// and while a review or dialog is open.
    /// </summary>
    private bool CanManageAccounts() =>
        !IsOrganizationQueueActive &&
        !IsBusy &&
        !BasicClean.IsBusy &&
        !Organization.IsBusy &&
        !Organization.IsReview &&
        !Organization.IsAnyDialogOpen;

    /// <summary>
    /// Also false when the selected row is already the live account, since there is nothing to
    /// switch to.
    /// </summary>
    private bool CanUseSelectedAccount() =>
        CanManageAccounts() &&
        SelectedSavedAccount is not null &&
        (!IsConnected ||
         _emailConnection.CurrentAccount is null ||
         !string.Equals(
             _emailConnection.CurrentAccount.EmailAddress,
             SelectedSavedAccount.EmailAddress,
             StringComparison.OrdinalIgnoreCase));

    private bool CanRemoveSelectedAccount() =>
        CanManageAccounts() &&
        SelectedSavedAccount is not null;

    /// <summary>
    /// The parameter is not consulted; only the shared account-management guard applies.
    /// </summary>
    private bool CanSwitchOrganizationAccountTab(SavedEmailAccountViewModel? account) =>
        CanManageAccounts();

    /// <summary>
    /// An active row only navigates; another row first switches the live connection, and navigation
    /// happens only if that switch succeeded.
    /// </summary>
    private async Task SwitchOrganizationAccountTabAsync(SavedEmailAccountViewModel? account)
    {
        if (!CanSwitchOrganizationAccountTab(account))
        {
            return;
        }

        SelectedSavedAccount = account!;
        if (account!.IsActive)
        {
            CurrentSection = NavigationSection.Organization;
            Organization.PrepareForDisplay();
        }
        else if (await SwitchToSavedAccountAsync(account).ConfigureAwait(true))
        {
            CurrentSection = NavigationSection.Organization;
            Organization.PrepareForDisplay();
        }
    }

    /// <summary>
    /// A pending retry allows starting while disconnected, because the queue connects each mailbox
    /// itself.
    /// </summary>
    private bool CanOrganizeSelectedAccounts() =>
        (IsConnected || HasOrganizationScanRetryPending) &&
        IsProEnabled &&
        !IsOrganizationQueueActive &&
        !_organizationQueueTransitioning &&
        !IsBusy &&
        !BasicClean.IsBusy &&
        !Organization.IsBusy &&
        !Organization.IsReview &&
        !Organization.IsAnyDialogOpen &&
        (HasOrganizationScanRetryPending || OrganizationSelectedAccountCount > 0);

    /// <summary>
    /// Builds the queue, either from a resume plan or from every checked saved account, writes a
    /// checkpoint, resets counters, starts the content-rule run for every address in the cycle and
    /// then enters the queue loop. A checkpoint or rule-load failure leaves retry pending and no
    /// queue running.
    /// </summary>
    private async Task OrganizeSelectedAccountsAsync()
    {
        if (!CanOrganizeSelectedAccounts())
        {
            return;
        }

        // A new pass first saves any pending pre-scan rule; a false result shows the preview again
        // and starts nothing.
        if (!HasOrganizationScanRetryPending && !await Organization.SavePendingPreScanRuleAsync().ConfigureAwait(true))
        {
            // Keep the completed rule preview on screen. This is clearly distinct from the top
            // Organization entry point, whose retained preview remains unchanged.
            CurrentSection = NavigationSection.Organization;
            Organization.PrepareForDisplay();
            return;
        }

        var resuming = HasOrganizationScanRetryPending;
        if (resuming && _scanRecoverySettings != _scanRecoveryStore.SettingsFingerprint())
        {
            // Continuing with changed content rules could make completed and failed mailboxes
            // follow different evidence. Require one new scan of the complete selection.
            SetOrganizationScanRetryPending(false);
            resuming = false;
        }

        // The previous queue is replaced by the plan built from it and the completed set, so
        // completed mailboxes are not queued again.
        if (resuming)
        {
            var resumePlan = OrganizationScanResumePlan.Build(
                _organizationAccountQueue,
                _organizationAccountsCompletedThisCycle);
            _organizationAccountQueue.Clear();
            _organizationAccountQueue.AddRange(resumePlan);
        }
        else
        {
            // A new pass drops all earlier progress and queues the checked saved accounts in their
            // current list order.
            _organizationAccountQueue.Clear();
            _organizationAccountsCompletedThisCycle.Clear();
            _organizationReviewSnapshots.Clear();
            _organizationAccountQueue.AddRange(SavedAccounts
                .Where(account => account.IsSelectedForOrganization)
                .Select(account => account.EmailAddress));
        }

        if (_organizationAccountQueue.Count == 0)
        {
            // A resume with nothing left to scan but retained snapshots shows the combined review
            // directly.
            if (resuming && _organizationReviewSnapshots.Count > 0)
            {
                SetOrganizationScanRetryPending(false);
                Organization.LoadCombinedReview(_organizationReviewSnapshots, true);
            }
            return;
        }

        // The fingerprint is captured before the first checkpoint so a later resume can detect
        // changed settings.
        _scanRecoverySettings = _scanRecoveryStore.SettingsFingerprint();
        try
        {
            // Persist before the first connection. If no result can be written, the next
            // launch must never miss the fact that an interrupted selected-account pass exists.
            await SaveOrganizationScanAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            SetOrganizationScanRetryPending(true);
            OrganizationQueueStatus = "Scan paused because its recovery checkpoint could not be saved. Retry after checking available disk space.";
            await LogExceptionSafelyAsync("ScanRecovery", "Queue checkpoint write failed.", exception);
            return;
        }

        // The position restarts at zero on resume too, because the queue now holds only the
        // remaining addresses.
        _organizationQueuePosition = 0;
        _organizationQueueWaitingForOutcome = false;
        _organizationQueueLastState = Organization.State;
        if (!resuming)
        {
            // Indicators are reset only for a new pass, so completed marks from before an
            // interruption stay visible.
            ResetOrganizationScanIndicators();
        }
        // Counters cover the checked accounts plus any account that already has a retained
        // snapshot.
        Organization.InitializeMailboxScanCounters(
            SavedAccounts
                .Where(account => account.IsSelectedForOrganization ||
                                  _organizationReviewSnapshots.Any(review => review.AccountEmail.Equals(
                                      account.EmailAddress,
                                      StringComparison.OrdinalIgnoreCase)))
                .Select(account => account.EmailAddress),
            _organizationReviewSnapshots);
        IsOrganizationQueueActive = true;
        OrganizationQueueStatus = $"Starting Organization for {_organizationAccountQueue.Count:N0} selected account{(_organizationAccountQueue.Count == 1 ? string.Empty : "s")}.";
        RefreshCommandState();

        try
        {
            // Starts the rule run for the already reviewed addresses followed by the queued ones.
            await Organization.BeginInteractiveContentRuleRunAsync(_organizationReviewSnapshots
                .Select(snapshot => snapshot.AccountEmail)
                .Concat(_organizationAccountQueue)).ConfigureAwait(true);
        }
        catch
        {
            IsOrganizationQueueActive = false;
            SetOrganizationScanRetryPending(true);
            OrganizationQueueStatus = "Saved user rules could not be loaded. Completed plans are retained; retry before organizing.";
            RefreshCommandState();
            return;
        }

        await AdvanceOrganizationQueueAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Walks the queue from the current position. Each mailbox gets up to two attempts: the first
    /// may reuse the live session and defers a connection failure; the second reconnects fresh. The
    /// outcome decides the next step: review, empty or completed records a snapshot and continues;
    /// error continues or pauses; ready stops. Other states return with the waiting flag set so
    /// OnOrganizationPropertyChanged continues the queue later.
    /// </summary>
    private async Task AdvanceOrganizationQueueAsync()
    {
        if (!IsOrganizationQueueActive || _organizationQueueTransitioning)
        {
            return;
        }

        _organizationQueueTransitioning = true;
        try
        {
            while (IsOrganizationQueueActive && _organizationQueuePosition < _organizationAccountQueue.Count)
            {
                var emailAddress = _organizationAccountQueue[_organizationQueuePosition];
                _organizationQueuePosition++;
                var account = SavedAccounts.FirstOrDefault(candidate =>
                    string.Equals(candidate.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase));
                // A queued address that is no longer saved pauses the pass on that address.
                if (account is null)
                {
                    PauseOrganizationScanForRetry(emailAddress);
                    return;
                }

                OrganizationQueueStatus = $"Account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}: preparing {emailAddress}.";
                SetOrganizationScanActive(emailAddress);
                // Rows marked active by the line above are flagged as preparing until the
                // connection is granted.
                foreach (var row in SavedAccounts.Where(row => row.IsOrganizationScanActive))
                {
                    // Credentials may already be in memory, but no server operation starts until
                    // the queue grants its single-session slot to this mailbox.
                    row.IsOrganizationScanPreparing = true;
                }
                CurrentSection = NavigationSection.Organization;
                _organizationQueueWaitingForOutcome = true;
                // If the first attempt's connection drops, DeferredQueueScanFailure is set and the
                // loop runs attempt 1 from a fresh connection; a second failure is not deferred
                // and surfaces as an Organization error.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    Organization.BeginMailboxScanCounters(
                        emailAddress,
                        retrying: attempt == 1);
                    // Set around each attempt so a licence change during it does not make
                    // IsProEnabled's setter leave the Organization page; the finally clears it.
                    Organization.PreserveQueuedScanScreen = true;
                    try
                    {
                        // The licence is checked before connecting and again after, because
                        // ConnectQueuedMailboxAsync refreshes it.
                        if (!IsProEnabled)
                        {
                            Organization.ShowQueuedScanFailure(OrganizationFailureKind.None);
                            break;
                        }

                        var connected = await ConnectQueuedMailboxAsync(account, reconnecting: attempt == 1).ConfigureAwait(true);
                        if (!connected)
                        {
                            if (attempt == 0 && IsProEnabled)
                            {
                                Organization.ShowQueuedReconnectNotice();
                                OrganizationQueueStatus = "The connection dropped. Reconnecting and scanning this mailbox again. Nothing has moved.";
                                continue;
                            }
                            Organization.ShowQueuedScanFailure(IsProEnabled
                                ? OrganizationFailureKind.ServerUnavailable
                                : OrganizationFailureKind.None);
                            break;
                        }

                        if (!IsProEnabled)
                        {
                            Organization.ShowQueuedScanFailure(OrganizationFailureKind.None);
                            break;
                        }

                        SetOrganizationScanActive(emailAddress);
                        OrganizationQueueStatus = attempt == 0
                            ? $"Scanning {emailAddress} — account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}."
                            : $"The connection dropped. Reconnecting and scanning this mailbox again. Nothing has moved. Scanning {emailAddress} — account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}.";
                        await Organization.RunInteractiveScanAsync(deferConnectionFailure: attempt == 0).ConfigureAwait(true);
                        if (Organization.DeferredQueueScanFailure is null)
                        {
                            break;
                        }

                        OrganizationQueueStatus = "The connection dropped. Reconnecting and scanning this mailbox again. Nothing has moved.";
                    }
                    finally
                    {
                        Organization.PreserveQueuedScanScreen = false;
                    }
                }
                // Recorded so the next state notification is compared against this mailbox's final
                // state.
                _organizationQueueLastState = Organization.State;

                // The queue waits here with the outcome still pending; dismissing the notice or
                // the next state change decides how it continues.
                if (Organization.IsFirstRunNoticeOpen)
                {
                    OrganizationQueueStatus = $"Account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}: review the one-time safety notice for {emailAddress} to continue.";
                    return;
                }

                // A checkpoint failure in this branch throws into the catch below, which pauses
                // the pass on this mailbox.
                if (Organization.IsReview)
                {
                    Organization.FinishMailboxScanCounters(succeeded: true, cancelled: false);
                    _organizationReviewSnapshots.Add(Organization.CaptureCurrentReviewSnapshot(emailAddress));
                    // The checkbox list is cumulative across the cycle and has already been
                    // snapshotted per mailbox; count later mailboxes independently from zero.
                    Organization.ResetSharedScanCounters();
                    MarkOrganizationScanComplete(emailAddress);
                    _organizationAccountsCompletedThisCycle.Add(emailAddress);
                    await SaveOrganizationScanAsync().ConfigureAwait(true);
                    _organizationQueueWaitingForOutcome = false;
                    OrganizationQueueStatus = $"Account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}: {emailAddress} scan complete. Continuing automatically.";
                    Organization.PrepareForQueuedAccountScan();
                    continue;
                }

                // The queue moves on only when more mailboxes remain, Pro is still enabled and the
                // failure has a real kind. With three queued, a server failure on the second still
                // scans the third; a failure on the last ends the pass with retry pending.
                if (Organization.IsError)
                {
                    Organization.FinishMailboxScanCounters(succeeded: false, cancelled: false);
                    MarkOrganizationScanFailed(emailAddress);
                    _organizationQueueWaitingForOutcome = false;
                    OrganizationQueueStatus = $"{emailAddress} could not be scanned. Nothing moved. Continuing with remaining mailboxes.";
                    if (_organizationQueuePosition < _organizationAccountQueue.Count &&
                        IsProEnabled &&
                        Organization.LastScanFailureKind != OrganizationFailureKind.None)
                    {
                        Organization.PrepareForQueuedAccountScan();
                        continue;
                    }

                    IsOrganizationQueueActive = false;
                    ClearOrganizationScanActive();
                    SetOrganizationScanRetryPending(true);
                    return;
                }

                // An empty or completed mailbox counts as a success and keeps its snapshot like a
                // review.
                if (Organization.IsEmpty || Organization.IsCompleted)
                {
                    Organization.FinishMailboxScanCounters(succeeded: true, cancelled: false);
                    _organizationReviewSnapshots.Add(Organization.CaptureCurrentReviewSnapshot(emailAddress));
                    Organization.ResetSharedScanCounters();
                    MarkOrganizationScanComplete(emailAddress);
                    _organizationAccountsCompletedThisCycle.Add(emailAddress);
                    await SaveOrganizationScanAsync().ConfigureAwait(true);
                    _organizationQueueWaitingForOutcome = false;
                    Organization.PrepareForQueuedAccountScan();
                    continue;
                }

                // Ready means the scan never ran, so the pass is stopped and its checkpoint
                // discarded.
                if (Organization.IsReady)
                {
                    Organization.FinishMailboxScanCounters(succeeded: false, cancelled: true);
                    StopOrganizationQueue($"Organization stopped before {emailAddress} could be scanned. Run it again when the account is ready.");
                    return;
                }

                // Any other state leaves the queue active and waiting; the state-change handler
                // takes over when Organization reaches an outcome.
                return;
            }

            var completedMailboxCount = _organizationAccountsCompletedThisCycle.Count;
            // Only failures among this pass's queued addresses are counted.
            var failedMailboxCount = SavedAccounts.Count(account =>
                account.IsOrganizationScanFailed &&
                _organizationAccountQueue.Contains(account.EmailAddress, StringComparer.OrdinalIgnoreCase));
            SetOrganizationScanRetryPending(false);
            IsOrganizationQueueActive = false;
            _organizationQueueWaitingForOutcome = false;
            ClearOrganizationScanActive();
            // Completed snapshots are merged into one review when there is at least one; otherwise
            // only the summary text changes.
            if (_organizationReviewSnapshots.Count > 0)
            {
                Organization.LoadCombinedReview(_organizationReviewSnapshots, true);
                OrganizationQueueStatus = failedMailboxCount == 0
                    ? $"All {completedMailboxCount:N0} selected accounts were scanned. Review the combined plan or choose an email-address tab."
                    : $"{completedMailboxCount:N0} mailboxes scanned; {failedMailboxCount:N0} failed after retry. Review includes only successful mailboxes. Nothing moved.";
            }
            else
            {
                OrganizationQueueStatus = failedMailboxCount == 0
                    ? $"All {completedMailboxCount:N0} selected accounts were scanned. No messages require review."
                    : $"{completedMailboxCount:N0} mailboxes scanned; {failedMailboxCount:N0} failed after retry. Nothing moved.";
            }
            RefreshCommandState();
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the pass and, through StopOrganizationQueue, clears its
            // checkpoint.
            Organization.FinishMailboxScanCounters(succeeded: false, cancelled: true);
            Organization.PrepareForQueuedAccountScan();
            StopOrganizationQueue("Organization across selected accounts was cancelled.");
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("MultiAccountOrganization", "Multi-account Organization queue failed.", exception).ConfigureAwait(true);
            // When the position points at a started mailbox, the pass pauses there and keeps its
            // checkpoint; otherwise it stops and clears it.
            if (_organizationQueuePosition > 0 && _organizationQueuePosition <= _organizationAccountQueue.Count)
            {
                PauseOrganizationScanForRetry(_organizationAccountQueue[_organizationQueuePosition - 1]);
            }
            else
            {
                StopOrganizationQueue("Organization across selected accounts stopped unexpectedly. No silent moves were performed.");
            }
        }
        finally
        {
            _organizationQueueTransitioning = false;
            RefreshCommandState();
        }
    }

    /// <summary>
    /// Organization supplies a token that covers only this connection and is released in the
    /// finally. Cancellation and timeouts are rethrown as OperationCanceledException, which the
    /// queue loop treats as a stop. When the licence is lost after connecting, true is returned
    /// without activation, and the caller's next Pro check reports the failure.
    /// </summary>
    private async Task<bool> ConnectQueuedMailboxAsync(SavedEmailAccountViewModel selected, bool reconnecting)
    {
        var token = Organization.BeginQueuedConnection(reconnecting);
        try
        {
            // Use the already verified connection for its first scan; any later retry
            // always starts from a fresh one.
            if (!reconnecting &&
                IsConnected &&
                _emailConnection.CurrentAccount is { } alreadyCurrent &&
                string.Equals(alreadyCurrent.EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase))
            {
                Organization.Activate(alreadyCurrent, IsProEnabled);
                return true;
            }

            var stored = await _credentialVault.LoadAsync(selected.EmailAddress, token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            if (stored is null)
            {
                return false;
            }

            // The previous session is closed even when it belongs to another mailbox, so a queued
            // scan never shares a connection with the mailbox before it, and the UI no longer shows
            // it as connected.
            await _emailConnection.DisconnectAsync(token).ConfigureAwait(true);
            BasicClean.Deactivate();
            State = ConnectionUiState.Ready;
            // Shown so the UI stops presenting the closed session as connected while the next one
            // opens.
            Message = _messageFactory.Disconnected();
            token.ThrowIfCancellationRequested();

            ApplyStoredCredentialToForm(stored);
            // The endpoint comes from the stored credential's provider profile, and unsupported
            // configurations fail this mailbox without connecting.
            if (!TryBuildEndpoint(out var endpoint) || !IsReleaseSupportedConfiguration(endpoint))
            {
                return false;
            }

            // Uses the stored credential directly rather than the form's password field, and
            // unlike ConnectAsync it does not save the credential again.
            var request = new ConnectionRequest(
                stored.EmailAddress,
                stored.AppPassword,
                endpoint,
                stored.AuthenticationMethod,
                stored.OAuthProvider,
                AllowInteractiveOAuth: false);
            var result = await _emailConnection.ConnectAsync(request, token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            if (result.FailureKind == ConnectionFailureKind.Cancelled ||
                result.FailureKind == ConnectionFailureKind.Timeout)
            {
                throw new OperationCanceledException(token);
            }
            if (!result.Succeeded)
            {
                return false;
            }

            await RefreshEntitlementAsync().ConfigureAwait(true);
            if (!IsProEnabled)
            {
                return true;
            }

            // Keep the Cancel latch set until every awaited step has actually stopped.
            // Releasing it one method too early would let a later command accidentally
            // interrupt the next mailbox rather than this already-created connection.
            token.ThrowIfCancellationRequested();
            State = ConnectionUiState.Connected;
            Message = _messageFactory.Connected(selected.EmailAddress);
            SelectedSavedAccount = selected;
            if (_emailConnection.CurrentAccount is not { } current)
            {
                return false;
            }
            Organization.Activate(current, IsProEnabled);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("MultiAccountOrganization", "Mailbox connection attempt failed.", exception);
            return false;
        }
        finally
        {
            // Cancel must remain harmless outside actual mailbox/network work. Re-arm only
            // after disconnect, credential load, profile preparation, connect and entitlement
            // refresh have all returned or been cancelled above.
            Organization.EndQueuedConnection();
        }
    }

    private async Task<bool> EnsureOrganizationAccountActiveAsync(SavedEmailAccountViewModel selected)
    {
        // Reuses the live session when it already belongs to this account, and re-activates
        // Organization instead of reconnecting.
        if (IsConnected && _emailConnection.CurrentAccount is { } active &&
            string.Equals(active.EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase))
        {
            SelectedSavedAccount = selected;
            Organization.Activate(active, proEnabled: IsProEnabled);
            return true;
        }

        return await SwitchToSavedAccountAsync(selected).ConfigureAwait(true);
    }

    /// <summary>
    /// Outside the queue, the start of a manual scan drops the previous cycle's retry state and
    /// snapshots, and leaving a review for Ready clears the checkpoint. Inside the queue, and only
    /// while an outcome is awaited and no transition runs, it records a review, empty or completed
    /// result and advances, advances without a snapshot when a review is left for Ready, pauses on
    /// an error after scanning, and stops on other errors or on Ready after scanning or moving.
    /// </summary>
    private async void OnOrganizationPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // These notifications change behavior (modal dialogs suspend Escape/commands).
        if (e.PropertyName is nameof(OrganizationViewModel.IsAnyDialogOpen) or nameof(OrganizationViewModel.IsBusy))
        {
            RefreshCommandState();
            return;
        }

        if (!string.Equals(e.PropertyName, nameof(OrganizationViewModel.State), StringComparison.Ordinal))
        {
            return;
        }

        // Updated before any await so later notifications compare against this state.
        var previousState = _organizationQueueLastState;
        var state = Organization.State;
        _organizationQueueLastState = state;
        RefreshCommandState();
        if (!IsOrganizationQueueActive && state == OrganizationUiState.Scanning && previousState != OrganizationUiState.Scanning)
        {
            SetOrganizationScanRetryPending(false);
            _organizationReviewSnapshots.Clear();
            _organizationAccountsCompletedThisCycle.Clear();
        }
        if (!IsOrganizationQueueActive)
        {
            // A successful live action completed normally owns recovery itself. If the user
            // leaves or cancels a scan/review instead, its saved plan must not revive later.
            if (state == OrganizationUiState.Ready && previousState == OrganizationUiState.Review)
            {
                _scanRecoverySettings = null;
                try
                {
                    await _scanRecoveryStore.ClearAsync().ConfigureAwait(true);
                }
                catch (Exception exception)
                {
                    await LogExceptionSafelyAsync("ScanRecovery", "Cancelled review checkpoint could not be cleared.", exception);
                }
            }
            return;
        }

        if (_organizationQueueTransitioning || !_organizationQueueWaitingForOutcome)
        {
            return;
        }

        if (state == OrganizationUiState.Review)
        {
            var reviewedAccount = _emailConnection.CurrentAccount;
            if (reviewedAccount is not null)
            {
                _organizationReviewSnapshots.Add(Organization.CaptureCurrentReviewSnapshot(reviewedAccount.EmailAddress));
                Organization.ResetSharedScanCounters();
                MarkOrganizationScanComplete(reviewedAccount.EmailAddress);
                _organizationAccountsCompletedThisCycle.Add(reviewedAccount.EmailAddress);
                // A failed checkpoint write pauses the pass on this mailbox and skips advancing.
                if (!await SaveOrganizationScanFromEventAsync(reviewedAccount.EmailAddress))
                {
                    return;
                }
                _organizationQueueWaitingForOutcome = false;
                OrganizationQueueStatus = $"{reviewedAccount.EmailAddress} scan complete. Continuing automatically with the next selected mailbox.";
                Organization.PrepareForQueuedAccountScan();
                // Not awaited; the loop has its own exception handling, and the cleared waiting
                // flag keeps this handler from acting on its transitions twice.
                _ = AdvanceOrganizationQueueAsync();
            }
            return;
        }

        // Ready after Review means the user left the review; the queue advances without recording
        // a snapshot.
        if (state is OrganizationUiState.Empty or OrganizationUiState.Completed ||
           (state == OrganizationUiState.Ready && previousState == OrganizationUiState.Review))
        {
            if (state is OrganizationUiState.Empty or OrganizationUiState.Completed)
            {
                var reviewedAccount = _emailConnection.CurrentAccount;
                if (reviewedAccount is not null)
                {
                    _organizationReviewSnapshots.Add(Organization.CaptureCurrentReviewSnapshot(reviewedAccount.EmailAddress));
                    Organization.ResetSharedScanCounters();
                    MarkOrganizationScanComplete(reviewedAccount.EmailAddress);
                    _organizationAccountsCompletedThisCycle.Add(reviewedAccount.EmailAddress);
                    if (!await SaveOrganizationScanFromEventAsync(reviewedAccount.EmailAddress))
                    {
                        return;
                    }
                    Organization.PrepareForQueuedAccountScan();
                }
            }
            _organizationQueueWaitingForOutcome = false;
            _ = AdvanceOrganizationQueueAsync();
            return;
        }

        if (state == OrganizationUiState.Error)
        {
            // A catchable scan failure is per mailbox: record it and keep the remaining
            // selections moving. A reviewer choosing Ready remains a stop; an error after
            // Scanning is a command/validation/connection fault that leaves this mailbox unresolved.
            var currentEmail = _emailConnection.CurrentAccount?.EmailAddress ?? "the current account";
            if (previousState == OrganizationUiState.Scanning)
            {
                PauseOrganizationScanForRetry(currentEmail);
            }
            else
            {
                StopOrganizationQueue($"Organization stopped on {currentEmail} because the reviewed move could not finish safely.");
            }
            return;
        }

        // The pattern requires state Ready with a previous state of either Scanning or Moving,
        // which is read as a user cancellation.
        if (state == OrganizationUiState.Ready && previousState is OrganizationUiState.Scanning or OrganizationUiState.Moving)
        {
            StopOrganizationQueue("Organization across selected accounts was cancelled.");
        }
    }

    private void OnOrganizationFirstRunNoticeDismissed(object? sender, EventArgs e)
    {
        // Happy path continues automatically. Closing without its accessible acknowledgement
        // is a deliberate decision to leave the selection for manual review instead.
        if (IsOrganizationQueueActive && _organizationQueueWaitingForOutcome)
        {
            StopOrganizationQueue("Organization across selected accounts was paused because the one-time safety notice was dismissed.");
        }
    }

    /// <summary>
    /// Runs only for a recovered single-account review: no queue active or transitioning, a
    /// fingerprint present and Organization in review. It replaces the snapshots with
    /// Organization's current recovery reviews and rewrites the checkpoint, reporting a failed
    /// write only in the status text and log.
    /// </summary>
    private async void PersistRecoveryReviewChanges()
    {
        if (IsOrganizationQueueActive || _organizationQueueTransitioning || _scanRecoverySettings is null || !Organization.IsReview)
        {
            return;
        }

        // The queue path already saved at its mailbox boundary. This handles newly arrived
        // or exceptional provider actions on a recovered single-account review.
        var snapshots = Organization.CaptureRecoveryReviews();
        if (snapshots.Length == 0)
        {
            return;
        }

        _organizationReviewSnapshots.Clear();
        _organizationReviewSnapshots.AddRange(snapshots);
        try
        {
            await SaveOrganizationScanAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            OrganizationQueueStatus = "Review is available, but its latest edits could not be saved for restart.";
            await LogExceptionSafelyAsync("ScanRecovery", "Review checkpoint write failed.", exception);
        }
    }

    /// <summary>
    /// Writes the fingerprint (captured or current), the queue merged with every reviewed address
    /// without case-insensitive duplicates, the completed addresses that have a snapshot, and all
    /// snapshots. Queue a, b, c with a done, plus a restored snapshot for d, saves queue a, b, c, d
    /// and completed a. Filtering completed to reviewed addresses keeps the rule
    /// RestoreOrganizationScanAsync checks on load.
    /// </summary>
    private Task SaveOrganizationScanAsync()
    {
        return _scanRecoveryStore.SaveAsync(new OrganizationQueueCheckpoint(
            _scanRecoverySettings ?? _scanRecoveryStore.SettingsFingerprint(),
            _organizationAccountQueue.Concat(_organizationReviewSnapshots.Select(review => review.AccountEmail))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            _organizationAccountsCompletedThisCycle
                .Where(email => _organizationReviewSnapshots.Any(review => string.Equals(
                    review.AccountEmail,
                    email,
                    StringComparison.OrdinalIgnoreCase)))
                .ToArray(),
            _organizationReviewSnapshots.ToArray()), _lifetime.Token);
    }

    /// <summary>
    /// The transitioning flag makes the handler ignore state changes raised during the save and
    /// stops a second queue loop from starting until it finishes.
    /// </summary>
    private async Task<bool> SaveOrganizationScanFromEventAsync(string email)
    {
        _organizationQueueTransitioning = true;
        try
        {
            await SaveOrganizationScanAsync().ConfigureAwait(true);
            return true;
        }
        catch (Exception exception)
        {
            PauseOrganizationScanForRetry(email);
            await LogExceptionSafelyAsync("ScanRecovery", "Mailbox checkpoint write failed.", exception);
            return false;
        }
        finally
        {
            _organizationQueueTransitioning = false;
        }
    }

    /// <summary>
    /// Basic editions skip recovery. A checkpoint is discarded when its fingerprint differs from
    /// the current settings, a queued address is no longer saved, a completed address is not
    /// queued, or a completed address has no review. A valid one is loaded into the queue fields
    /// and completed rows are marked.
    /// </summary>
    private async Task RestoreOrganizationScanAsync()
    {
        if (!IsProEnabled)
        {
            return;
        }

        var saved = await _scanRecoveryStore.LoadAsync(_lifetime.Token).ConfigureAwait(true);
        if (saved is null)
        {
            return;
        }

        // A checkpoint is an internal consistency contract: every queued or retained review
        // must remain a current saved mailbox. This exposes no account/message contents.
        if (saved.Settings != _scanRecoveryStore.SettingsFingerprint() ||
            saved.Queue.Any(email => !SavedAccounts.Any(account => string.Equals(
                account.EmailAddress,
                email,
                StringComparison.OrdinalIgnoreCase))) ||
            saved.Completed.Any(email => !saved.Queue.Contains(email, StringComparer.OrdinalIgnoreCase)) ||
            saved.Completed.Any(email => !saved.Reviews.Any(review => string.Equals(
                review.AccountEmail,
                email,
                StringComparison.OrdinalIgnoreCase))))
        {
            _scanRecoveryStore.Clear();
            return;
        }

        _scanRecoverySettings = saved.Settings;
        _organizationAccountQueue.AddRange(saved.Queue);
        _organizationAccountsCompletedThisCycle.UnionWith(saved.Completed);
        _organizationReviewSnapshots.AddRange(saved.Reviews);
        foreach (var email in saved.Completed)
        {
            MarkOrganizationScanComplete(email);
        }

        // When nothing is left to scan and reviews exist, the combined review opens directly;
        // otherwise, including when no reviews exist, retry becomes pending.
        if (OrganizationScanResumePlan.Build(saved.Queue, saved.Completed).Count == 0 &&
            saved.Reviews.Length != 0)
        {
            Organization.LoadCombinedReview(saved.Reviews, true);
            CurrentSection = NavigationSection.Organization;
            OrganizationQueueStatus = "Saved Organization Review restored. No scan is required.";
        }
        else
        {
            SetOrganizationScanRetryPending(true);
            OrganizationQueueStatus = "An interrupted Organization scan is ready to resume from saved progress.";
        }

        RefreshCommandState();
    }

    /// <summary>
    /// Unlike StopOrganizationQueue, this keeps the checkpoint so Retry resumes at the failed
    /// mailbox and skips completed ones.
    /// </summary>
    private void PauseOrganizationScanForRetry(string emailAddress)
    {
        MarkOrganizationScanFailed(emailAddress);
        ClearOrganizationScanActive();
        _organizationQueueWaitingForOutcome = false;
        IsOrganizationQueueActive = false;
        SetOrganizationScanRetryPending(true);
        OrganizationQueueStatus = $"Scan paused on {emailAddress}. {_organizationReviewSnapshots.Count:N0} completed mailbox plans are retained. Retry resumes this mailbox; completed mailboxes will not be scanned again.";
        RefreshCommandState();
    }

    /// <summary>
    /// Clears the checkpoint and retry state, so nothing from this pass can be resumed later; rows
    /// still active are marked cancelled.
    /// </summary>
    private void StopOrganizationQueue(string status)
    {
        _scanRecoveryStore.Clear();
        SetOrganizationScanRetryPending(false);
        foreach (var account in SavedAccounts.Where(account => account.IsOrganizationScanActive))
        {
            account.MarkOrganizationScanCancelled();
        }
        ClearOrganizationScanActive();
        _organizationQueueWaitingForOutcome = false;
        IsOrganizationQueueActive = false;
        OrganizationQueueStatus = status;
        RefreshCommandState();
    }

    private void ResetOrganizationScanIndicators()
    {
        foreach (var account in SavedAccounts)
        {
            account.ResetOrganizationScanState();
        }
    }

    /// <summary>
    /// Leaves exactly the rows matching the address, compared case-insensitively, marked active and
    /// clears every preparing flag.
    /// </summary>
    private void SetOrganizationScanActive(string emailAddress)
    {
        foreach (var account in SavedAccounts)
        {
            account.IsOrganizationScanPreparing = false;
            account.IsOrganizationScanActive = string.Equals(
                account.EmailAddress,
                emailAddress,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Also adds the address to the completed set, so the callers' own Add afterwards changes
    /// nothing.
    /// </summary>
    private void MarkOrganizationScanComplete(string emailAddress)
    {
        _organizationAccountsCompletedThisCycle.Add(emailAddress);
        foreach (var account in SavedAccounts)
        {
            if (string.Equals(account.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase))
            {
                account.IsOrganizationScanComplete = true;
            }

            account.IsOrganizationScanPreparing = false;
            account.IsOrganizationScanActive = false;
        }
    }

    private void MarkOrganizationScanFailed(string emailAddress)
    {
        foreach (var account in SavedAccounts.Where(account =>
                     string.Equals(account.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase)))
        {
            account.MarkOrganizationScanFailed();
        }
    }

    private void MarkActiveOrganizationScanFailed()
    {
        foreach (var account in SavedAccounts.Where(account => account.IsOrganizationScanActive))
        {
            account.MarkOrganizationScanFailed();
        }
    }

    private void ClearOrganizationScanActive()
    {
        foreach (var account in SavedAccounts)
        {
            account.IsOrganizationScanPreparing = false;
            account.IsOrganizationScanActive = false;
        }
    }

    /// <summary>
    /// The form is reset through backing fields, and notifications are raised together at the end,
    /// so setter side effects do not run: profile resolution, the endpoint-edited flag and error
    /// resets. Active flags are recomputed from the connection's current account after a
    /// disconnect.
    /// </summary>
    private async Task PrepareAddAnotherAccountAsync()
    {
        if (!CanManageAccounts())
        {
            return;
        }

        if (IsConnected)
        {
            await _emailConnection.DisconnectAsync(_lifetime.Token).ConfigureAwait(true);
            BasicClean.Deactivate();
            Organization.Deactivate();
            UpdateActiveAccountIndicators();
        }

        _endpointEdited = false;
        _authenticationEdited = false;
        _selectedAuthentication = AuthenticationOptions[0];
        _selectedEncryption = EncryptionOptions[0];
        _emailAddress = string.Empty;
        _appPassword = string.Empty;
        _server = string.Empty;
        _port = "993";
        ProviderHint = "Enter your Gmail or Yahoo Mail address.";
        SelectedSavedAccount = null;
        IsAdvancedOpen = false;
        State = ConnectionUiState.Ready;
        Message = _messageFactory.Ready();
        CurrentSection = NavigationSection.Connection;

        OnPropertyChanged(nameof(EmailAddress));
        OnPropertyChanged(nameof(AppPassword));
        OnPropertyChanged(nameof(Server));
        OnPropertyChanged(nameof(Port));
        OnPropertyChanged(nameof(SelectedAuthentication));
        OnPropertyChanged(nameof(SelectedEncryption));
        OnPropertyChanged(nameof(UsesAppPassword));
        OnPropertyChanged(nameof(AuthenticationHelpText));
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
        RefreshCommandState();
    }

    private async Task UseSelectedAccountAsync()
    {
        var selected = SelectedSavedAccount;
        if (selected is null || !CanManageAccounts())
        {
            return;
        }

        await SwitchToSavedAccountAsync(selected).ConfigureAwait(true);
    }

    /// <summary>
    /// A missing vault credential refreshes the saved list and shows a storage error. Otherwise any
    /// live session is closed, the stored credential is applied and a non-interactive connect runs;
    /// true only when the new session is at the selected address.
    /// </summary>
    private async Task<bool> SwitchToSavedAccountAsync(SavedEmailAccountViewModel selected)
    {
        _accountSwitchInProgress = true;
        OnPropertyChanged(nameof(IsBusy));
        RefreshCommandState();

        try
        {
            var stored = await _credentialVault.LoadAsync(selected.EmailAddress, _lifetime.Token).ConfigureAwait(true);
            if (stored is null)
            {
                await RefreshSavedAccountsAsync().ConfigureAwait(true);
                State = ConnectionUiState.Error;
                Message = _messageFactory.CredentialStorageUnavailable();
                return false;
            }

            if (IsConnected)
            {
                await _emailConnection.DisconnectAsync(_lifetime.Token).ConfigureAwait(true);
                BasicClean.Deactivate();
                Organization.Deactivate();
                State = ConnectionUiState.Ready;
            }

            ApplyStoredCredentialToForm(stored);
            await ConnectAsync(allowInteractiveOAuth: false).ConfigureAwait(true);
            return IsConnected &&
                   _emailConnection.CurrentAccount is { } connected &&
                   string.Equals(connected.EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            _accountSwitchInProgress = false;
            OnPropertyChanged(nameof(IsBusy));
            RefreshCommandState();
        }
    }

    private async Task RemoveSelectedAccountAsync()
    {
        var selected = SelectedSavedAccount;
        if (selected is null || !CanManageAccounts())
        {
            return;
        }

        await RemoveSavedAccountAsync(selected.EmailAddress).ConfigureAwait(true);
        SyncAccountSlotsWithSavedAccounts();
    }

    /// <summary>
    /// Re-checks the guard because it is reached by address. A live session at this address is
    /// closed first; then the credential and its Organization selection are deleted and the list
    /// rebuilt. If the form showed the removed address, it is refilled from the last-used or first
    /// saved credential, or cleared when none remain.
    /// </summary>
    private async Task RemoveSavedAccountAsync(string emailAddress)
    {
        var selected = SavedAccounts.FirstOrDefault(account =>
            string.Equals(account.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase));
        if (selected is null || !CanManageAccounts())
        {
            return;
        }

        _accountSwitchInProgress = true;
        OnPropertyChanged(nameof(IsBusy));
        RefreshCommandState();

        try
        {
            var active = _emailConnection.CurrentAccount;
            if (active is not null && string.Equals(active.EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase))
            {
                await _emailConnection.DisconnectAsync(_lifetime.Token).ConfigureAwait(true);
                BasicClean.Deactivate();
                Organization.Deactivate();
                State = ConnectionUiState.Ready;
                Message = _messageFactory.Disconnected();
                CurrentSection = NavigationSection.Connection;
            }

            await _credentialVault.DeleteAsync(selected.EmailAddress, _lifetime.Token).ConfigureAwait(true);
            await _organizationAccountSelectionStore.RemoveAsync(selected.EmailAddress, _lifetime.Token).ConfigureAwait(true);
            await RefreshSavedAccountsAsync().ConfigureAwait(true);

            if (string.Equals(EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase))
            {
                var replacement = await _credentialVault.LoadLastAsync(_lifetime.Token).ConfigureAwait(true)
                    ?? await GetFirstSavedCredentialAsync().ConfigureAwait(true);
                if (replacement is null)
                {
                    _emailAddress = string.Empty;
                    _appPassword = string.Empty;
                    _endpointEdited = false;
                    _authenticationEdited = false;
                    // Resolving an empty address restores the default endpoint for a blank form.
                    ApplyProviderProfile(_providerResolver.Resolve(string.Empty));
                    OnPropertyChanged(nameof(EmailAddress));
                    OnPropertyChanged(nameof(AppPassword));
                    Message = _messageFactory.Ready();
                }
                else
                {
                    ApplyStoredCredentialToForm(replacement);
                    SelectedSavedAccount = SavedAccounts.FirstOrDefault(account =>
                        string.Equals(account.EmailAddress, replacement.EmailAddress, StringComparison.OrdinalIgnoreCase));
                    Message = _messageFactory.Restored(replacement.EmailAddress);
                }
            }
        }
        finally
        {
            _accountSwitchInProgress = false;
            OnPropertyChanged(nameof(IsBusy));
            RefreshCommandState();
        }
    }

    private async Task<StoredCredential?> GetFirstSavedCredentialAsync()
    {
        var all = await _credentialVault.LoadAllAsync(_lifetime.Token).ConfigureAwait(true);
        return all.FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds every row from the vault. The scan indicator flags of the old rows are carried over
    /// by address, and the old handlers are detached first so no row handler is left attached to a
    /// discarded row. Each row's Organization inclusion is read from the selection store in turn.
    /// The selection prefers the given address, then the current selection, then the active row,
    /// then the first row.
    /// </summary>
    private async Task RefreshSavedAccountsAsync(string? preferredEmail = null)
    {
        var stored = await _credentialVault.LoadAllAsync(_lifetime.Token).ConfigureAwait(true);
        var activeEmail = _emailConnection.CurrentAccount?.EmailAddress;
        var selectedEmail = preferredEmail ?? SelectedSavedAccount?.EmailAddress;
        var scanStateByEmail = SavedAccounts.ToDictionary(
            account => account.EmailAddress,
            account => (
                account.IsOrganizationScanActive,
                account.IsOrganizationScanComplete,
                account.IsOrganizationScanFailed,
                account.IsOrganizationScanCancelled,
                account.IsOrganizationScanPreparing),
            StringComparer.OrdinalIgnoreCase);

        foreach (var account in SavedAccounts)
        {
            account.PropertyChanged -= OnSavedAccountPropertyChanged;
        }

        SavedAccounts.Clear();
        foreach (var item in stored)
        {
            var profile = _providerResolver.Resolve(item.EmailAddress);
            var includedInOrganization = await _organizationAccountSelectionStore
                .IsIncludedAsync(item.EmailAddress, _lifetime.Token).ConfigureAwait(true);
            var saved = new SavedEmailAccountViewModel(
                item.EmailAddress,
                profile.DisplayName,
                !string.IsNullOrWhiteSpace(activeEmail) &&
                    string.Equals(activeEmail, item.EmailAddress, StringComparison.OrdinalIgnoreCase),
                includedInOrganization);
            if (scanStateByEmail.TryGetValue(item.EmailAddress, out var scanState))
            {
                saved.IsOrganizationScanActive = scanState.IsOrganizationScanActive;
                saved.IsOrganizationScanComplete = scanState.IsOrganizationScanComplete;
                saved.IsOrganizationScanPreparing = scanState.IsOrganizationScanPreparing;
                if (scanState.IsOrganizationScanFailed)
                {
                    saved.MarkOrganizationScanFailed();
                }
                else if (scanState.IsOrganizationScanCancelled)
                {
                    saved.MarkOrganizationScanCancelled();
                }
            }

            // Addresses completed this cycle stay marked complete even when the old row carried no
            // such flag.
            if (_organizationAccountsCompletedThisCycle.Contains(item.EmailAddress))
            {
                // Preserve completed mailboxes visibly even though each mailbox is restored
                // with its own empty mutable counters after navigation or connection refresh.
                saved.IsOrganizationScanComplete = true;
            }

            saved.PropertyChanged += OnSavedAccountPropertyChanged;
            SavedAccounts.Add(saved);
        }

        // Sorting runs before the selection is chosen so the fallback to the first row follows the
        // visible order.
        ApplySavedAccountsSort();
        SelectedSavedAccount = SavedAccounts.FirstOrDefault(account =>
                           !string.IsNullOrWhiteSpace(selectedEmail) &&
                           string.Equals(account.EmailAddress, selectedEmail, StringComparison.OrdinalIgnoreCase))
                       ?? SavedAccounts.FirstOrDefault(account => account.IsActive)
                       ?? SavedAccounts.FirstOrDefault();
        OnPropertyChanged(nameof(HasSavedAccounts));
        OnPropertyChanged(nameof(SavedAccountSummary));
        OnPropertyChanged(nameof(OrganizationSelectedAccountCount));
        OnPropertyChanged(nameof(OrganizationSelectionSummary));
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
        SyncAccountSlotsWithSavedAccounts();
        RefreshCommandState();
    }

    /// <summary>
    /// Only checkbox changes matter; the count and summary are refreshed and the new choice is
    /// written to the selection store without awaiting.
    /// </summary>
    private void OnSavedAccountPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not SavedEmailAccountViewModel account ||
            !string.Equals(e.PropertyName, nameof(SavedEmailAccountViewModel.IsSelectedForOrganization), StringComparison.Ordinal))
        {
            return;
        }

        OnPropertyChanged(nameof(OrganizationSelectedAccountCount));
        OnPropertyChanged(nameof(OrganizationSelectionSummary));
        OrganizeSelectedAccountsCommand.NotifyCanExecuteChanged();
        _ = PersistOrganizationAccountSelectionAsync(account);
    }

    private async Task PersistOrganizationAccountSelectionAsync(SavedEmailAccountViewModel account)
    {
        try
        {
            await _organizationAccountSelectionStore
                .SetIncludedAsync(account.EmailAddress, account.IsSelectedForOrganization, _lifetime.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync(
                "OrganizationAccountSelection",
                "The Organization account selection could not be saved.",
                exception).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Finishes by syncing the batch slots so their active marks follow the rows.
    /// </summary>
    private void UpdateActiveAccountIndicators()
    {
        var activeEmail = _emailConnection.CurrentAccount?.EmailAddress;
        foreach (var account in SavedAccounts)
        {
            account.IsActive = !string.IsNullOrWhiteSpace(activeEmail) &&
                               string.Equals(activeEmail, account.EmailAddress, StringComparison.OrdinalIgnoreCase);
        }
        SyncAccountSlotsWithSavedAccounts();
    }

    /// <summary>
    /// Clearing the endpoint flag first lets the EmailAddress setter apply the profile;
    /// authentication is applied before the password; and the final profile call covers an
    /// unchanged address, where the setter does nothing. OAuth credentials leave the password
    /// empty.
    /// </summary>
    private void ApplyStoredCredentialToForm(StoredCredential stored)
    {
        _endpointEdited = false;
        EmailAddress = stored.EmailAddress;
        ApplyStoredAuthentication(stored);
        AppPassword = stored.AuthenticationMethod == EmailAuthenticationMethod.AppPassword
            ? stored.AppPassword
            : string.Empty;
        ApplyProviderProfile(_providerResolver.Resolve(stored.EmailAddress));
    }

    private async ValueTask LogEventSafelyAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, string?> context)
    {
        try
        {
            await _diagnosticLog.WriteEventAsync(category, message, context, CancellationToken.None);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Both log helpers pass CancellationToken.None so shutdown cancellation does not drop the
    /// entry.
    /// </summary>
    private async ValueTask LogExceptionSafelyAsync(
        string category,
        string message,
        Exception exception)
    {
        try
        {
            await _diagnosticLog.WriteExceptionAsync(
                category,
                message,
                exception,
                context: null,
                CancellationToken.None);
        }
        catch
        {
            // Logging failures must never interrupt application or shutdown behavior.
        }
    }

    private void ContinueAfterConnection()
    {
        if (IsProEnabled)
        {
            ShowOrganization();
        }
        else
        {
            ShowBasicClean();
        }
    }

    /// <summary>
    /// If the UI still says Connected but the connection reports no session and Organization is
    /// idle, the UI is reset to Ready before showing the connection page.
    /// </summary>
    private void ShowConnection()
    {
        if (State == ConnectionUiState.Connected && !_emailConnection.IsConnected && !Organization.IsBusy)
        {
            BasicClean.Deactivate();
            Organization.Deactivate();
            State = ConnectionUiState.Ready;
            Message = _messageFactory.Disconnected();
        }

        CurrentSection = NavigationSection.Connection;
    }

    private void ShowBasicClean()
    {
        if (!IsConnected || _emailConnection.CurrentAccount is null)
        {
            return;
        }

        BasicClean.Activate(_emailConnection.CurrentAccount);
        CurrentSection = NavigationSection.BasicClean;
    }

    private void ShowOrganization()
    {
        if (!IsConnected || !IsProEnabled || _emailConnection.CurrentAccount is null)
        {
            return;
        }

        Organization.Activate(_emailConnection.CurrentAccount, proEnabled: true);
        Organization.PrepareForDisplay();
        CurrentSection = NavigationSection.Organization;
    }

    private void ShowLicense()
    {
        License.UpdateContext(IsConnected, _proLicenseStatus);
        License.PrepareForDisplay();
        CurrentSection = NavigationSection.License;
    }

    private void ShowHelp()
    {
        Help.PrepareForDisplay(SupportPage.AppPasswordHelp);
        CurrentSection = NavigationSection.Help;
    }

    private void OnHelpNavigationRequested(object? sender, EventArgs e)
    {
        CurrentSection = NavigationSection.Help;
    }

    /// <summary>
    /// Applies the status pushed by the licence page directly, without a vault or service read.
    /// </summary>
    private void OnLicenseActivated(ProLicenseStatus status)
    {
        _proLicenseStatus = status;
        _entitlementInitialized = true;
        IsProEnabled = status.IsValid;
        License.UpdateContext(IsConnected, status);
    }

    private void OnLicenseDeactivated()
    {
        _proLicenseStatus = ProLicenseStatus.Missing;
        _entitlementInitialized = true;
        IsProEnabled = false;
        License.UpdateContext(IsConnected, _proLicenseStatus);
        OnPropertyChanged(nameof(ProKeyFingerprint));
        OnPropertyChanged(nameof(LicenseNavigationText));
    }

    /// <summary>
    /// Without a live Pro account, continuing from the licence page falls back to the connection
    /// page.
    /// </summary>
    private void OnLicenseContinueRequested()
    {
        if (IsConnected && IsProEnabled)
        {
            ShowOrganization();
        }
        else
        {
            ShowConnection();
        }
    }

    private void ToggleAdvanced()
    {
        IsAdvancedOpen = !IsAdvancedOpen;
    }

    /// <summary>
    /// Always overwrites the endpoint, so callers check the endpoint-edited flag themselves. The
    /// hint has three cases: blank address, supported address naming the detected provider, and the
    /// release support line. The authentication choice is replaced by the profile's recommendation
    /// only when the user has not chosen one.
    /// </summary>
    private void ApplyProviderProfile(ProviderProfile profile)
    {
        ApplyProviderEndpointOnly(profile);

        if (string.IsNullOrWhiteSpace(EmailAddress))
        {
            ProviderHint = "Enter your Gmail or Yahoo Mail address.";
        }
        else if (IsReleaseSupportedEmail(EmailAddress))
        {
            ProviderHint = $"{profile.DisplayName} detected. Use a provider-issued app password.";
        }
        else
        {
            ProviderHint = ReleaseSupportLine;
        }

        if (!_authenticationEdited)
        {
            _selectedAuthentication = AuthenticationOptions.FirstOrDefault(option =>
                                          option.Method == profile.RecommendedAuthenticationMethod &&
                                          option.OAuthProvider == profile.RecommendedOAuthProvider)
                                      ?? AuthenticationOptions[0];
            OnPropertyChanged(nameof(SelectedAuthentication));
            OnPropertyChanged(nameof(UsesAppPassword));
            OnPropertyChanged(nameof(UsesOAuth2));
            OnPropertyChanged(nameof(AuthenticationHelpText));
            OnPropertyChanged(nameof(IsOAuthConfigured));
            OnPropertyChanged(nameof(PrimaryActionText));
        }
    }

    /// <summary>
    /// Writes the backing fields so the endpoint-edited flag stays false; First throws if no
    /// encryption option matches the profile.
    /// </summary>
    private void ApplyProviderEndpointOnly(ProviderProfile profile)
    {
        _server = profile.Endpoint.Host;
        _port = profile.Endpoint.Port.ToString(CultureInfo.InvariantCulture);
        _selectedEncryption = EncryptionOptions.First(option => option.Value == profile.Endpoint.Encryption);

        OnPropertyChanged(nameof(Server));
        OnPropertyChanged(nameof(Port));
        OnPropertyChanged(nameof(SelectedEncryption));
    }

    private void ApplyMicrosoftEndpoint()
    {
        _server = "outlook.office365.com";
        _port = "993";
        _selectedEncryption = EncryptionOptions.First(option => option.Value == ConnectionEncryption.Ssl);
        ProviderHint = ReleaseSupportLine;
        OnPropertyChanged(nameof(Server));
        OnPropertyChanged(nameof(Port));
        OnPropertyChanged(nameof(SelectedEncryption));
    }

    /// <summary>
    /// Non-default stored authentication marks authentication as edited, so later profile
    /// application keeps it; a stored app-password credential with no OAuth provider leaves the
    /// flag false.
    /// </summary>
    private void ApplyStoredAuthentication(StoredCredential stored)
    {
        var option = AuthenticationOptions.FirstOrDefault(candidate =>
                         candidate.Method == stored.AuthenticationMethod &&
                         candidate.OAuthProvider == stored.OAuthProvider)
                     ?? AuthenticationOptions[0];

        _authenticationEdited = stored.AuthenticationMethod != EmailAuthenticationMethod.AppPassword ||
                                stored.OAuthProvider != EmailOAuthProvider.None;
        _selectedAuthentication = option;
        if (option.Method == EmailAuthenticationMethod.OAuth2 &&
            option.OAuthProvider == EmailOAuthProvider.Microsoft &&
            !_endpointEdited)
        {
            ApplyMicrosoftEndpoint();
        }
        OnPropertyChanged(nameof(SelectedAuthentication));
        OnPropertyChanged(nameof(UsesAppPassword));
        OnPropertyChanged(nameof(UsesOAuth2));
        OnPropertyChanged(nameof(AuthenticationHelpText));
        OnPropertyChanged(nameof(IsOAuthConfigured));
        OnPropertyChanged(nameof(PrimaryActionText));
        RefreshCommandState();
    }

    private static bool IsReleaseSupportedEmail(string emailAddress)
    {
        return GetReleaseProviderKey(emailAddress) is not null;
    }

    private static string? GetReleaseProviderKey(string emailAddress) =>
        ReleaseEmailProviders.GetProviderKey(emailAddress);

    /// <summary>
    /// The host must belong to the address's own provider key, after trimming whitespace and one
    /// trailing dot: a "gmail" address with "imap.gmail.com." passes, but the same address with the
    /// "yahoo" host, or any address without a key, fails.
    /// </summary>
    private bool IsReleaseSupportedConfiguration(ImapEndpoint endpoint)
    {
        var providerKey = GetReleaseProviderKey(EmailAddress);
        var host = endpoint.Host.Trim().TrimEnd('.');
        return providerKey switch
        {
            "gmail" => host.Equals("imap.gmail.com", StringComparison.OrdinalIgnoreCase),
            "yahoo" => host.Equals("imap.mail.yahoo.com", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// The out value is a placeholder endpoint unless every check passes. A blank server,
    /// non-numeric port or a port outside 1 to 65535 ("0", "70000", "abc") gives false; otherwise
    /// the trimmed host is checked by ImapEndpoint.IsValid.
    /// </summary>
    private bool TryBuildEndpoint(out ImapEndpoint endpoint)
    {
        endpoint = new ImapEndpoint(string.Empty, 0, SelectedEncryption.Value);
        if (string.IsNullOrWhiteSpace(Server) ||
            !int.TryParse(Port, out var parsedPort) ||
            parsedPort is <= 0 or > 65535)
        {
            return false;
        }

        endpoint = new ImapEndpoint(Server.Trim(), parsedPort, SelectedEncryption.Value);
        return endpoint.IsValid;
    }

    /// <summary>
    /// Does nothing unless the state is Error.
    /// </summary>
    private void ResetRecoverableError()
    {
        if (State != ConnectionUiState.Error)
        {
            return;
        }

        State = ConnectionUiState.Ready;
        Message = _messageFactory.Ready();
    }

    /// <summary>
    /// Re-raises CanExecute for every command and the texts that depend on connection and edition
    /// state, because their predicates read state from several view models.
    /// </summary>
    private void RefreshCommandState()
    {
        ShowConnectionCommand.NotifyCanExecuteChanged();
        Organization.OpenFolderEmptyCommand.NotifyCanExecuteChanged();
        ConnectAllCommand.NotifyCanExecuteChanged();
        AddMoreCommand.NotifyCanExecuteChanged();
        RemovePendingEntryCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanEditAccountSlots));
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        AddAnotherAccountCommand.NotifyCanExecuteChanged();
        UseSelectedAccountCommand.NotifyCanExecuteChanged();
        SwitchOrganizationAccountTabCommand.NotifyCanExecuteChanged();
        RemoveSelectedAccountCommand.NotifyCanExecuteChanged();
        OrganizeSelectedAccountsCommand.NotifyCanExecuteChanged();
        ToggleAdvancedCommand.NotifyCanExecuteChanged();
        ShowBasicCleanCommand.NotifyCanExecuteChanged();
        ShowOrganizationCommand.NotifyCanExecuteChanged();
        ShowLicenseCommand.NotifyCanExecuteChanged();
        ShowHelpCommand.NotifyCanExecuteChanged();
        ShowDashboardCommand?.NotifyCanExecuteChanged();
        ShowSettingsCommand?.NotifyCanExecuteChanged();
        ShowInboxCleanupCommand?.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ConnectedAccountDisplay));
        ContinueAfterConnectionCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PrimaryActionText));
        OnPropertyChanged(nameof(ConnectedPrimaryActionText));
    }

    /// <summary>
    /// Loads the whole preferences file, changes one value and saves it back; any failure is
    /// ignored.
    /// </summary>
    private async Task PersistLastNavigationAsync(NavigationSection section)
    {
        try
        {
            var preferences = await _uiPreferencesStore.LoadAsync(_lifetime.Token).ConfigureAwait(true);
            preferences.LastNavigationSection = section.ToString();
            await _uiPreferencesStore.SaveAsync(preferences, _lifetime.Token).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Also restores the sort. Organization is restored only for Pro and Basic Clean only while
    /// connected; any other stored section leaves the current page.
    /// </summary>
    private async Task RestoreLastNavigationAsync()
    {
        try
        {
            var preferences = await _uiPreferencesStore.LoadAsync(_lifetime.Token).ConfigureAwait(true);
            preferences.SavedAccountsSort.ApplyTo(_savedAccountsSortState);
            ApplySavedAccountsSort();
            if (string.Equals(preferences.LastNavigationSection, nameof(NavigationSection.Organization), StringComparison.OrdinalIgnoreCase)
                && IsProEnabled)
            {
                CurrentSection = NavigationSection.Organization;
            }
            else if (string.Equals(preferences.LastNavigationSection, nameof(NavigationSection.BasicClean), StringComparison.OrdinalIgnoreCase)
                     && IsConnected)
            {
                CurrentSection = NavigationSection.BasicClean;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A blank column key is ignored; the new order is applied at once and persisted without
    /// awaiting.
    /// </summary>
    public void ApplySavedAccountsSortClick(string columnKey, bool secondaryModifier = false)
    {
        if (string.IsNullOrWhiteSpace(columnKey))
        {
            return;
        }

        _savedAccountsSortState.ApplyClick(columnKey, secondaryModifier);
        ApplySavedAccountsSort();
        _ = PersistSavedAccountsSortAsync();
    }

    /// <summary>
    /// Only "Email" and "Provider" columns have keys. The collection is cleared and refilled in
    /// sorted order, so bindings receive reset and add notifications while the same row objects
    /// stay in use.
    /// </summary>
    private void ApplySavedAccountsSort()
    {
        var keyResolvers = new Dictionary<string, Func<SavedEmailAccountViewModel, IComparable?>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Email"] = account => account.EmailAddress,
            ["Provider"] = account => account.ProviderDisplayName
        };

        // With no primary column there is no sort to apply.
        if (_savedAccountsSortState.Primary is null)
        {
            return;
        }

        var ordered = SortableCollection.Order(SavedAccounts, _savedAccountsSortState, keyResolvers).ToList();
        SavedAccounts.Clear();
        foreach (var account in ordered)
        {
            SavedAccounts.Add(account);
        }
    }

    /// <summary>
    /// Stores the current sort state in the preferences by the same load-modify-save as navigation;
    /// failures are ignored.
    /// </summary>
    private async Task PersistSavedAccountsSortAsync()
    {
        try
        {
            var preferences = await _uiPreferencesStore.LoadAsync(_lifetime.Token).ConfigureAwait(true);
            preferences.SavedAccountsSort = SortPreferenceState.From(_savedAccountsSortState);
            await _uiPreferencesStore.SaveAsync(preferences, _lifetime.Token).ConfigureAwait(true);
        }
        catch
        {
        }
    }
}
