/*
 * Backs a help and legal pane whose displayed page is held in CurrentPage. Changing the page
 * raises the page flags, title and subtitle bindings and clears the status line. SelectPage also
 * raises NavigationRequested, while PrepareForDisplay does not. Link commands hand a web or mailto
 * address to the shell, set a status message on success or failure, and write a diagnostic entry
 * whose own failures are swallowed. The copy command puts the support address on the clipboard and
 * reports the outcome in StatusMessage.
 */
using System.Diagnostics;
using System.Windows;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>Coordinates the customer-help workspace: app-password help, contact and legal pages.</summary>
public sealed class HelpViewModel : ObservableObject
{
    /// <summary>
    /// Used both in the mailto link and in the failure messages, so the user can still reach
    /// support by hand.
    /// </summary>
    public const string SupportEmailAddress = "support@janitor-help.example";
    public const string GoogleAppPasswordsUrl = "https://myaccount.google.com/apppasswords";
    public const string GoogleInstructionsUrl = "https://support.google.com/accounts/answer/185833?hl=en";
    public const string YahooAccountSecurityUrl = "https://login.yahoo.com/account/security";
    public const string YahooInstructionsUrl = "https://help.yahoo.com/kb/SLN15241.html";

    private readonly IInternalDiagnosticLog _diagnosticLog;
    /// <summary>
    /// Starts at the enum's default value; PageTitle and PageSubtitle fall back to generic text for
    /// any value they do not list.
    /// </summary>
    private SupportPage _currentPage;
    private string _statusMessage = string.Empty;

    public HelpViewModel(IInternalDiagnosticLog diagnosticLog)
    {
        // A null log is rejected here, so the logging helpers can call it without a null check.
        _diagnosticLog = diagnosticLog ?? throw new ArgumentNullException(nameof(diagnosticLog));

        ShowAppPasswordHelpCommand = new RelayCommand(() => SelectPage(SupportPage.AppPasswordHelp));
        ShowContactCommand = new RelayCommand(() => SelectPage(SupportPage.Contact));
        ShowPrivacyCommand = new RelayCommand(() => SelectPage(SupportPage.Privacy));
        ShowTermsCommand = new RelayCommand(() => SelectPage(SupportPage.Terms));
        ShowDisclaimerCommand = new RelayCommand(() => SelectPage(SupportPage.Disclaimer));

        OpenSupportEmailCommand = new AsyncCommand(OpenSupportEmailAsync);
        CopySupportEmailCommand = new RelayCommand(CopySupportEmail);
        // Each link command passes a display name, which is used for the log context and failure
        // text, together with its fixed address.
        OpenGoogleAppPasswordsCommand = new AsyncCommand(() => OpenLinkAsync("Google app passwords", GoogleAppPasswordsUrl));
        OpenGoogleInstructionsCommand = new AsyncCommand(() => OpenLinkAsync("Google app-password instructions", GoogleInstructionsUrl));
        OpenYahooAccountSecurityCommand = new AsyncCommand(() => OpenLinkAsync("Yahoo Account Security", YahooAccountSecurityUrl));
        OpenYahooInstructionsCommand = new AsyncCommand(() => OpenLinkAsync("Yahoo app-password instructions", YahooInstructionsUrl));
    }

    /// <summary>
    /// Raised only from SelectPage after the page change, so a host can tell in-pane navigation
    /// apart from PrepareForDisplay.
    /// </summary>
    public event EventHandler? NavigationRequested;

    public RelayCommand ShowAppPasswordHelpCommand { get; }
    public RelayCommand ShowContactCommand { get; }
    public RelayCommand ShowPrivacyCommand { get; }
    public RelayCommand ShowTermsCommand { get; }
    public RelayCommand ShowDisclaimerCommand { get; }
    public AsyncCommand OpenSupportEmailCommand { get; }
    public RelayCommand CopySupportEmailCommand { get; }
    public AsyncCommand OpenGoogleAppPasswordsCommand { get; }
    public AsyncCommand OpenGoogleInstructionsCommand { get; }
    public AsyncCommand OpenYahooAccountSecurityCommand { get; }
    public AsyncCommand OpenYahooInstructionsCommand { get; }

