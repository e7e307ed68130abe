namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Works out which mailboxes of an interrupted scan queue are still to be scanned.
/// </summary>
public static class OrganizationScanResumePlan
{
    /// <summary>
    /// The queue in its order, without blank, completed or repeated addresses (trimmed, compared
    /// ignoring case). The result is a new list, so the caller may clear its source.
    /// </summary>
    public static IReadOnlyList<string> Build(IEnumerable<string> queue, IEnumerable<string> completed)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(completed);
        var done = new HashSet<string>(
            completed.Where(email => !string.IsNullOrWhiteSpace(email)).Select(email => email.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return queue
            .Where(email => !string.IsNullOrWhiteSpace(email))
            .Select(email => email.Trim())
            .Where(email => !done.Contains(email) && seen.Add(email))
            .ToArray();
    }
}
