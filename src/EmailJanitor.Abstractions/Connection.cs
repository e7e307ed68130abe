namespace EmailJanitor.Abstractions;

/// <summary>
/// The single live IMAP session of the app. Only one account is connected at a time; the caller
/// closes the old session before it connects another.
/// </summary>
public interface IEmailConnection : IAsyncDisposable
{
    /// <summary>
    /// The verified account of the live session, or null when no session is verified.
    /// </summary>
    ConnectedAccountContext? CurrentAccount { get; }

    /// <summary>
    /// Whether the session's connection is still open, so the UI can notice a dropped session.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Connects and signs in. Never throws: every failure, cancellation included, is returned as a
    /// failed result.
    /// </summary>
    Task<ConnectionResult> ConnectAsync(ConnectionRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Closes the session; safe to call when nothing is connected. Afterwards CurrentAccount is
    /// null.
    /// </summary>
    Task DisconnectAsync(CancellationToken cancellationToken);
}

/// <summary>
/// What the user asked to connect with.
/// </summary>
public sealed record ConnectionRequest(
    string EmailAddress,
    string AppPassword,
    ImapEndpoint Endpoint,
    EmailAuthenticationMethod AuthenticationMethod,
    EmailOAuthProvider OAuthProvider,
    bool AllowInteractiveOAuth);

/// <summary>
/// Outcome of a connect attempt; FailureKind is set when it did not succeed.
/// </summary>
public sealed record ConnectionResult(bool Succeeded, ConnectionFailureKind? FailureKind);

/// <summary>
/// The verified account of one session. SessionId is new on every connect; AccountId is the
/// canonical mailbox address, stable across sessions, that local stores are keyed by.
/// </summary>
public sealed record ConnectedAccountContext(
    Guid SessionId,
    string AccountId,
    string EmailAddress,
    string ProviderDisplayName);

/// <summary>
/// IMAP server address and transport security.
/// </summary>
public sealed record ImapEndpoint(string Host, int Port, ConnectionEncryption Encryption)
{
    /// <summary>
    /// A usable host name or address, a port from 1 to 65535 and a known encryption mode.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Host) &&
        Uri.CheckHostName(Host.Trim()) != UriHostNameType.Unknown &&
        Port is > 0 and <= 65535 &&
        Enum.IsDefined(Encryption);
}

/// <summary>
/// Connection settings suggested for an email address.
/// </summary>
public sealed record ProviderProfile(
    string DisplayName,
    ImapEndpoint Endpoint,
    EmailAuthenticationMethod RecommendedAuthenticationMethod,
    EmailOAuthProvider RecommendedOAuthProvider);

/// <summary>
/// Suggests connection settings from an email address.
/// </summary>
public interface IEmailProviderResolver
{
    /// <summary>
    /// The profile for the address's provider; never null, also for a blank address.
    /// </summary>
    ProviderProfile Resolve(string email);

    bool IsValidEmailAddress(string email);
}

/// <summary>
/// OAuth sign-in support per provider.
/// </summary>
public interface IEmailOAuthTokenProvider
{
    bool IsConfigured(EmailOAuthProvider provider);
}

/// <summary>
/// Transport security of the IMAP connection.
/// </summary>
public enum ConnectionEncryption
{
    Ssl,
    StartTls,
    AutoDetect
}

/// <summary>
/// How the app signs in to the mailbox.
/// </summary>
public enum EmailAuthenticationMethod
{
    AppPassword,
    OAuth2
}

/// <summary>
/// The OAuth provider used with <see cref="EmailAuthenticationMethod.OAuth2"/>.
/// </summary>
public enum EmailOAuthProvider
{
    None,
    Microsoft
}

/// <summary>
/// Why a connect attempt failed.
/// </summary>
public enum ConnectionFailureKind
{
    Unknown,
    Cancelled,
    OperationCancelled,
    Timeout,
    AuthenticationRejected,
    OAuthRequired,
    ProviderNotSupported,
    AuthenticationMethodNotSupported,
    AccountConfigurationRequired,
    ServerUnavailable,
    SecureConnectionRequired
}
