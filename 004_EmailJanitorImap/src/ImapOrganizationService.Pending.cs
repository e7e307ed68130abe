using EmailJanitor.Abstractions;

namespace EmailJanitor.Imap;

// Placeholder so the class builds before its moves part lands: ImapOrganizationService.Moves.cs
// (issue [organize-moves]) replaces these two members. Delete this file when that file arrives.
public sealed partial class ImapOrganizationService
{
    public Task<OrganizationMoveResult> OrganizeAsync(
        IReadOnlyList<OrganizationMoveRequest> requests,
        IProgress<OrganizationMoveProgress> progress,
        CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task<OrganizationFolderDeletionResult> DeleteCustomOrganizationFolderAsync(
        string folderName,
        CancellationToken cancellationToken) => throw new NotSupportedException();
}
