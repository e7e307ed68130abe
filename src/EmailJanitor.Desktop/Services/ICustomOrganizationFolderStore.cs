/*
 * Loads and saves a list of custom folder names, kept separately for each account ID.
 */
namespace EmailJanitor.Desktop.Services;

public interface ICustomOrganizationFolderStore
{
    Task<IReadOnlyList<string>> LoadAsync(string accountId, CancellationToken cancellationToken);

    Task SaveAsync(string accountId, IReadOnlyCollection<string> folderNames, CancellationToken cancellationToken);
}
