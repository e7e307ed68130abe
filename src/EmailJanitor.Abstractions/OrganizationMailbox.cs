namespace EmailJanitor.Abstractions;

/// <summary>
/// Read-only view of the connected mailbox: folders, message headers and previews. Nothing read
/// through it is marked read.
/// </summary>
public interface IOrganizationMailboxReader
{
    Task<IReadOnlyList<OrganizationMailboxFolder>> GetMailboxFoldersAsync(CancellationToken cancellationToken);

    /// <summary>
    /// One page of a folder's messages, newest first, starting offset messages from the newest.
    /// </summary>
    Task<OrganizationMailboxPage> ReadMailboxFolderAsync(
        string folderId,
        int offset,
        int pageSize = 50,
        CancellationToken cancellationToken = default);

    Task<OrganizationMessagePreview> ReadMessagePreviewAsync(
        string folderFullName,
        uint uidValidity,
        uint uid,
        CancellationToken cancellationToken);
}

/// <summary>
/// A mailbox folder with its live counts.
/// </summary>
public sealed record OrganizationMailboxFolder(
    string FolderId,
    string DisplayName,
    int MessageCount,
    int UnreadCount,
    bool IsInbox)
{
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(FolderId) &&
        !string.IsNullOrWhiteSpace(DisplayName) &&
        MessageCount >= 0 &&
        UnreadCount >= 0 &&
        UnreadCount <= MessageCount;
}

/// <summary>
/// Header of one message in the mailbox browser.
/// </summary>
public sealed record OrganizationMailboxMessage(
    uint MessageUid,
    string SenderName,
    string SenderAddress,
    string Subject,
    DateTimeOffset? ReceivedAt,
    bool IsRead)
{
    public bool IsValid =>
        MessageUid != 0 &&
        SenderName is not null &&
        SenderAddress is not null &&
        Subject is not null;
}

/// <summary>
/// One page of a folder: the folder's fresh counts, its messages and the offset of the next page.
/// </summary>
public sealed record OrganizationMailboxPage(
    OrganizationMailboxFolder Folder,
    IReadOnlyList<OrganizationMailboxMessage> Messages,
    int NextOffset)
{
    public bool IsValid =>
        Folder is { IsValid: true } &&
        Messages is not null &&
        Messages.All(message => message is { IsValid: true }) &&
        NextOffset >= 0;
}

/// <summary>
/// The plain text of one message, read without marking it read.
/// </summary>
public sealed record OrganizationMessagePreview(string BodyText);
