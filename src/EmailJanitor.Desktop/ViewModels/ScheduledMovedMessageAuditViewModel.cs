/*
 * Turns one verified move receipt into the fixed display fields of a read-only audit row. The
 * constructor rejects a null or invalid receipt and then trims and fills in the text fields. The
 * remaining display strings are fixed or derived from the stored time.
 */
#nullable enable

using System;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// One successfully verified scheduled destination move in the read-only audit
/// ledger. Construction requires a server-verified receipt; this type performs
/// no provider work and can never synthesize a movement or authorization.
/// </summary>
public sealed class ScheduledMovedMessageAuditViewModel
{
    public ScheduledMovedMessageAuditViewModel(OrganizationMovedMessageReceipt receipt)
    {
        Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
        // Validity is checked only after the null check, so an invalid receipt throws
        // ArgumentException before any field is set.
        if (!receipt.IsValid)
        {
            throw new ArgumentException(
                "A scheduled moved-message audit row requires a valid server-verified move receipt.",
                nameof(receipt));
        }

        CandidateId = receipt.CandidateId;
        // A blank sender name falls back to the trimmed sender address, so the column is never
        // empty.
        SenderName = string.IsNullOrWhiteSpace(receipt.SenderName)
            ? receipt.SenderAddress.Trim()
            : receipt.SenderName.Trim();
        SenderAddress = receipt.SenderAddress.Trim();
        Subject = string.IsNullOrWhiteSpace(receipt.Subject)
            ? "(No subject)"
            : receipt.Subject.Trim();
        Destination = receipt.DestinationDisplayName.Trim();
        ReceivedAt = receipt.ReceivedAt;
    }

    public OrganizationMovedMessageReceipt Receipt { get; }
    public Guid CandidateId { get; }
    public string SenderName { get; }
    public string SenderAddress { get; }
    public string Subject { get; }
    public string Destination { get; }
    public DateTimeOffset? ReceivedAt { get; }

    /// <summary>
    /// Converts to the local time zone and formats it with the current culture's month name and
    /// AM/PM designator. A missing time shows "Date unavailable".
    /// </summary>
    public string ReceivedDisplay =>
        ReceivedAt?.LocalDateTime.ToString("MMM d, yyyy · h:mm tt") ?? "Date unavailable";

    /// <summary>
    /// Fixed text that is the same on every row, not read from the receipt.
    /// </summary>
    public string AuthorizationText => "Exact sender · From now on";
    public string ServerStatusText => "Moved";
}
