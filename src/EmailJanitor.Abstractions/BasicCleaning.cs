namespace EmailJanitor.Abstractions;

/// <summary>
/// Basic edition: scans the Inbox for junk and moves the chosen messages to Trash.
/// </summary>
public interface IBasicCleaningService
{
    /// <summary>
    /// Read-only scan. Throws <see cref="BasicCleaningException"/> on failure and
    /// OperationCanceledException when cancelled; nothing is changed either way.
    /// </summary>
    Task<BasicScanResult> ScanAsync(
        BasicScanOptions options,
        IProgress<BasicScanProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Moves the candidates to Trash (never a permanent delete). Once something has moved, a
    /// failure is returned as a partial result rather than thrown.
    /// </summary>
    Task<BasicTrashResult> MoveToTrashAsync(
        BasicJunkCandidate[] candidates,
        IProgress<BasicTrashProgress> progress,
        CancellationToken cancellationToken);
}

/// <summary>
/// The junk categories a scan looks for.
/// </summary>
public sealed record BasicScanOptions(
    bool AdvertisingPromotions,
    bool Newsletters,
    bool SocialNotifications,
    bool MarketingBulk)
{
    public bool AnyEnabled => AdvertisingPromotions || Newsletters || SocialNotifications || MarketingBulk;
}

/// <summary>
/// The stage a scan is in.
/// </summary>
public enum BasicScanPhase
{
    ProtectedSenders,
    Inbox
}

/// <summary>
/// Progress of a scan.
/// </summary>
public sealed record BasicScanProgress(
    BasicScanPhase Phase,
    int Scanned,
    int Found,
    int Protected,
    int OperationCompleted,
    int OperationTotal);

/// <summary>
/// Outcome of a scan: how many Inbox messages were read, how many were kept because the sender
/// is protected, and the junk found.
/// </summary>
public sealed record BasicScanResult(
    int Scanned,
    int Protected,
    IReadOnlyList<BasicJunkCandidate> Candidates);

/// <summary>
/// Kind of junk a message was classified as.
/// </summary>
public enum BasicJunkCategory
{
    Advertising,
    Newsletter,
    SocialNotification,
    MarketingBulk
}

/// <summary>
/// One message the scan proposes to move to Trash, with the folder's UIDVALIDITY and its UID.
/// </summary>
public sealed record BasicJunkCandidate(
    Guid CandidateId,
    string SenderName,
    string SenderAddress,
    string Subject,
    DateTimeOffset? ReceivedAt,
    BasicJunkCategory Category,
    string FolderFullName,
    uint FolderUidValidity,
    uint MessageUid);

/// <summary>
/// Progress of a move to Trash.
/// </summary>
public sealed record BasicTrashProgress(int Moved, int Total, string Stage);

/// <summary>
/// Outcome of a move to Trash; MovedCandidateIds names the messages the server confirmed moved.
/// </summary>
public sealed record BasicTrashResult(
    int Requested,
    int Moved,
    int Skipped,
    IReadOnlyCollection<Guid> MovedCandidateIds,
    BasicCleaningFailureKind? FailureKind)
{
    /// <summary>
    /// No failure, and every requested message was confirmed moved.
    /// </summary>
    public bool Succeeded =>
        FailureKind is null &&
        Skipped == 0 &&
        Moved == Requested &&
        MovedCandidateIds.Count == Moved;
}

/// <summary>
/// Why a scan or a move to Trash failed.
/// </summary>
public enum BasicCleaningFailureKind
{
    Unknown,
    ProtectionIncomplete,
    ConnectionInterrupted,
    OperationTimedOut,
    OperationCancelled,
    TrashUnavailable,
    InboxChanged,
    TrashOperationUnavailable,
    PartialResultUnknown
}

/// <summary>
/// A scan or move that failed for the given reason.
/// </summary>
public sealed class BasicCleaningException : Exception
{
    public BasicCleaningException(BasicCleaningFailureKind failureKind, Exception? innerException = null)
        : base($"Basic cleaning failed: {failureKind}.", innerException)
    {
        FailureKind = failureKind;
    }

    public BasicCleaningFailureKind FailureKind { get; }
}