    public SupportPage CurrentPage
    {
        get => _currentPage;
        private set
        {
            // Selecting the current page again returns early, leaving the status line and the
            // bindings untouched.
            if (!SetProperty(ref _currentPage, value)) return;

            // Cleared so that a message from one page does not carry over to another.
            StatusMessage = string.Empty;
            OnPropertyChanged(nameof(IsAppPasswordHelpPage));
            OnPropertyChanged(nameof(IsContactPage));
            OnPropertyChanged(nameof(IsPrivacyPage));
            OnPropertyChanged(nameof(IsTermsPage));
            OnPropertyChanged(nameof(IsDisclaimerPage));
            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(PageSubtitle));
        }
    }

    public bool IsAppPasswordHelpPage => CurrentPage == SupportPage.AppPasswordHelp;
    public bool IsContactPage => CurrentPage == SupportPage.Contact;
    public bool IsPrivacyPage => CurrentPage == SupportPage.Privacy;
    public bool IsTermsPage => CurrentPage == SupportPage.Terms;
    public bool IsDisclaimerPage => CurrentPage == SupportPage.Disclaimer;

    public string PageTitle => CurrentPage switch
    {
        SupportPage.AppPasswordHelp => "App password help",
        SupportPage.Contact => "Contact Us",
        SupportPage.Privacy => "Privacy Policy",
        SupportPage.Terms => "Terms of Use",
        SupportPage.Disclaimer => "Disclaimer",
        _ => "Help & legal"
    };

    public string PageSubtitle => CurrentPage switch
    {
        SupportPage.AppPasswordHelp => "Create the provider-generated password required for a direct, secure connection.",
        SupportPage.Contact => "Reach the E-Mail Janitor support team without sending sensitive account information.",
        SupportPage.Privacy => "A plain-language summary of what stays on this PC and what the application records locally.",
        SupportPage.Terms => "The basic rules that apply when you install and use E-Mail Janitor.",
        SupportPage.Disclaimer => "Important limits around classification suggestions, confirmed moves, and backups.",
        _ => string.Empty
    };

    public string SupportEmail => SupportEmailAddress;

    public string StatusMessage
    {
        get => _statusMessage;
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); }
    }

    /// <summary>
    /// Whitespace-only text counts as no message.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>Prepares the workspace each time it is opened so users land on the requested page.</summary>
    public void PrepareForDisplay(SupportPage page = SupportPage.AppPasswordHelp)
    {
        CurrentPage = page;
        // The setter returns early when the page is unchanged, so this line is what clears a stale
        // status when the pane is reopened on the same page.
        StatusMessage = string.Empty;
    }

    private void SelectPage(SupportPage page)
    {
        CurrentPage = page;
        NavigationRequested?.Invoke(this, EventArgs.Empty);
    }

    private Task OpenSupportEmailAsync()
    {
        // Percent-encoding keeps spaces and punctuation intact inside the mailto query.
        var subject = Uri.EscapeDataString("E-Mail Janitor support request");
        var body = Uri.EscapeDataString("Please describe what happened, what you expected, and your E-Mail Janitor version. Do not include your app password or full registration key.");
        // The success message set here replaces the status text; plain links use the overload with
        // an empty string, which clears the status on success.
        return OpenLinkAsync("E-Mail Janitor support email", $"mailto:{SupportEmailAddress}?subject={subject}&body={body}", "Your default email application was opened.");
    }

    private void CopySupportEmail()
    {
        try
        {
            // Clipboard access can throw, for example while another process holds the clipboard,
            // so every failure falls back to showing the address.
            Clipboard.SetText(SupportEmailAddress);
            StatusMessage = "Support email copied.";
        }
        catch
        {
            StatusMessage = $"Copy failed. Use {SupportEmailAddress}.";
        }
    }

    private Task OpenLinkAsync(string destinationName, string url)
        => OpenLinkAsync(destinationName, url, string.Empty);

    private async Task OpenLinkAsync(string destinationName, string url, string successMessage)
    {
        try
        {
            // Shell execution lets the operating system choose the default handler, a browser for
            // web addresses or the mail application for mailto.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            StatusMessage = successMessage;
            // Only the destination name goes into the log context, not the address itself.
            await LogEventSafelyAsync("HelpLink", "Customer support link opened.", new Dictionary<string, string> { ["destination"] = destinationName });
        }
        catch (Exception ex)
        {
            // The branch is picked by exact string match, so this name must equal the one passed
            // by OpenSupportEmailAsync, or the browser message appears instead.
            StatusMessage = destinationName == "E-Mail Janitor support email"
                ? $"We couldn't open your email application. Write to {SupportEmailAddress}."
                : $"We couldn't open your browser. Copy this address into your browser: {url}";
            await LogExceptionSafelyAsync("HelpLink", $"Opening {destinationName} failed.", ex);
        }
    }

    private async ValueTask LogEventSafelyAsync(string category, string message, IReadOnlyDictionary<string, string> context)
    {
        // Runs with CancellationToken.None so the write is never cut short, and any exception it
        // throws is swallowed.
        try { await _diagnosticLog.WriteEventAsync(category, message, context, CancellationToken.None); }
        catch { /* Logging must never interrupt support navigation. */ }
    }

    private async ValueTask LogExceptionSafelyAsync(string category, string message, Exception exception)
    {
        // Follows the same pattern as LogEventSafelyAsync: no cancellation, and logging errors are
        // swallowed.
        try { await _diagnosticLog.WriteExceptionAsync(category, message, exception, cancellationToken: CancellationToken.None); }
        catch { /* Logging must never interrupt support navigation. */ }
    }
}
