namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Configures Organization Assistant's Windows Task Scheduler entry.
/// </summary>
public interface IWindowsDailyScheduleTaskService
{
    /// <summary>
    /// A single entry per account, where enabled and allowWhileClosed control whether and when it
    /// runs.
    /// </summary>
    Task ConfigureAsync(
        string accountId,
        TimeOnly time,
        bool enabled,
        bool allowWhileClosed,
        CancellationToken cancellationToken);

    Task RemoveAsync(string accountId, CancellationToken cancellationToken);
}
