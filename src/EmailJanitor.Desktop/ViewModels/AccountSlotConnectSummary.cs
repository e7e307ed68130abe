namespace EmailJanitor.Desktop.ViewModels;
/// <summary>
/// Outcome of attempting to connect one account slot. On failure, <see cref="FailureReason"/> says why and
/// <see cref="StopBatch"/> tells whether the remaining attempts should stop.
/// </summary>
public sealed record AccountSlotConnectResult(
    bool Succeeded,
    string? FailureReason = null,
    bool StopBatch = false)
{
    public static AccountSlotConnectResult Success()
    {
        return new AccountSlotConnectResult(Succeeded: true, FailureReason: null, StopBatch: false);
    }

    /// <summary>
    /// StopBatch defaults to false, so a failure stops the remaining attempts only when the caller
    /// asks for it.
    /// </summary>
    public static AccountSlotConnectResult Failure(string reason, bool stopBatch = false)
    {
        return new AccountSlotConnectResult(Succeeded: false, FailureReason: reason, StopBatch: stopBatch);
    }
}
/// <summary>
/// Result of a connect-all attempt. Holds counts for each status and the last successfully connected account email.
/// </summary>
public sealed record AccountSlotConnectSummary(
    int Attempted,
    int Connected,
    int Failed,
    int Invalid,
    int NotAttempted,
    string? LastConnectedEmail)
{
    /// <summary>
    /// Connected and Failed are not added, since both are counted within Attempted. For example 3
    /// attempted, 1 invalid and 2 not attempted give a total of 6.
    /// </summary>
    public int Total => Attempted + Invalid + NotAttempted;
    public static AccountSlotConnectSummary Empty { get; } = new(0, 0, 0, 0, 0, null);
}
