namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Persists the customer-selected daily safety cutoff for Organization
/// Assistant.
/// </summary>
public interface IOrganizationDailyCutoffStore
{
    /// <summary>
    /// The cutoff to use when an account has no saved choice.
    /// </summary>
    TimeOnly DefaultCutoff { get; }

    Task<TimeOnly> LoadAsync(string accountId, CancellationToken cancellationToken);

    Task SaveAsync(string accountId, TimeOnly cutoff, CancellationToken cancellationToken);
}
