/*
 * Reads an account's trash rules as a read-only set, and changes them through one call that takes
 * both the rules to add and the rules to remove.
 */
namespace EmailJanitor.Desktop.Services;

public interface IOrganizationTrashRuleStore
{
    Task<IReadOnlySet<OrganizationTrashRule>> LoadAsync(
        string accountId,
        CancellationToken cancellationToken);

    Task ApplyAsync(
        string accountId,
        IReadOnlyCollection<OrganizationTrashRule> addRules,
        IReadOnlyCollection<OrganizationTrashRule> removeRules,
        CancellationToken cancellationToken);
}
