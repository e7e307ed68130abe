/*
 * Presents a mailbox folder's name and counts as status and selector labels. The constructor
 * rejects null or invalid folder data.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class OrganizationMailboxFolderViewModel
{
    public OrganizationMailboxFolderViewModel(OrganizationMailboxFolder folder)
    {
        Folder = folder ?? throw new ArgumentNullException(nameof(folder));
        if (!folder.IsValid) throw new ArgumentException("Mailbox folder status must be valid.", nameof(folder));
    }

    public OrganizationMailboxFolder Folder { get; }
    public string FolderId => Folder.FolderId;
    public string DisplayName => Folder.DisplayName;
    public int MessageCount => Folder.MessageCount;
    public int UnreadCount => Folder.UnreadCount;
    public bool IsInbox => Folder.IsInbox;
    /// <summary>
    /// N0 groups thousands with the current culture, e.g. 1234 messages and 0 unread show "1,234
    /// total · all read" in an English culture.
    /// </summary>
    public string StatusText => UnreadCount == 0
        ? $"{MessageCount:N0} total · all read"
        : $"{MessageCount:N0} total · {UnreadCount:N0} unread";
    public string SelectorText => $"{DisplayName}  ·  {MessageCount:N0}";
}
