namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// The mail providers release 1.0 connects to (Gmail and Yahoo Mail), told apart by the domain of
/// the address.
/// </summary>
public static class ReleaseEmailProviders
{
    private static readonly Dictionary<string, string> ProviderByDomain = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gmail.com"] = "gmail",
        ["googlemail.com"] = "gmail",
        ["yahoo.com"] = "yahoo",
        ["yahoo.ca"] = "yahoo",
        ["ymail.com"] = "yahoo",
        ["rocketmail.com"] = "yahoo",
    };

    /// <summary>
    /// One "@" with text on both sides, a dot inside the domain and no whitespace.
    /// </summary>
    public static bool LooksLikeEmailAddress(string emailAddress)
    {
        var address = emailAddress?.Trim() ?? string.Empty;
        var at = address.IndexOf('@');
        if (at <= 0 || at != address.LastIndexOf('@') || address.Any(char.IsWhiteSpace))
        {
            return false;
        }

        var domain = address[(at + 1)..];
        var dot = domain.IndexOf('.');
        return dot > 0 && dot < domain.Length - 1 && !domain.Contains("..", StringComparison.Ordinal);
    }

    public static bool IsSupported(string emailAddress) => GetProviderKey(emailAddress) is not null;

    /// <summary>
    /// "gmail" or "yahoo" for an address of those providers; null for anything else.
    /// </summary>
    public static string? GetProviderKey(string emailAddress)
    {
        if (!LooksLikeEmailAddress(emailAddress))
        {
            return null;
        }

        var address = emailAddress.Trim();
        var domain = address[(address.IndexOf('@') + 1)..];
        return ProviderByDomain.TryGetValue(domain, out var key) ? key : null;
    }
}
