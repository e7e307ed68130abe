/*
 * Presents one message left in the Inbox after an organization run, turning its sender, received
 * time and remainder reason into display text. The constructor rejects null or invalid details, so
 * every property reads from a message that passed IsValid.
 */
using System.Globalization;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class OrganizationInboxRemainderMessageViewModel
{
    public OrganizationInboxRemainderMessageViewModel(OrganizationInboxRemainderMessage message)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
        if (!message.IsValid) throw new ArgumentException("Inbox remainder message details must be valid.", nameof(message));
    }

    public OrganizationInboxRemainderMessage Message { get; }

    /// <summary>
    /// Name and address are shown together only when an address exists and differs from the name,
    /// ignoring case. Otherwise only the name is shown, e.g. a name equal to its address shows
    /// once.
    /// </summary>
    public string Sender => !string.IsNullOrWhiteSpace(Message.SenderAddress) &&
                            !string.Equals(Message.SenderName, Message.SenderAddress, StringComparison.OrdinalIgnoreCase)
        ? $"{Message.SenderName} · {Message.SenderAddress}"
        : Message.SenderName;

    public string Subject => Message.Subject;

    /// <summary>
    /// Converted to local time and formatted with the current culture; a missing time gets fallback
    /// text.
    /// </summary>
    public string Received => Message.ReceivedAt is { } received
        ? received.ToLocalTime().ToString("MMM d, yyyy · h:mm tt", CultureInfo.CurrentCulture)
        : "Received time unavailable";

    /// <summary>
    /// Any reason value not listed here falls to the generic explanation instead of throwing.
    /// </summary>
    public string Reason => Message.Reason switch
    {
        OrganizationInboxRemainderReason.ArrivedAfterScan => "Arrived after this run was scanned",
        OrganizationInboxRemainderReason.NotSelected => "Left unselected during review",
        OrganizationInboxRemainderReason.ReceivedAfterCutoff => "After today's cutoff",
        OrganizationInboxRemainderReason.ReceivedDateUnverified => "Received date could not be safely verified",
        OrganizationInboxRemainderReason.Excluded => "Excluded from this run by existing safety policy",
        OrganizationInboxRemainderReason.MarkedDeleted => "Already marked deleted on the server",
        OrganizationInboxRemainderReason.MetadataUnavailable => "Sender details were unavailable during scan",
        _ => "Left in Inbox for another verified server-side reason"
    };
}
