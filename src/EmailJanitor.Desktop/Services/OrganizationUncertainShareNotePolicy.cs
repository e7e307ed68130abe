namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Data-only input for the uncertain-share note: flags of one review row.
/// </summary>
public sealed record OrganizationUncertainShareNoteItem(
    bool IsSelected,
    bool IsProtected,
    bool IsUncertain,
    bool IsUserChanged);

/// <summary>
/// Other notices showing on the same page, and the line the note is attached to.
/// </summary>
/// <param name="UncertainCardShowing">Whether the low-confidence card is showing.</param>
/// <param name="FirewallReportsLowConfidence">Whether the Firewall note reports low confidence.</param>
/// <param name="Host">The line chosen to carry the note.</param>
public sealed record OrganizationUncertainShareNoteOverlap(
    bool UncertainCardShowing,
    bool FirewallReportsLowConfidence,
    OrganizationUncertainShareNoteHost Host);

/// <summary>
/// How many checked, non-protected emails are marked uncertain, and where the note goes.
/// </summary>
/// <param name="CheckedCount">Checked, non-protected emails.</param>
/// <param name="UncertainCount">Of those, the ones marked uncertain, whether or not the user changed them.</param>
/// <param name="ChangedCount">Of the uncertain ones, those the user has already given a folder.</param>
/// <param name="Suppression">Why the note is hidden, if it is.</param>
/// <param name="Host">The line that carries the note.</param>
public sealed record OrganizationUncertainShareNoteResult(
    int CheckedCount,
    int UncertainCount,
    int ChangedCount,
    OrganizationUncertainShareNoteSuppression Suppression,
    OrganizationUncertainShareNoteHost Host)
{
    /// <summary>
    /// Nothing to say; every host gets an empty text.
    /// </summary>
    public static OrganizationUncertainShareNoteResult Silent { get; } = new(
        0, 0, 0, OrganizationUncertainShareNoteSuppression.None, OrganizationUncertainShareNoteHost.OwnLine);

    /// <summary>
    /// The note text for one host: empty unless the note shows and that host carries it. The
    /// saved-rules and set-by-you lines get it as a suffix with a leading space.
    /// </summary>
    public string TextFor(OrganizationUncertainShareNoteHost host)
    {
        if (UncertainCount == 0 || Suppression != OrganizationUncertainShareNoteSuppression.None || host != Host)
        {
            return string.Empty;
        }

        var text = $"{UncertainCount:N0} of the {CheckedCount:N0} checked emails are marked “{OrganizationLowConfidencePolicy.RowBadgeText}”"
            + (ChangedCount > 0 ? $"; you picked a folder for {ChangedCount:N0} of them." : ".");
        return host == OrganizationUncertainShareNoteHost.OwnLine ? text : " " + text;
    }
}

/// <summary>
/// Decides the uncertain-share note. It is hidden while the low-confidence card or the Firewall
/// note already speaks of the same emails.
/// </summary>
public static class OrganizationUncertainShareNotePolicy
{
    public static OrganizationUncertainShareNoteResult Evaluate(
        IEnumerable<OrganizationUncertainShareNoteItem> rows,
        OrganizationUncertainShareNoteOverlap overlap)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(overlap);

        var checkedCount = 0;
        var uncertain = 0;
        var changed = 0;
        foreach (var row in rows)
        {
            if (!row.IsSelected || row.IsProtected)
            {
                continue;
            }

            checkedCount++;
            if (row.IsUncertain)
            {
                uncertain++;
                if (row.IsUserChanged)
                {
                    changed++;
                }
            }
        }

        // The card is checked first, so only one suppression reason is ever reported.
        var suppression = overlap.UncertainCardShowing
            ? OrganizationUncertainShareNoteSuppression.CoveredByUncertainCard
            : overlap.FirewallReportsLowConfidence
                ? OrganizationUncertainShareNoteSuppression.CoveredByFirewall
                : OrganizationUncertainShareNoteSuppression.None;
        return new OrganizationUncertainShareNoteResult(checkedCount, uncertain, changed, suppression, overlap.Host);
    }
}
