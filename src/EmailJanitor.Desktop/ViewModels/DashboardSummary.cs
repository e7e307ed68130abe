/*
 * Turns raw scan findings into dashboard rows and summary text. BuildRecentFindings optionally
 * filters inputs by a type predicate, orders them newest first, caps the count and maps each to a
 * DashboardFinding of display strings. ClassifyBadge, BuildSenderDetail and BuildNotes supply that
 * mapping. Two classifiers coexist: ClassifyBadge matches loosely by prefix or substring to choose
 * a badge style. ClassifyBadgeExact matches whole labels and backs IsBillOrReceipt and
 * IsSubscription, which fit both the preferredTypes filter and CountWhere. FormatCount and
 * FormatLastScan build header text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// Raw finding data; Amount, DueDate and AutoPay are optional and only feed the value and notes
/// columns.
/// </summary>
public sealed record DashboardFindingInput(
    string SenderName,
    string SenderAddress,
    string? TypeLabel,
    DateTimeOffset? ReceivedAt,
    decimal? Amount = null,
    string? DueDate = null,
    bool AutoPay = false);

/// <summary>
/// Display-ready row: BadgeKind holds one of the ClassifyBadge results, and the text fields are
/// already formatted.
/// </summary>
public sealed record DashboardFinding(
    string SenderName,
    string SenderDetail,
    string TypeLabel,
    string BadgeKind,
    string FoundOnText,
    string ValueText,
    string NotesText);

public static class DashboardSummary
{
    public const int MaxRecentFindings = 6;

    public static string ClassifyBadge(string? text)
    {
        // Rules are tried in order and the first match wins. "Billing promotion" becomes Bill
        // because the "bill" prefix is tested before the promo substrings.
        var value = (text ?? string.Empty).Trim().ToLowerInvariant();
        if (value.Length == 0)
        {
            return "Neutral";
        }

        if (value.StartsWith("bill", StringComparison.Ordinal))
        {
            return "Bill";
        }
        else if (value.StartsWith("receipt", StringComparison.Ordinal))
        {
            return "Receipt";
        }
        else if (value.StartsWith("subscription", StringComparison.Ordinal))
        {
            return "Subscription";
        }
        else if (value.StartsWith("trash", StringComparison.Ordinal))
        {
            return "Trash";
        }
        else if (value.Contains("promotion", StringComparison.Ordinal)
            || value.Contains("advertis", StringComparison.Ordinal)
            || value.Contains("marketing", StringComparison.Ordinal)
            || value.Contains("promo", StringComparison.Ordinal))
        {
            return "Promo";
        }
        else if (value.StartsWith("social", StringComparison.Ordinal))
        {
            return "Social";
        }
        else if (value.StartsWith("newsletter", StringComparison.Ordinal))
        {
            return "Subscription";
        }
        else if (value.StartsWith("finance", StringComparison.Ordinal) || value.StartsWith("orders", StringComparison.Ordinal))
        {
            return "Receipt";
        }
        else if (value.StartsWith("action", StringComparison.Ordinal))
        {
            return "Bill";
        }

        return "Neutral";
    }

    public static bool IsBillOrReceipt(string? typeLabel)
    {
        // Needs an exact label: "Bills" passes but "Bill" does not, even though ClassifyBadge
        // gives "Bill" the Bill badge.
        var badge = ClassifyBadgeExact(typeLabel);
        return badge == "Bills" || badge == "Receipts";
    }

    public static bool IsSubscription(string? typeLabel)
    {
        return ClassifyBadgeExact(typeLabel) == "Subscriptions";
    }

    private static string ClassifyBadgeExact(string? typeLabel)
    {
        // Whole-string, case-insensitive match after trimming; it returns the canonical casing, or
        // empty for anything else.
        var value = (typeLabel ?? string.Empty).Trim();
        if (value.Equals("Bills", StringComparison.OrdinalIgnoreCase))
        {
            return "Bills";
        }
        else if (value.Equals("Receipts", StringComparison.OrdinalIgnoreCase))
        {
            return "Receipts";
        }
        else if (value.Equals("Subscriptions", StringComparison.OrdinalIgnoreCase))
        {
            return "Subscriptions";
        }
        return string.Empty;
    }

    public static IReadOnlyList<DashboardFinding> BuildRecentFindings(
        IEnumerable<DashboardFindingInput>? inputs,
        Func<string?, bool>? preferredTypes = null,
        int max = MaxRecentFindings,
        CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // Materialized once because the list is enumerated by Any, by Where and by the sort.
        var materialized = (inputs ?? Enumerable.Empty<DashboardFindingInput>()).ToList();
        // The filter applies only when at least one item matches; otherwise every item is kept, so
        // the list is not emptied just because no preferred types exist.
        var selected = preferredTypes is not null && materialized.Any(item => preferredTypes(item.TypeLabel))
            ? materialized.Where(item => preferredTypes(item.TypeLabel)).ToList()
            : materialized;

        return selected
            .OrderByDescending(item => item.ReceivedAt ?? DateTimeOffset.MinValue)
            .ThenBy(item => item.SenderName, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, max))
            .Select(item => new DashboardFinding(
                string.IsNullOrWhiteSpace(item.SenderName) ? item.SenderAddress : item.SenderName,
                BuildSenderDetail(item),
                item.TypeLabel!,
                ClassifyBadge(item.TypeLabel),
                item.ReceivedAt?.ToLocalTime().ToString("MMM d, yyyy", culture) ?? "Date unavailable",
                item.Amount.HasValue ? item.Amount.Value.ToString("C2", CultureInfo.GetCultureInfo("en-CA")) : "—",
                BuildNotes(item)))
            .ToArray();
    }

    public static int CountWhere(IEnumerable<DashboardFindingInput>? inputs, Func<string?, bool> predicate)
    {
        // Null inputs count as 0; the predicate sees only each item's TypeLabel.
        return inputs?.Count(item => predicate(item.TypeLabel)) ?? 0;
    }

    public static string FormatCount(long count)
    {
        // Digit grouping follows the current culture; 12345 gives "12,345" under en-US.
        return count.ToString("N0", CultureInfo.CurrentCulture);
    }

    public static string FormatLastScan(DateTimeOffset? completedAt, DateTimeOffset now)
    {
        if (completedAt is null)
        {
            return "No scan yet";
        }

        // Both times are converted to local time so Today and Yesterday compare local calendar
        // days.
        var local = completedAt.Value.ToLocalTime();
        var today = now.ToLocalTime().Date;
        var dateText = local.Date == today
            ? "Today"
            : local.Date == today.AddDays(-1)
                ? "Yesterday"
                : local.ToString("MMM d", CultureInfo.CurrentCulture);
        return $"Last scan: {dateText}, {local.ToString("h:mm tt", CultureInfo.CurrentCulture)}";
    }

    private static string BuildSenderDetail(DashboardFindingInput item)
    {
        var domain = item.SenderAddress;
        var atIndex = domain?.LastIndexOf('@') ?? -1;
        if (atIndex >= 0 && atIndex < domain!.Length - 1)
        {
            domain = domain[(atIndex + 1)..];
        }

        var category = (item.TypeLabel ?? string.Empty).Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(domain))
        {
            // An address plus label gives "b.com • bills"; with no label, the domain alone is
            // returned.
            return string.IsNullOrWhiteSpace(category) ? domain : $"{domain} • {category}";
        }

        // Without a usable domain, the lowercased category is returned, which may be empty.
        return category;
    }

    private static string BuildNotes(DashboardFindingInput item)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.DueDate))
        {
            parts.Add($"Due {item.DueDate.Trim()}");
        }

        if (item.AutoPay)
        {
            parts.Add("AutoPay");
        }

        // Parts are joined with " · ", e.g. "Due 15th · AutoPay"; with neither part, a dash is
        // shown.
        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }
}
