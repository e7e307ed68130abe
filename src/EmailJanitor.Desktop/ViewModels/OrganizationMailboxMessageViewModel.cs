/*
 * Presents one mailbox message preview as sender, received time and read-state text for a message
 * list. Null or invalid previews are rejected at construction, so the properties read validated
 * data.
 */
using System.Globalization;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class OrganizationMailboxMessageViewModel
{
    public OrganizationMailboxMessageViewModel(OrganizationMailboxMessage message)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
        if (!message.IsValid) throw new ArgumentException("Mailbox message preview must be valid.", nameof(message));
    }

    public OrganizationMailboxMessage Message { get; }
    public uint MessageUid => Message.MessageUid;
    /// <summary>
    /// Name and address are joined only when the address is present and differs from the name
    /// case-insensitively; otherwise only the name is shown.
    /// </summary>
    public string Sender => !string.IsNullOrWhiteSpace(Message.SenderAddress) &&
                            !string.Equals(Message.SenderName, Message.SenderAddress, StringComparison.OrdinalIgnoreCase)
        ? $"{Message.SenderName} · {Message.SenderAddress}"
        : Message.SenderName;
    public string Subject => Message.Subject;
    /// <summary>
    /// Local time in the current culture's formatting; a missing date gets fallback text.
    /// </summary>
    public string Received => Message.ReceivedAt is { } received
        ? received.ToLocalTime().ToString("MMM d, yyyy · h:mm tt", CultureInfo.CurrentCulture)
        : "Date unavailable";
    public string ReadStatus => Message.IsRead ? "Read" : "Unread";
    /// <summary>
    /// Inverse of IsRead, so unread styling can bind to it directly.
    /// </summary>
    public bool IsUnread => !Message.IsRead;
}
