/*
 * Corrects a completed run's statistics after an Undo that the server has confirmed for some
 * candidates. ApplyUndo first tallies the confirmed IDs per trimmed destination name, ignoring
 * case. It subtracts those tallies from the run's DestinationCounts, lowers Organized by the
 * number of IDs and recomputes Trashed from the "Trash" entry. It returns the corrected run
 * together with the per-destination restored counts, and throws instead of returning partial
 * totals whenever an input or the result fails a check.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

internal sealed record OrganizationRunUndoCorrection(
    OrganizationRunStatistics Run,
    IReadOnlyDictionary<string, int> RestoredBySourceDestination);

internal static class OrganizationRunAccounting
{
    public static OrganizationRunUndoCorrection ApplyUndo(
        OrganizationRunStatistics currentRun,
        IReadOnlyDictionary<Guid, string> sourceDestinationsByCandidate,
        IReadOnlyCollection<Guid> serverConfirmedCandidateIds)
    {
        ArgumentNullException.ThrowIfNull(currentRun);
        ArgumentNullException.ThrowIfNull(sourceDestinationsByCandidate);
        ArgumentNullException.ThrowIfNull(serverConfirmedCandidateIds);
        if (!currentRun.IsConsistent)
        {
            throw new ArgumentException("The current completed-run totals are inconsistent.", nameof(currentRun));
        }

        // Duplicate IDs collapse in the set, so a size mismatch detects them; for example, three
        // IDs with one repeated give a set of two, and the call throws.
        var confirmedIds = serverConfirmedCandidateIds.ToHashSet();
        if (confirmedIds.Count != serverConfirmedCandidateIds.Count || confirmedIds.Count == 0)
        {
            throw new ArgumentException("Undo accounting requires one or more distinct server-confirmed candidate IDs.", nameof(serverConfirmedCandidateIds));
        }
        if (confirmedIds.Count > currentRun.Organized)
        {
            throw new InvalidOperationException("Undo cannot restore more messages than remain organized in this run.");
        }

        var restored = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidateId in confirmedIds)
        {
            if (!sourceDestinationsByCandidate.TryGetValue(candidateId, out var rawDestination)
                || string.IsNullOrWhiteSpace(rawDestination))
            {
                throw new InvalidOperationException("A server-confirmed Undo message is missing its current completed-run destination.");
            }
            // Trimming before the case-insensitive lookup makes "Archive " and "archive" count
            // toward the same key.
            var destination = rawDestination.Trim();
            restored.TryGetValue(destination, out var existing);
            // Each confirmed ID adds one to its destination; checked arithmetic throws on overflow
            // instead of wrapping.
            restored[destination] = checked(existing + 1);
        }

        var counts = new Dictionary<string, int>(currentRun.DestinationCounts, StringComparer.OrdinalIgnoreCase);
        foreach (var (destination, restoredCount) in restored)
        {
            // A destination that is absent from the run, or that would go negative, stops the
            // whole correction. For example, Archive=3 with 3 restored becomes 0 and is removed,
            // while 4 restored throws.
            if (!counts.TryGetValue(destination, out var existingCount) || existingCount < restoredCount)
            {
                throw new InvalidOperationException("The completed-run destination totals cannot be reconciled with the server-confirmed Undo receipts.");
            }
            var correctedCount = existingCount - restoredCount;
            if (correctedCount == 0)
            {
                counts.Remove(destination);
            }
            else
            {
                counts[destination] = correctedCount;
            }
        }

        // The with expression keeps every other field of the run unchanged and replaces only these
        // three.
        var corrected = currentRun with
        {
            Organized = currentRun.Organized - confirmedIds.Count,
            Trashed = GetTrashCount(counts),
            DestinationCounts = counts
        };
        // The corrected record must pass the same IsConsistent check that the input had to pass.
        if (!corrected.IsConsistent)
        {
            throw new InvalidOperationException("The Undo-corrected run totals are not internally consistent.");
        }
        return new OrganizationRunUndoCorrection(
            corrected,
            new Dictionary<string, int>(restored, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sums the values whose key equals "Trash", ignoring case, and gives 0 when no destination is
    /// left in Trash.
    /// </summary>
    private static int GetTrashCount(IReadOnlyDictionary<string, int> counts) =>
        counts
            .Where(pair => string.Equals(pair.Key, "Trash", StringComparison.OrdinalIgnoreCase))
            .Aggregate(0, (total, pair) => checked(total + pair.Value));
}
