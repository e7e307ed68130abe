using EmailJanitor.Abstractions;

namespace EmailJanitor.Imap;

/// <summary>
/// Names the company behind a sender address from a built-in list of company mail domains. The
/// list holds no free-mail or bulk-relay domain, so a personal or relayed address is never given
/// a company name. Only the address counts, never the display name.
/// </summary>
public static class KnownCompanySenderLookup
{
    private static readonly Dictionary<string, string> CompanyByDomain = new(StringComparer.OrdinalIgnoreCase)
    {
        ["amazon.com"] = "Amazon",
        ["amazon.ca"] = "Amazon",
        ["amazon.co.uk"] = "Amazon",
        ["amazon.de"] = "Amazon",
        ["apple.com"] = "Apple",
        ["google.com"] = "Google",
        ["youtube.com"] = "YouTube",
        ["microsoft.com"] = "Microsoft",
        ["paypal.com"] = "PayPal",
        ["ebay.com"] = "eBay",
        ["netflix.com"] = "Netflix",
        ["spotify.com"] = "Spotify",
        ["facebookmail.com"] = "Facebook",
        ["instagram.com"] = "Instagram",
        ["linkedin.com"] = "LinkedIn",
        ["x.com"] = "X",
        ["dropbox.com"] = "Dropbox",
        ["github.com"] = "GitHub",
        ["adobe.com"] = "Adobe",
        ["uber.com"] = "Uber",
        ["airbnb.com"] = "Airbnb",
        ["booking.com"] = "Booking.com",
        ["expedia.com"] = "Expedia",
        ["walmart.com"] = "Walmart",
        ["target.com"] = "Target",
        ["bestbuy.com"] = "Best Buy",
        ["costco.com"] = "Costco",
        ["homedepot.com"] = "The Home Depot",
        ["chase.com"] = "Chase",
        ["bankofamerica.com"] = "Bank of America",
        ["wellsfargo.com"] = "Wells Fargo",
        ["citi.com"] = "Citi",
        ["capitalone.com"] = "Capital One",
        ["americanexpress.com"] = "American Express",
        ["discover.com"] = "Discover",
        ["intuit.com"] = "Intuit",
        ["att.com"] = "AT&T",
        ["verizon.com"] = "Verizon",
        ["t-mobile.com"] = "T-Mobile",
        ["comcast.net"] = "Comcast",
        ["usps.com"] = "USPS",
        ["ups.com"] = "UPS",
        ["fedex.com"] = "FedEx",
        ["dhl.com"] = "DHL",
    };

    /// <summary>
    /// The company name for the address's domain or one of its parent domains (so
    /// "orders.amazon.com" is Amazon); empty when the address is unknown or not an address.
    /// </summary>
    public static string TryGetCompanyName(string senderAddress)
    {
        var address = OrganizationIdentity.NormalizeAddress(senderAddress);
        var at = address.LastIndexOf('@');
        if (at < 0)
        {
            return string.Empty;
        }

        var domain = address[(at + 1)..].TrimEnd('.');
        while (domain.Length > 0)
        {
            if (CompanyByDomain.TryGetValue(domain, out var company))
            {
                return company;
            }

            var dot = domain.IndexOf('.');
            domain = dot < 0 ? string.Empty : domain[(dot + 1)..];
        }

        return string.Empty;
    }
}
