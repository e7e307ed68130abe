namespace EmailJanitor.Abstractions;

/// <summary>
/// One message an Organization scan proposes to move, with where it is (account, folder,
/// UIDVALIDITY, UID) and why it was classified as it was. Saved in scan checkpoints as JSON.
/// </summary>
public sealed record OrganizationCandidate
{
    public Guid CandidateId { get; init; }

    public string AccountId { get; init; } = string.Empty;

    public string FolderFullName { get; init; } = string.Empty;

    public uint FolderUidValidity { get; init; }

    public uint MessageUid { get; init; }

    public string SenderName { get; init; } = string.Empty;

    public string SenderAddress { get; init; } = string.Empty;

    public string Subject { get; init; } = string.Empty;

    public DateTimeOffset? ReceivedAt { get; init; }

    /// <summary>
    /// The suggested built-in destination, or null when none is suggested.
    /// </summary>
    public ProFolder? ProposedFolder { get; init; }

    public bool IsTrashRecommendation { get; init; }

    /// <summary>
    /// Classifier intent such as "bill", "receipt", "renewal", "security", "protected" or
    /// "unknown".
    /// </summary>
    public string ClassificationIntent { get; init; } = string.Empty;

    /// <summary>
    /// Reason code such as PROTECTED_SENDER or UNCERTAIN_REVIEW_REQUIRED.
    /// </summary>
    public string ClassificationReason { get; init; } = string.Empty;

    /// <summary>
    /// The rule step that decided (1 to 13); 14 means uncertain.
    /// </summary>
    public int ClassificationStep { get; init; }

    public string? CompanyLabel { get; init; }

    public decimal? Amount { get; init; }

    public string? DueDate { get; init; }

    public bool AutoPay { get; init; }

    public bool WasContentRuleApplied { get; init; }

    public string? ContentRuleMatch { get; init; }

    public string? ContentRuleDestinationName { get; init; }

    public bool WasContactProtected { get; init; }

    public bool WasMemoryFill { get; init; }

    public bool IsMixedSender { get; init; }

    public bool DmarcFailed { get; init; }

    public bool BodyInspectionFailed { get; init; }

    public bool IsSpamCleanup { get; init; }

    /// <summary>
    /// The message is not in the Inbox (another received folder, Spam, or an earlier destination).
    /// </summary>
    public bool IsSupplementalSource { get; init; }

    public BasicJunkCategory? JunkCategory { get; init; }

    public string? SearchBodyText { get; init; }
}
