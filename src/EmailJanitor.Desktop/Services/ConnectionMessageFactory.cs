/*
 * Builds the fixed status texts for the connection screen, each a ConnectionMessage made of a
 * tone, a short upper-case label, a heading and a body. Every method returns a new instance and
 * the class keeps no state, so the methods can be called in any order. Failure maps a
 * ConnectionFailureKind to one of these messages. It reuses UnsupportedProvider for the four kinds
 * about unsupported sign-in or account setup, returns Ready for a cancelled attempt, and gives a
 * generic retry message for any other kind.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Desktop.Services;

public sealed class ConnectionMessageFactory
{
    public ConnectionMessage Ready() =>
        new(
            ConnectionMessageTone.Neutral,
            "CONNECTION",
            "Ready to connect",
            "E-Mail Janitor 1.0 supports Gmail and Yahoo Mail with a provider-issued app password. Enter your email address and app password, then connect. E-Mail Janitor verifies access before saving protected sign-in state.");

    /// <summary>
    /// The address is inserted exactly as passed, with no trimming or checking; a null address
    /// leaves an empty gap in the body text.
    /// </summary>
    public ConnectionMessage Restored(string emailAddress) =>
        new(
            ConnectionMessageTone.Neutral,
            "CONNECTION",
            "Saved sign-in ready",
            $"Review {emailAddress} and the sign-in method, then connect. Saved sign-in state remains protected on this PC.");

    /// <summary>
    /// This is the only message that uses the Progress tone, so it is the one to change if the
    /// screen needs to tell an attempt in progress apart from a finished one.
    /// </summary>
    public ConnectionMessage Connecting() =>
        new(
            ConnectionMessageTone.Progress,
            "CONNECTING",
            "Checking your connection",
            "Verifying the Gmail or Yahoo Mail server and app-password sign-in.");

    /// <summary>
    /// The body promises that no messages were changed, so the caller should use this only after a
    /// connection check that has not touched the mailbox.
    /// </summary>
    public ConnectionMessage Connected(string emailAddress) =>
        new(
            ConnectionMessageTone.Success,
            "CONNECTED",
            "Connection complete",
            $"{emailAddress} is verified and ready. No messages have been changed.");

    /// <summary>
    /// Neutral tone, unlike DisconnectFailed, which is an error. The body says sign-in state is
    /// still stored, so this fits only a disconnect that keeps that state.
    /// </summary>
    public ConnectionMessage Disconnected() =>
        new(
            ConnectionMessageTone.Neutral,
            "CONNECTION",
            "Ready to reconnect",
            "Your protected sign-in state is still available on this PC.");

    public ConnectionMessage CredentialStorageUnavailable() =>
        new(
            ConnectionMessageTone.Error,
            "ACTION NEEDED",
            "Windows could not protect your sign-in",
            "Nothing was saved. Check Windows security and Credential Manager availability, then try again.");

    public ConnectionMessage InvalidServerSettings() =>
        new(
            ConnectionMessageTone.Error,
            "CHECK SETTINGS",
            "Review the server details",
            "Open Advanced Gmail/Yahoo server settings and enter a valid server name and port, then try again.");

    /// <summary>
    /// Failure returns this same message for four failure kinds, so any change to its text also
    /// changes what users see for all of those kinds.
    /// </summary>
    public ConnectionMessage UnsupportedProvider() =>
        new(
            ConnectionMessageTone.Error,
            "NOT SUPPORTED IN 1.0",
            "This mailbox is outside the 1.0 support scope",
            "E-Mail Janitor 1.0 supports Gmail and Yahoo Mail with a provider-issued app password.");

    public ConnectionMessage DisconnectFailed() =>
        new(
            ConnectionMessageTone.Error,
            "ACTION NEEDED",
            "The connection did not close cleanly",
            "Close E-Mail Janitor, reopen it, and connect again before continuing.");

    /// <summary>
    /// Cancellation maps to the neutral Ready message, not an error, so the screen goes back to its
    /// start state. The discard arm covers every kind not listed, including values cast from
    /// out-of-range integers, and gives a generic error that says nothing was saved.
    /// </summary>
    public ConnectionMessage Failure(ConnectionFailureKind failureKind) =>
        failureKind switch
        {
            ConnectionFailureKind.AuthenticationRejected => new(
                ConnectionMessageTone.Error,
                "CHECK DETAILS",
                "Check your email and app password",
                "Use the app password created in your email account settings, not your regular sign-in password."),

            ConnectionFailureKind.OAuthRequired => UnsupportedProvider(),

            ConnectionFailureKind.ProviderNotSupported => UnsupportedProvider(),

            ConnectionFailureKind.AuthenticationMethodNotSupported => UnsupportedProvider(),

            ConnectionFailureKind.AccountConfigurationRequired => UnsupportedProvider(),

            ConnectionFailureKind.ServerUnavailable => new(
                ConnectionMessageTone.Error,
                "CHECK CONNECTION",
                "The mail server is not responding",
                "Check your internet connection. If it still will not connect, review Advanced server settings."),

            ConnectionFailureKind.SecureConnectionRequired => new(
                ConnectionMessageTone.Error,
                "CHECK SETTINGS",
                "The secure connection could not be verified",
                "Review the encryption setting. SSL/TLS on port 993 is the usual choice."),

            ConnectionFailureKind.Timeout => new(
                ConnectionMessageTone.Error,
                "TRY AGAIN",
                "The connection is taking too long",
                "Your provider may be temporarily busy. Check your internet connection, then try again."),

            ConnectionFailureKind.OperationCancelled => Ready(),

            _ => new(
                ConnectionMessageTone.Error,
                "TRY AGAIN",
                "We could not complete the connection",
                "Nothing was saved. Review your email, sign-in method, and server settings, then try again."),
        };
}
