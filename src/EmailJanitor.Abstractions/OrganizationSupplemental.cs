namespace EmailJanitor.Abstractions;

/// <summary>
/// Spam cleanup of the connected account.
/// </summary>
public interface IOrganizationSupplementalService
{
    /// <summary>
    /// Lists the Spam folder's messages as candidates preselected for Trash, one per message.
    /// </summary>
    Task<OrganizationSpamTrashPlan> PrepareSpamTrashAsync(
        OrganizationScanOptions options,
        CancellationToken cancellationToken);
}

/// <summary>
/// The Spam messages proposed for Trash.
/// </summary>
public sealed record OrganizationSpamTrashPlan(IReadOnlyList<OrganizationCandidate> Candidates);

/// <summary>
/// Removal of source folders that a run has emptied.
/// </summary>
public interface IOrganizationLegacyFolderService
{
    /// <summary>
    /// The requested folders that are now empty, less the kept names.
    /// </summary>
    Task<IReadOnlyList<string>> FindEmptyLegacyFoldersAsync(
        string[] requestedFolderFullNames,
        string[] keep,
        CancellationToken cancellationToken);

    /// <summary>
    /// Removes the folder when it is still empty and not kept; protected folders and folders with
    /// subfolders are NotSafeForRemoval.
    /// </summary>
    Task<OrganizationFolderDeletionResult> DeleteEmptyLegacyFolderAsync(
        string folderFullName,
        string[] keep,
        CancellationToken cancellationToken);
}
