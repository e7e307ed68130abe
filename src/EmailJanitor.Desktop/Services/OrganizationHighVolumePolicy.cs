using System;
using System.Collections.Generic;

namespace EmailJanitor.Desktop.Services;

/// <summary>One row of the Batch &amp; approval confirmation facts — a projection of the live rows, not a type.</summary>
public sealed record OrganizationHighVolumeItem(
    bool IsSelected,
    bool IsProtected,
    bool StaysWhereItIs);

/// <summary>The high-volume note the confirmation panel prints: a count and an optional clause.</summary>
/// <param name="MovingCount">Checked rows that will actually be moved — Stays rows and protected rows are excluded.</param>
/// <param name="MeetsThreshold">True when the moving count reaches <see cref="OrganizationHighVolumePolicy.Threshold"/>.</param>
/// <param name="CoveredByFirewall">Another advisory already reports the batch size — the note is suppressed.</param>
/// <param name="ProtectedCheckedCount">How many protected rows are checked but NOT counted — said in the note clause.</param>
public sealed record OrganizationHighVolumeResult(
    int MovingCount,
    bool MeetsThreshold,
    bool CoveredByFirewall,
    int ProtectedCheckedCount)
{
    /// <summary>Every property in its non-noteworthy state: nothing to say, nothing shown.</summary>
    public static OrganizationHighVolumeResult Silent { get; } = new(0, false, false, 0);

    /// <summary>True when the note is showing — not covered, and the threshold is met.</summary>
    public bool HasNote => MeetsThreshold && !CoveredByFirewall;

    /// <summary>
    /// The one note clause. Protected checked emails are not moved, so the count is moving emails; the only
    /// extra clause is the protected caveat.
    /// </summary>
    public string Note => !HasNote
        ? string.Empty
        : $"Large batch: approving will move {MovingCount:N0} checked emails" +
          (ProtectedCheckedCount > 0 ? " (protected emails are not counted)" : string.Empty) +
          ". You will still see the confirmation before anything moves.";
}

/// <summary>
/// The high-volume note the Batch &amp; approval confirmation shows when many checked rows are about to move.
/// Pure over the row facts; protected checked rows never move, so they never count.
/// </summary>
public static class OrganizationHighVolumePolicy
{
    /// <summary>The high-volume threshold.</summary>
    public const int Threshold = 100;

    /// <summary>Counts the checked rows that will move and compares them with <see cref="Threshold"/>.</summary>
    public static OrganizationHighVolumeResult Evaluate(IEnumerable<OrganizationHighVolumeItem> rows, bool firewallReportsLargeVolume)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // An empty sequence gives zero counts and no note, the same values as Silent.
        var movingCount = 0;
        var protectedChecked = 0;
        foreach (var item in rows)
        {
            if (!item.IsSelected)
            {
                continue;
            }

            // Protected is tested before StaysWhereItIs, so a protected row that also stays is
            // counted as protected, not ignored.
            if (item.IsProtected)
            {
                protectedChecked++;
                continue; // Protected rows are never counted — they cannot move.
            }

            // A checked row that stays is counted nowhere: neither moving nor protected.
            if (!item.StaysWhereItIs)
            {
                // Example: 120 checked, 5 protected, 10 staying gives 105 moving, which meets the
                // threshold of 100.
                movingCount++; // Stays rows do not move.
            }
        }

        // The firewall flag is passed through as is; HasNote needs the threshold met and the flag
        // false.
        return new OrganizationHighVolumeResult(movingCount, movingCount >= Threshold, firewallReportsLargeVolume, protectedChecked);
    }
}
