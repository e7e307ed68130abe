namespace EmailJanitor.Abstractions;

/// <summary>
/// What the server still shows in the Inbox after a scan or a move, and why each message stayed.
/// Messages is listed only when HasCompleteMessageDetails is true.
/// </summary>
public sealed record OrganizationInboxRemainderSummary(
    int ServerVisibleRemaining,
    int CurrentDayProtected,
    int ArrivedOrAppearedAfterScan,
    int LeftUnselected,
    int MissingReceivedDate,
    int ExcludedJunkOrClutter,
    int DeletedFlagged,
    int MissingSenderMetadata,
    int OtherFromOriginalSnapshot,
    bool HasCompleteMessageDetails,
    IReadOnlyList<OrganizationInboxRemainderMessage>? Messages)
{
    /// <summary>
    /// Nothing remains.
    /// </summary>
    public static OrganizationInboxRemainderSummary None { get; } =
        new(0, 0, 0, 0, 0, 0, 0, 0, 0, true, Array.Empty<OrganizationInboxRemainderMessage>());
}

/// <summary>
/// One message left in the Inbox.
/// </summary>
public sealed record OrganizationInboxRemainderMessage(
    uint MessageUid,
    string SenderName,
    string SenderAddress,
    string Subject,
    DateTimeOffset? ReceivedAt,
    OrganizationInboxRemainderReason Reason)
{
    /// <summary>
    /// A real UID and the text fields present (an unknown reason still displays).
    /// </summary>
    public bool IsValid =>
        MessageUid != 0 &&
        SenderName is not null &&
        SenderAddress is not null &&
        Subject is not null;
}

/// <summary>
/// Why a message stayed in the Inbox.
/// </summary>
public enum OrganizationInboxRemainderReason
{
    ArrivedAfterScan,
    NotSelected,
    ReceivedAfterCutoff,
    ReceivedDateUnverified,
    Excluded,
    MarkedDeleted,
    MetadataUnavailable
}
