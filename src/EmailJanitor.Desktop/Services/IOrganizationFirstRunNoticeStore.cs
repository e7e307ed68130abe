namespace EmailJanitor.Desktop.Services;

/// <summary>
/// One-time customer notice state for Organization Assistant.
/// </summary>
public interface IOrganizationFirstRunNoticeStore
{
    /// <summary>
    /// Marking as shown is per account, so each account sees the notice once.
    /// </summary>
    Task<bool> HasBeenShownAsync(string accountId, CancellationToken cancellationToken);

    Task MarkShownAsync(string accountId, CancellationToken cancellationToken);
}
