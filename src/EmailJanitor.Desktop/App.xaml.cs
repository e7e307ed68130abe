using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.ViewModels;
using EmailJanitor.Imap;
using EmailJanitor.Licensing;
using EmailJanitor.Windows;

namespace EmailJanitor.Desktop;

/// <summary>
/// The start of the program: creates the services and view models and shows the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The due check of the daily schedule has minute resolution, so one tick a minute is enough.
    /// </summary>
    private static readonly TimeSpan ScheduleTickInterval = TimeSpan.FromMinutes(1);

    private IInternalDiagnosticLog? _diagnosticLog;
    private ConnectionViewModel? _shell;
    private MainWindow? _window;
    private DispatcherTimer? _scheduleTimer;
    private bool _shuttingDown;
    private bool _shutdownComplete;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _diagnosticLog = new LocalDiagnosticLog();
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // Everything is created here on the UI thread: DashboardViewModel and the progress
        // reporters capture the current dispatcher.
        var providerResolver = new EmailProviderResolver();
        var connection = new ImapEmailConnection(providerResolver);
        var oauthTokenProvider = new NotConfiguredOAuthTokenProvider();
        var basicCleaningService = new ImapBasicCleaningService(connection);
        IOrganizationService organizationService = new ImapOrganizationService(connection);
        var licenseService = new ProLicenseService();
        var credentialVault = new WindowsCredentialVault();
        var uiPreferencesStore = new LocalUiPreferencesStore();

        var help = new HelpViewModel(_diagnosticLog);
        var license = new LicenseViewModel(licenseService, _diagnosticLog);
        var basicClean = new BasicCleanViewModel(basicCleaningService, uiPreferencesStore, new LocalJunkSenderExclusionStore());
        // The organization service is also the mailbox reader; FolderEmpty and the legacy-folder
        // cleanup find their interfaces on it by a cast.
        var organization = new OrganizationViewModel(
            organizationService,
            new LocalCustomOrganizationFolderStore(),
            new LocalOrganizationContentRuleStore(),
            new LocalOrganizationTrashRuleStore(),
            new LocalOrganizationSenderMemoryStore(),
            new LocalOrganizationFirstRunNoticeStore(),
            new LocalOrganizationStatisticsStore(),
            new LocalOrganizationDailyCutoffStore(),
            new LocalOrganizationDailyScheduleStore(),
            new WindowsDailyScheduleTaskService(),
            organizationService as IOrganizationMailboxReader,
            new OrganizationLearningEngine(),
            uiPreferencesStore);
        _shell = new ConnectionViewModel(
            providerResolver,
            connection,
            credentialVault,
            new LocalOrganizationAccountSelectionStore(),
            oauthTokenProvider,
            new ConnectionMessageFactory(),
            _diagnosticLog,
            licenseService,
            basicClean,
            organization,
            license,
            help);

        _window = new MainWindow { DataContext = _shell };
        _window.Closing += OnMainWindowClosing;
        MainWindow = _window;
        _window.Show();

        try
        {
            await _shell.InitializeAsync();
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("ApplicationStartup", "Initialization failed.", exception);
        }

        if (_shuttingDown)
        {
            return;
        }

        _scheduleTimer = new DispatcherTimer { Interval = ScheduleTickInterval };
        _scheduleTimer.Tick += async (_, _) => await RunScheduledScanIfDueAsync();
        _scheduleTimer.Start();

        // Started by the Windows task: run the due scan at once instead of waiting for a tick.
        if (e.Args.Contains(WindowsDailyScheduleTaskService.ScheduledOrganizationSwitch, StringComparer.OrdinalIgnoreCase))
        {
            await RunScheduledScanIfDueAsync();
        }
    }

    /// <summary>
    /// None while Organization can't start one (a review, a dialog, a save): the claimed day is
    /// only spent on a scan that can run. The shell itself defers overlapping calls.
    /// </summary>
    private async Task RunScheduledScanIfDueAsync()
    {
        if (_shell is null || _shuttingDown ||
            (_shell.Organization.IsAvailable && !_shell.Organization.CanStartScheduledScanNow))
        {
            return;
        }

        try
        {
            await _shell.RunScheduledOrganizationScanIfDueAsync(DateTimeOffset.Now);
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("DailySchedule", "The scheduled scan tick failed.", exception);
        }
    }

    /// <summary>
    /// Closing is synchronous, so the first close is cancelled, the shell is disposed, and the
    /// window is closed again once that has finished.
    /// </summary>
    private async void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        if (_shutdownComplete)
        {
            return;
        }

        e.Cancel = true;
        if (_shuttingDown)
        {
            return;
        }

        _shuttingDown = true;
        _scheduleTimer?.Stop();
        try
        {
            if (_shell is not null)
            {
                await _shell.DisposeAsync();
            }
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("ApplicationShutdown", "Shutdown failed.", exception);
        }

        _shutdownComplete = true;
        _window?.Close();
    }

    /// <summary>
    /// Async commands run as async void, so their failures arrive here; they are logged and the
    /// app keeps running.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _ = LogExceptionSafelyAsync("UnhandledException", "An unhandled exception reached the dispatcher.", e.Exception);
        e.Handled = true;
    }

    private async Task LogExceptionSafelyAsync(string category, string message, Exception exception)
    {
        try
        {
            if (_diagnosticLog is not null)
            {
                await _diagnosticLog.WriteExceptionAsync(category, message, exception, cancellationToken: CancellationToken.None);
            }
        }
        catch
        {
            // Logging must never stop the app.
        }
    }
}
