using System.Net.Mail;

namespace EmailJanitor.Abstractions;

/// <summary>
/// The canonical form of a sender address, used wherever senders are compared or stored.
/// </summary>
public static class OrganizationIdentity
{
    /// <summary>
    /// The bare address in lower case, from a plain address or a display-name form such as
    /// "Name &lt;user@example.com&gt;"; empty for a blank or invalid value.
    /// </summary>
    public static string NormalizeAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address) ||
            !MailAddress.TryCreate(address.Trim(), out var parsed))
        {
            return string.Empty;
        }

        var normalized = parsed.Address.Trim().ToLowerInvariant();
        return normalized.Any(char.IsWhiteSpace) ? string.Empty : normalized;
    }
}
