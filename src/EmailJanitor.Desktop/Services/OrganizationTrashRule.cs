using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// A learned Trash rule: a sender, kept only as a fingerprint, and the message type it applies to.
/// </summary>
public sealed record OrganizationTrashRule(string SenderFingerprint, ProFolder MessageType)
{
    /// <summary>
    /// The fingerprint is the upper-case SHA-256 hex of the normalized sender address, so the
    /// address itself is never stored.
    /// </summary>
    public static OrganizationTrashRule Create(string senderAddress, ProFolder messageType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(senderAddress);
        return new OrganizationTrashRule(
            LocalScanCheckpoint.Hash(OrganizationIdentity.NormalizeAddress(senderAddress)),
            messageType);
    }
}
