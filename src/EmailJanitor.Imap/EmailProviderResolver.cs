using System.Net.Mail;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Imap;

/// <summary>
/// Suggests the IMAP settings of the two providers that release 1.0 supports, Gmail and Yahoo
/// Mail, from the domain of the address. Any other address gets a profile without a server, so it
/// cannot be connected.
/// </summary>
public sealed class EmailProviderResolver : IEmailProviderResolver
{
    private static readonly ProviderProfile Gmail = new(
        "Gmail",
        new ImapEndpoint("imap.gmail.com", 993, ConnectionEncryption.Ssl),
        EmailAuthenticationMethod.AppPassword,
        EmailOAuthProvider.None);

    private static readonly ProviderProfile Yahoo = new(
        "Yahoo Mail",
        new ImapEndpoint("imap.mail.yahoo.com", 993, ConnectionEncryption.Ssl),
        EmailAuthenticationMethod.AppPassword,
        EmailOAuthProvider.None);

    private static readonly ProviderProfile Unsupported = new(
        "Other provider",
        new ImapEndpoint(string.Empty, 993, ConnectionEncryption.Ssl),
        EmailAuthenticationMethod.AppPassword,
        EmailOAuthProvider.None);

    private static readonly Dictionary<string, ProviderProfile> ProfileByDomain = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gmail.com"] = Gmail,
        ["googlemail.com"] = Gmail,
        ["yahoo.com"] = Yahoo,
        ["yahoo.ca"] = Yahoo,
        ["ymail.com"] = Yahoo,
        ["rocketmail.com"] = Yahoo,
    };

    public ProviderProfile Resolve(string email)
    {
        if (!IsValidEmailAddress(email))
        {
            return Unsupported;
        }

        var address = email.Trim();
        return ProfileByDomain.GetValueOrDefault(address[(address.LastIndexOf('@') + 1)..], Unsupported);
    }

    /// <summary>
    /// A syntax check only: a bare address with a local part and a dotted domain, no display name
    /// and no whitespace.
    /// </summary>
    public bool IsValidEmailAddress(string email)
    {
        var address = email?.Trim() ?? string.Empty;
        if (address.Length == 0 ||
            address.Any(char.IsWhiteSpace) ||
            !MailAddress.TryCreate(address, out var parsed) ||
            !string.Equals(parsed.Address, address, StringComparison.Ordinal))
        {
            return false;
        }

        var dot = parsed.Host.IndexOf('.');
        return dot > 0 && dot < parsed.Host.Length - 1 && !parsed.Host.Contains("..", StringComparison.Ordinal);
    }
}
