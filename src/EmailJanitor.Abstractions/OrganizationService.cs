namespace EmailJanitor.Abstractions;

/// <summary>
/// Pro Organization on the connected account: scan, verified moves and custom folder removal.
/// Works on whatever session is current when called.
/// </summary>
public interface IOrganizationService
{
    /// <summary>
    /// Read-only scan of the Inbox (and, when asked, other received folders). Throws
    /// <see cref="OrganizationException"/> on failure.
    /// </summary>
    Task<OrganizationScanResult> ScanForOrganizationAsync(
        OrganizationScanOptions options,
        IProgress<OrganizationScanProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Moves each message to its destination, verifying every copy before the source is removed.
    /// Unverified messages are skipped and kept; a receipt is returned per verified move.
    /// </summary>
    Task<OrganizationMoveResult> OrganizeAsync(
        IReadOnlyList<OrganizationMoveRequest> requests,
        IProgress<OrganizationMoveProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Removes an empty custom folder from the server; a non-empty or protected folder is kept and
    /// reported through the status.
    /// </summary>
    Task<OrganizationFolderDeletionResult> DeleteCustomOrganizationFolderAsync(
        string folderName,
        CancellationToken cancellationToken);
}

/// <summary>
/// Outcome of a folder removal; MessageCount is what the folder held when checked.
/// </summary>
public sealed record OrganizationFolderDeletionResult(
    OrganizationFolderDeletionStatus Status,
    int MessageCount);

/// <summary>
/// What happened to a folder asked to be removed.
/// </summary>
public enum OrganizationFolderDeletionStatus
{
    Deleted,
    AlreadyAbsent,
    NotEmpty,
    NotSafeForRemoval,
    ProtectedFolder
}

/// <summary>
/// An Organization operation that failed for the given reason.
/// </summary>
public sealed class OrganizationException : Exception
{
    public OrganizationException(OrganizationFailureKind failureKind, Exception? innerException = null)
        : base($"Organization failed: {failureKind}.", innerException)
    {
        FailureKind = failureKind;
    }

    public OrganizationFailureKind FailureKind { get; }
}

/// <summary>
/// Why an Organization operation failed.
/// </summary>
public enum OrganizationFailureKind
{
    None,
    Unknown,
    Unexpected,
    UnexpectedError,
    Cancelled,
    Canceled,
    ScanCancelled,
    ApplicationNotRunning,
    Authentication,
    Conflict,
    ConnectionLost,
    CoordinationFailed,
    Disconnected,
    Entitlement,
    EntitlementRequired,
    FinalVerification,
    FolderChanged,
    FolderFingerprintChanged,
    FolderUnavailable,
    FolderVerificationFailed,
    InboxChanged,
    LocalRuleFailure,
    MailboxChanged,
    MoveUnavailable,
    NetworkFailure,
    PlanLimit,
    ProSubscriptionRequired,
    ProtectionRulesUnavailable,
    ProtocolFailure,
    ProviderError,
    ProviderProtocol,
    ProviderTimeOut,
    Rejected,
    RenewalFailed,
    SentVerificationUnsafe,
    ServerUnavailable,
    SessionChanged,
    SourceFolderChanged,
    TemporaryServerBrowsingFailure,
    Timeout,
    Unsupported,
    UnsupportedServer,
    Unverified,
    VerificationFailed
}
