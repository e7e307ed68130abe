/*
 * Loads and saves the organization content rules kept for each account ID, asynchronously and with
 * cancellation support.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

public interface IOrganizationContentRuleStore
{
    Task<IReadOnlyList<OrganizationContentRule>> LoadAsync(
        string accountId,
        CancellationToken cancellationToken);

    Task SaveAsync(
        string accountId,
        IReadOnlyCollection<OrganizationContentRule> rules,
        CancellationToken cancellationToken);
}
