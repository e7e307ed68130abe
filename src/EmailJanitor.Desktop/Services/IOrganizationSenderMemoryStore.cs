/*
 * Reads an account's sender memories as a dictionary keyed by string, and changes them in one call
 * that takes both upserts and the memory keys to remove.
 */
namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Per-account sender memory for the Organization Assistant.
/// </summary>
public interface IOrganizationSenderMemoryStore
{
    Task<IReadOnlyDictionary<string, OrganizationSenderMemory>> LoadAsync(
        string accountId,
        CancellationToken cancellationToken);

    Task ApplyAsync(
        string accountId,
        IReadOnlyCollection<OrganizationSenderMemory> upserts,
        IReadOnlyCollection<string> removeMemoryKeys,
        CancellationToken cancellationToken);
}
