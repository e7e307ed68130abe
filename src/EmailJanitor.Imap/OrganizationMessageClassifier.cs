using System.Globalization;
using System.Text.RegularExpressions;
using EmailJanitor.Abstractions;
using MimeKit;

namespace EmailJanitor.Imap;

/// <summary>
/// What the classification reads from one message: its headers' evidence, its flags and its text.
/// </summary>
internal sealed record OrganizationMessageFacts(
    string SenderName,
    string SenderAddress,
    string Subject,
    string BodyText,
    bool IsFlagged,
    bool ServerSpamVerdict,
    bool DmarcFailed,
    bool IsMixedSender,
    bool HasListId,
    bool IsBulk,
    bool IsProtectedSender);

/// <summary>
/// The classifier's proposal for one message: the rule step that decided it (14 = uncertain), its
/// intent and reason code, and a built-in folder or Trash.
/// </summary>
internal sealed record OrganizationClassification(
    int Step,
    string Intent,
    string Reason,
    ProFolder? Folder,
    bool IsTrash,
    BasicJunkCategory? JunkCategory);

/// <summary>
/// The Organization rule table: the first row whose test holds decides; a message no row takes is
/// uncertain (step 14) and proposed for Updates. Rows 1 to 8 are evidence that outranks a protected
/// sender; below row 9 is bulk mail, which a protected sender's message never falls to.
/// </summary>
internal static class OrganizationMessageClassifier
{
    public const int UncertainStep = 14;
    public const string UncertainReason = "UNCERTAIN_REVIEW_REQUIRED";

    private sealed record Rule(
        int Step,
        string Intent,
        string Reason,
        ProFolder? Folder,
        BasicJunkCategory? Junk,
        Func<OrganizationMessageFacts, bool> Matches);

    private static readonly Regex ThreatWords = Words("verify your account", "account suspended", "account will be closed",
        "unusual activity", "confirm your password", "urgent action", "wire transfer", "gift card", "bitcoin", "lottery", "inheritance");
    private static readonly Regex ProtectedWords = Words("confidential", "legal notice", "court", "attorney", "medical", "prescription",
        "lab results", "tax return", "tax document", "w-2", "1099");
    private static readonly Regex SecurityWords = Words("security alert", "security code", "security notice", "verification code",
        "verify your", "sign-in", "sign in", "new login", "login attempt", "password", "two-factor", "2fa", "one-time", "suspicious");
    private static readonly Regex ReceiptWords = Words("receipt", "payment received", "payment confirmation", "thank you for your payment",
        "order confirmation", "purchase confirmation", "refund");
    private static readonly Regex BillWords = Words("bill", "billing", "invoice", "statement", "amount due", "payment due", "balance due",
        "due date", "past due");
    private static readonly Regex RenewalWords = Words("renewal", "renew", "renews", "auto-renew", "subscription", "membership",
        "trial ends", "trial ending", "expires", "expiring");
    private static readonly Regex UpdateWords = Words("shipped", "delivered", "delivery", "tracking", "your order", "appointment",
        "reservation", "booking", "account", "update", "updated", "updates", "notification", "reminder");
    private static readonly Regex SocialWords = Words("commented on", "tagged you", "mentioned you", "friend request", "new follower",
        "followed you", "invitation to connect", "liked your");
    private static readonly Regex NewsletterWords = Words("newsletter", "digest", "weekly", "edition", "issue");
    private static readonly Regex AdvertisingWords = Words("sale", "% off", "discount", "deal", "deals", "offer", "offers", "promo", "coupon",
        "limited time", "free shipping", "clearance", "black friday", "new arrivals");
    private static readonly string[] SocialDomains = ["facebookmail.com", "facebook.com", "linkedin.com", "x.com", "twitter.com", "instagram.com",
        "pinterest.com", "tiktok.com", "reddit.com", "redditmail.com", "youtube.com", "quora.com", "nextdoor.com", "meetup.com"];

