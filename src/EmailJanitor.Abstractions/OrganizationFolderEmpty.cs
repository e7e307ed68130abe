namespace EmailJanitor.Abstractions;

/// <summary>
/// Empties one folder of the connected account into Trash, from a snapshot the user confirmed,
/// and undoes it. The folder itself is kept.
/// </summary>
public interface IOrganizationFolderEmptyService
{
    /// <summary>
    /// Folders that may be emptied: not Trash and not an aggregate view such as All Mail.
    /// </summary>
    Task<IReadOnlyList<OrganizationMailboxFolder>> GetFolderEmptyChoicesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes a read-only snapshot of the folder's messages.
    /// </summary>
    Task<OrganizationFolderEmptyPlan> PrepareFolderEmptyAsync(string folderId, CancellationToken cancellationToken);

    /// <summary>
    /// Moves exactly the snapshot's messages to Trash. Throws <see cref="OrganizationException"/>
    /// with Conflict when the account, folder or snapshot changed.
    /// </summary>
    Task<OrganizationMoveResult> EmptyFolderAsync(
        Guid planId,
        bool protectedAcknowledged,
        IProgress<OrganizationMoveProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Restores the plan's moved messages that are still in Trash; may be repeated.
    /// </summary>
    Task<OrganizationMoveResult> UndoFolderEmptyAsync(
        Guid planId,
        IProgress<OrganizationMoveProgress> progress,
        CancellationToken cancellationToken);
}

/// <summary>
/// A confirmed-before-use snapshot of one folder to empty.
/// </summary>
public sealed record OrganizationFolderEmptyPlan(
    Guid PlanId,
    string AccountEmail,
    string FolderFullName,
    int MessageCount,
    bool RequiresProtectedAcknowledgement);
