namespace EmailJanitor.Abstractions;

/// <summary>
/// One message to move: to Trash, to a built-in folder (DestinationFolder), to a custom folder
/// by name (DestinationFolderName), or back to the folder it was moved from (a restore, made by
/// <see cref="CreateRestore"/>).
/// </summary>
public sealed record OrganizationMoveRequest(
    OrganizationCandidate Candidate,
    ProFolder? DestinationFolder,
    string? DestinationFolderName,
    bool IsTrashDestination)
{
    /// <summary>
    /// The full server name of the folder a restore goes back to; null for other requests.
    /// </summary>
    public string? RestoreFolderFullName { get; init; }

    /// <summary>
    /// A request that puts the message back into restoreFolderFullName, counted under
    /// restoreDisplayName.
    /// </summary>
    public static OrganizationMoveRequest CreateRestore(
        OrganizationCandidate candidate,
        string restoreFolderFullName,
        string restoreDisplayName)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentException.ThrowIfNullOrWhiteSpace(restoreFolderFullName);
        ArgumentException.ThrowIfNullOrWhiteSpace(restoreDisplayName);
        return new OrganizationMoveRequest(candidate, null, restoreDisplayName, false)
        {
            RestoreFolderFullName = restoreFolderFullName
        };
    }
}

/// <summary>
/// Outcome of a batch of moves. DestinationCounts is keyed by destination display name ("Trash"
/// for Trash) and sums to Moved; VerifiedMoves holds a receipt per verified move.
/// </summary>
public sealed record OrganizationMoveResult(
    int Requested,
    int Moved,
    int Skipped,
    IReadOnlyCollection<Guid> MovedCandidateIds,
    IReadOnlyDictionary<string, int> DestinationCounts,
    OrganizationFailureKind? FailureKind = null,
    OrganizationInboxRemainderSummary? InboxRemainder = null,
    IReadOnlyList<OrganizationMovedMessageReceipt>? VerifiedMoves = null,
    int BillsFifoArchived = 0)
{
    /// <summary>
    /// The batch ran to its end without failure: every request was either moved or skipped.
    /// </summary>
    public bool Completed =>
        FailureKind is null or OrganizationFailureKind.None &&
        Moved >= 0 &&
        Skipped >= 0 &&
        Moved + Skipped == Requested;

    /// <summary>
    /// Completed with every request moved and confirmed.
    /// </summary>
    public bool Succeeded =>
        Completed &&
        Skipped == 0 &&
        MovedCandidateIds.Count == Moved;
}

/// <summary>
/// Proof of one verified move: where the message now is (folder, UIDVALIDITY and UID) and what
/// it is.
/// </summary>
public sealed record OrganizationMovedMessageReceipt(
    Guid CandidateId,
    string AccountId,
    string DestinationFolderFullName,
    uint DestinationUidValidity,
    uint DestinationMessageUid,
    string DestinationDisplayName,
    string SenderName,
    string SenderAddress,
    string Subject,
    DateTimeOffset? ReceivedAt)
{
    /// <summary>
    /// Names the message, its account and its place in the destination folder.
    /// </summary>
    public bool IsValid =>
        CandidateId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(AccountId) &&
        !string.IsNullOrWhiteSpace(DestinationFolderFullName) &&
        DestinationUidValidity != 0 &&
        DestinationMessageUid != 0 &&
        !string.IsNullOrWhiteSpace(DestinationDisplayName) &&
        SenderName is not null &&
        SenderAddress is not null &&
        Subject is not null;

    /// <summary>
    /// The moved message as a candidate at its current place, so it can be moved again (refile)
    /// or restored. It keeps CandidateId and AccountId; its source is not the Inbox unless it was
    /// restored there.
    /// </summary>
    public OrganizationCandidate CreateCurrentSourceCandidate() => new()
    {
        CandidateId = CandidateId,
        AccountId = AccountId,
        FolderFullName = DestinationFolderFullName,
        FolderUidValidity = DestinationUidValidity,
        MessageUid = DestinationMessageUid,
        SenderName = SenderName,
        SenderAddress = SenderAddress,
        Subject = Subject,
        ReceivedAt = ReceivedAt,
        IsSupplementalSource = !string.Equals(DestinationFolderFullName, "INBOX", StringComparison.OrdinalIgnoreCase)
    };
}

/// <summary>
/// The step a move batch is in. Copying is the normal step before verification.
/// </summary>
public enum OrganizationMoveProgressState
{
    Copying,
    Verifying,
    Cleanup,
    Reconnecting,
    Recovering,
    RetryingReconciliation,
    Failed
}

/// <summary>
/// The coarse step of a move batch, as the multi-account review shows it.
/// </summary>
public enum OrganizationMoveProgressPhase
{
    Renewal,
    Copying,
    Verifying,
    Cleanup,
    Skipped,
    Failure
}

/// <summary>
/// Progress of a move batch. EffectiveProcessed counts messages copied, EffectiveVerified those
/// verified, FailedOrSkipped those given up; CurrentItem is the 1-based item being handled.
/// </summary>
public sealed record OrganizationMoveProgress(
    OrganizationMoveProgressState State,
    int Total,
    int EffectiveProcessed,
    int EffectiveVerified,
    int FailedOrSkipped,
    int CurrentItem,
    string Stage,
    string? CurrentSender = null,
    string? CurrentSubject = null,
    string? CurrentDestination = null)
{
    /// <summary>
    /// Messages finished so far (verified, or processed before verification, plus those given up).
    /// </summary>
    public int Completed => (State == OrganizationMoveProgressState.Verifying ? EffectiveVerified : EffectiveProcessed) + FailedOrSkipped;

    public int Moved => EffectiveVerified;

    public int Skipped => FailedOrSkipped;

    public bool Failed => State == OrganizationMoveProgressState.Failed;

    public OrganizationMoveProgressPhase Phase => State switch
    {
        OrganizationMoveProgressState.Verifying => OrganizationMoveProgressPhase.Verifying,
        OrganizationMoveProgressState.Cleanup => OrganizationMoveProgressPhase.Cleanup,
        OrganizationMoveProgressState.Failed => OrganizationMoveProgressPhase.Failure,
        OrganizationMoveProgressState.Reconnecting or
            OrganizationMoveProgressState.Recovering or
            OrganizationMoveProgressState.RetryingReconciliation => OrganizationMoveProgressPhase.Renewal,
        _ => OrganizationMoveProgressPhase.Copying
    };

    public string StatusText => Stage;

    /// <summary>
    /// The stage, or a neutral text while the batch reconnects or recovers.
    /// </summary>
    public string PassiveStatus => Phase == OrganizationMoveProgressPhase.Renewal ? "Continuing automatically" : Stage;

    public string SenderDisplay => CurrentSender ?? string.Empty;

    public string SubjectDisplay => CurrentSubject ?? string.Empty;

    public string DestinationDisplay => CurrentDestination ?? string.Empty;
}