    private static readonly Rule[] Rules =
    [
        new(1, "spam", "SPAM_THREAT_EVIDENCE", ProFolder.Spam, null,
            m => m.ServerSpamVerdict || (m.DmarcFailed && ThreatWords.IsMatch(m.Subject + "\n" + m.BodyText))),
        new(2, "protected", "PROTECTED_FLAGGED", ProFolder.Updates, null, m => m.IsFlagged),
        new(3, "protected", "PROTECTED_WORD_RULE", ProFolder.Updates, null, m => ProtectedWords.IsMatch(m.Subject)),
        new(4, "security", "SECURITY_NOTICE", ProFolder.Updates, null, m => SecurityWords.IsMatch(m.Subject)),
        new(5, "receipt", "RECEIPT_EVIDENCE", ProFolder.Receipts, null, m => ReceiptWords.IsMatch(m.Subject)),
        new(6, "bill", "BILL_EVIDENCE", ProFolder.Bills, null, m => BillWords.IsMatch(m.Subject)),
        new(7, "renewal", "RENEWAL_NOTICE", ProFolder.Subscriptions, null, m => RenewalWords.IsMatch(m.Subject)),
        new(8, "update", "ACCOUNT_UPDATE", ProFolder.Updates, null, m => UpdateWords.IsMatch(m.Subject)),
        new(9, "protected", "PROTECTED_SENDER", ProFolder.Updates, null, m => m.IsProtectedSender),
        new(10, "social", "SOCIAL_NOTIFICATION", ProFolder.Updates, BasicJunkCategory.SocialNotification,
            m => SocialWords.IsMatch(m.Subject) || IsSocialSender(m.SenderAddress)),
        new(11, "newsletter", "NEWSLETTER", ProFolder.Subscriptions, BasicJunkCategory.Newsletter,
            m => m.HasListId || (m.IsBulk && NewsletterWords.IsMatch(m.Subject))),
        new(12, "promotion", "ADVERTISING_EVIDENCE", null, BasicJunkCategory.Advertising, m => AdvertisingWords.IsMatch(m.Subject)),
        new(13, "promotion", "MARKETING_BULK", null, BasicJunkCategory.MarketingBulk, m => m.IsBulk),
    ];

    private static readonly Regex AmountPattern = new(
        @"\$\s?(\d{1,3}(?:,\d{3})+(?:\.\d{2})?|\d+(?:\.\d{2})?)", RegexOptions.CultureInvariant);
    private static readonly Regex DueDatePattern = new(
        @"\bdue(?:\s+date)?(?:\s+on|\s+by)?\s*:?\s*((?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\.?\s+\d{1,2}(?:,\s*\d{4})?|\d{1,2}/\d{1,2}(?:/\d{2,4})?|\d{4}-\d{2}-\d{2})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex AutoPayPattern = Words("autopay", "auto-pay", "automatic payment", "automatically charged",
        "automatically paid", "automatically debited");

    /// <summary>
    /// The first rule that takes the message, or the uncertain proposal.
    /// </summary>
    public static OrganizationClassification Classify(OrganizationMessageFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var rule = Rules.FirstOrDefault(candidate => candidate.Matches(facts));
        return rule is null
            ? new OrganizationClassification(UncertainStep, "unknown", UncertainReason, ProFolder.Updates, false, null)
            : new OrganizationClassification(rule.Step, rule.Intent, rule.Reason, rule.Folder, rule.Folder is null, rule.Junk);
    }

    /// <summary>
    /// The first content rule with a term found in one of the fields (subject, sender, body), and
    /// that term; null when none applies.
    /// </summary>
    public static (OrganizationContentRule Rule, string Term)? MatchContentRule(
        IReadOnlyList<OrganizationContentRule> rules,
        params string[] fields)
    {
        var text = string.Join('\n', fields);
        foreach (var rule in rules)
        {
            var term = rule.MatchTerms.FirstOrDefault(term =>
                !string.IsNullOrWhiteSpace(term) && text.Contains(term.Trim(), StringComparison.OrdinalIgnoreCase));
            if (term is not null)
            {
                return (rule, term.Trim());
            }
        }

        return null;
    }

    /// <summary>
    /// The first dollar amount, the text of a due date and whether the bill is paid automatically,
    /// from the subject and the body.
    /// </summary>
    public static (decimal? Amount, string? DueDate, bool AutoPay) ReadBillFacts(OrganizationMessageFacts facts)
    {
        var text = facts.Subject + "\n" + facts.BodyText;
        var amount = AmountPattern.Match(text);
        var due = DueDatePattern.Match(text);
        return (
            amount.Success ? decimal.Parse(amount.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture) : null,
            due.Success ? due.Groups[1].Value.Trim() : null,
            AutoPayPattern.IsMatch(text));
    }

    /// <summary>Mail from a social network's domain or one of its subdomains (shared with Basic Clean).</summary>
    public static bool IsSocialSender(string address) => SocialDomains.Any(domain => IsDomainOf(address, domain));

    /// <summary>Bulk mail by its headers: List-Unsubscribe, or Precedence bulk, list or junk (shared with Basic Clean).</summary>
    public static bool IsBulk(HeaderList headers) =>
        headers.Contains("List-Unsubscribe") || headers["Precedence"]?.Trim().ToLowerInvariant() is "bulk" or "list" or "junk";

    private static bool IsDomainOf(string address, string domain)
    {
        var at = address.LastIndexOf('@');
        var host = at < 0 ? string.Empty : address[(at + 1)..];
        return host.Equals(domain, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any of the terms as whole words: a term's letter or digit ends may not touch another.
    /// </summary>
    private static Regex Words(params string[] terms) => new(
        string.Join('|', terms.Select(term =>
            (char.IsLetterOrDigit(term[0]) ? @"(?<!\w)" : string.Empty) +
            Regex.Escape(term) +
            (char.IsLetterOrDigit(term[^1]) ? @"(?!\w)" : string.Empty))),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
