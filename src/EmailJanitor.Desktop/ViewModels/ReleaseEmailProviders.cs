using EmailJanitor.Imap;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// The mail providers release 1.0 connects to (Gmail and Yahoo Mail), as the provider resolver
/// tells them apart by the domain of the address.
/// </summary>
public static class ReleaseEmailProviders
{
    private static readonly EmailProviderResolver Resolver = new();

    public static bool LooksLikeEmailAddress(string emailAddress) => Resolver.IsValidEmailAddress(emailAddress);

    public static bool IsSupported(string emailAddress) => GetProviderKey(emailAddress) is not null;

    /// <summary>
    /// "gmail" or "yahoo" for an address of those providers; null for anything else.
    /// </summary>
    public static string? GetProviderKey(string emailAddress) => Resolver.Resolve(emailAddress).Endpoint.Host switch
    {
        "imap.gmail.com" => "gmail",
        "imap.mail.yahoo.com" => "yahoo",
        _ => null
    };
}
