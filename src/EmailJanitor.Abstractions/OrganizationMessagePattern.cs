using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace EmailJanitor.Abstractions;

/// <summary>
/// The stable pattern of a subject line, so that messages of one kind (e.g. "Your order 1234
/// shipped" and "Re: Your order 5678 shipped") share a pattern.
/// </summary>
public static class OrganizationMessagePattern
{
    private static readonly string[] ReplyPrefixes = ["re:", "fw:", "fwd:"];

    /// <summary>
    /// Lower-case words separated by single spaces, without reply or forward prefixes, digits or
    /// punctuation; empty when nothing is left.
    /// </summary>
    public static string NormalizeSubject(string? subject)
    {
        var text = (subject ?? string.Empty).Trim().ToLowerInvariant();
        var prefix = ReplyPrefixes.FirstOrDefault(candidate => text.StartsWith(candidate, StringComparison.Ordinal));
        while (prefix is not null)
        {
            text = text[prefix.Length..].TrimStart();
            prefix = ReplyPrefixes.FirstOrDefault(candidate => text.StartsWith(candidate, StringComparison.Ordinal));
        }

        var words = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            words.Append(char.IsLetter(character) ? character : ' ');
        }

        return string.Join(' ', words.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The SHA-256 of the normalised subject as 64 upper-case hex characters; false when the
    /// subject normalises to nothing.
    /// </summary>
    public static bool TryCreateFingerprint(string? subject, [NotNullWhen(true)] out string? fingerprint)
    {
        var pattern = NormalizeSubject(subject);
        if (pattern.Length == 0)
        {
            fingerprint = null;
            return false;
        }

        fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pattern)));
        return true;
    }
}
