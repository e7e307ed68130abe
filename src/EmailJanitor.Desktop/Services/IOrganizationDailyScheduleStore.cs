namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Persists Organization Assistant's customer-selected daily schedule settings
/// while leaving Windows scheduled-task registration behind a separate service.
/// </summary>
public interface IOrganizationDailyScheduleStore
{
    /// <summary>
    /// The settings to use when an account has no saved schedule.
    /// </summary>
    OrganizationDailyScheduleSettings DefaultSettings { get; }

    /// <summary>
    /// Saving here only persists the settings, so the scheduled task is set up through a separate
    /// service.
    /// </summary>
    Task<OrganizationDailyScheduleSettings> LoadAsync(
        string accountId,
        CancellationToken cancellationToken);

    Task SaveAsync(
        string accountId,
        OrganizationDailyScheduleSettings settings,
        CancellationToken cancellationToken);
}
