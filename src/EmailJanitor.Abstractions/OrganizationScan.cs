namespace EmailJanitor.Abstractions;

/// <summary>
/// What an Organization scan applies. Mail received at or after the current-day boundary of
/// dailyCutoff stays in the Inbox; DisabledDailyCutoff turns that protection off.
/// </summary>
public sealed record OrganizationScanOptions(
    TimeOnly DailyCutoff,
    IReadOnlyList<OrganizationContentRule> Rules,
    bool ApplyUserContentRules,
    IReadOnlyList<string>? OwnEmailAddresses = null,
    IReadOnlyList<string>? KnownDestinationFolders = null,
    bool IncludeOtherFolders = false)
{
    public static TimeOnly DefaultDailyCutoff { get; } = new(17, 0);

    /// <summary>
    /// 12:00 AM: current-day protection is off.
    /// </summary>
    public static TimeOnly DisabledDailyCutoff { get; } = TimeOnly.MinValue;
}

/// <summary>
/// The stage an Organization scan is in.
/// </summary>
public enum OrganizationScanPhase
{
    AccountOperation,
    SenderProtection,
    SentMailCheck,
    FetchingHeaders,
    ReadingContent,
    KeywordRules,
    InboxClassification
}

/// <summary>
/// Progress of an Organization scan.
/// </summary>
public sealed record OrganizationScanProgress(
    OrganizationScanPhase Phase,
    string Detail,
    int Scanned,
    int Proposed,
    int Protected,
    int JunkSkipped,
    int CurrentDayProtected,
    int OperationCompleted,
    int OperationTotal);

/// <summary>
/// Outcome of an Organization scan.
/// </summary>
public sealed record OrganizationScanResult(
    int Scanned,
    int Protected,
    int JunkProposed,
    int CurrentDayProtected,
    IReadOnlyList<OrganizationCandidate> Candidates,
    OrganizationInboxRemainderSummary? InboxRemainder);
