using System;
using System.Collections.Generic;
using System.Linq;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// The Organize destination-mix advisory: decides whether a checked batch is a high-single-folder batch, naming
/// the dominant destination folder, and — last — when it is suppressed because another advisory is already
/// visible. Pure over plain row facts so the threshold (12 minimum checked emails, ≥ 10 checked senders in one
/// destination, ≥ 0.8 share) and the suppression order are unit-tested; the ViewModel projects each
/// <see cref="OrganizationCandidateViewModel"/> row and the firewall/unsure facts into
/// <see cref="OrganizationDestinationMixItem"/>s. "Checked" here is the review check state; protected rows are
/// left out of both the batch count and the dominant folder, and only their number is passed through.
/// </summary>
public static class OrganizationDestinationMixPolicy
{
    public const int MinimumCheckedEmails = 12;

    public const int MinimumFolderEmails = 10;

    // ShareNumerator / ShareDenominator == 0.8 — the ≥ 0.8 share bar, held in integers: dominant × 5 ≥ checked × 4.
    public const int ShareNumerator = 4;

    public const int ShareDenominator = 5;

    public static OrganizationDestinationMixResult Evaluate(
        IEnumerable<OrganizationDestinationMixItem> batch,
        OrganizationDestinationMixOverlap overlap = null)
    {
        ArgumentNullException.ThrowIfNull(batch);
        overlap ??= OrganizationDestinationMixOverlap.None;

        // Unchecked rows are dropped first, so protected rows are counted only when checked.
        var rows = batch.Where(static item => item.IsSelected).ToArray();
        var protectedChecked = rows.Count(static item => item.IsProtected);

        // Protected rows cannot name the folder; the percentage denominator is the moveable checked count.
        var countable = rows.Where(static item => !item.IsProtected).ToArray();
        var checkedCount = countable.Length;
        // Below the minimum no folder is reported, even if every checked row shares one
        // destination.
        if (checkedCount < MinimumCheckedEmails)
        {
            return new OrganizationDestinationMixResult(checkedCount, 0, string.Empty, false, OrganizationDestinationMixSuppression.None, protectedChecked);
        }

        // Trash rows and rows with a blank key never form a group but still count in the
        // denominator. Keys are trimmed and compared case-insensitively; ties on count go to the
        // alphabetically first name.
        var dominant = countable
            .Where(static item => !item.IsTrashDestination && !string.IsNullOrWhiteSpace(item.DestinationKey))
            .GroupBy(static item => item.DestinationKey.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(static group => (Count: group.Count(), Name: group.First().DestinationName.Trim(), Later: group.First().IsLaterDestination))
            .OrderByDescending(static group => group.Count)
            .ThenBy(static group => group.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        // With no destination group, FirstOrDefault yields the default tuple: Count 0 and a null
        // Name, so the count check fails before Name.Length is read. Example: 15 checked, 12 in
        // one folder: 12 × 5 = 60 ≥ 15 × 4 = 60, so it qualifies.
        var meetsThreshold = dominant.Count >= MinimumFolderEmails
            && (long)dominant.Count * ShareDenominator >= (long)checkedCount * ShareNumerator
            && dominant.Name.Length > 0;

        if (!meetsThreshold)
        {
            // Dominant count and name are still returned for display, with the note not
            // qualifying.
            return new OrganizationDestinationMixResult(checkedCount, dominant.Count, dominant.Name ?? string.Empty, false, OrganizationDestinationMixSuppression.None, protectedChecked);
        }

        // The firewall check wins over the unsure check, so only one suppression reason is ever
        // reported.
        var suppression = overlap.FirewallReportsBatchSizeOrFolderShift
            ? OrganizationDestinationMixSuppression.CoveredByFirewall
            : (dominant.Later && overlap.UnsureAdvisoryShowing
                ? OrganizationDestinationMixSuppression.CoveredByUnsureAdvisory
                : OrganizationDestinationMixSuppression.None);

        return new OrganizationDestinationMixResult(checkedCount, dominant.Count, dominant.Name, true, suppression, protectedChecked);
    }
}
