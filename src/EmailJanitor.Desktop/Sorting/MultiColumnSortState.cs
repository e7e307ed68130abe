/*
 * Tracks up to two sort levels, a primary and a secondary, each a column key plus direction, and
 * turns header clicks, combo choices, saved settings and clears into level changes. Column keys
 * are compared case-insensitively, and every path that sets the primary also drops a secondary
 * naming the same column. Each level setter notifies the properties derived from it. Each public
 * mutating method then raises Summary and the Changed event once, even when no level actually
 * changed.
 */
namespace EmailJanitor.Desktop.Sorting;

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

public sealed class MultiColumnSortState : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Fires once per public mutating call, after the per-property notifications, so listeners can
    /// re-sort a single time.
    /// </summary>
    public event EventHandler? Changed;

    private SortLevel? _primary;
    private SortLevel? _secondary;

    public SortLevel? Primary
    {
        get => _primary;
        private set
        {
            // An equal value skips all notifications; whether two distinct SortLevel instances
            // count as equal depends on SortLevel's Equals.
            if (Equals(_primary, value)) return;
            _primary = value;
            // The key, direction and summary all read Primary, so binding targets for them must be
            // told to refresh as well.
            OnPropertyChanged(nameof(Primary));
            OnPropertyChanged(nameof(PrimaryColumnKey));
            OnPropertyChanged(nameof(PrimaryDirection));
            OnPropertyChanged(nameof(Summary));
        }
    }

    public SortLevel? Secondary
    {
        get => _secondary;
        private set
        {
            if (Equals(_secondary, value)) return;
            _secondary = value;
            OnPropertyChanged(nameof(Secondary));
            OnPropertyChanged(nameof(SecondaryColumnKey));
            OnPropertyChanged(nameof(SecondaryDirection));
            OnPropertyChanged(nameof(Summary));
        }
    }

    public string? PrimaryColumnKey => Primary?.ColumnKey;
    public SortDirection? PrimaryDirection => Primary?.Direction;
    public string? SecondaryColumnKey => Secondary?.ColumnKey;
    public SortDirection? SecondaryDirection => Secondary?.Direction;

    public string Summary
    {
        get
        {
            // With a primary of Subject and a secondary of Date this yields "Subject X, then Date
            // Y", where X is the primary arrow glyph and Y is the secondary glyph.
            if (Primary is null) return "Default order";
            var text = $"{Primary.ColumnKey} {Primary.ArrowGlyph}";
            if (Secondary is not null) text += $", then {Secondary.ColumnKey} {Secondary.SecondaryArrowGlyph}";
            return text;
        }
    }

    /// <summary>
    /// The modifier flag chooses between the two click rules. Changed is raised even if the click
    /// left both levels as they were.
    /// </summary>
    public void ApplyClick(string columnKey, bool secondaryModifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(columnKey);
        if (secondaryModifier)
        {
            ApplySecondaryClick(columnKey);
        }
        else
        {
            ApplyPrimaryClick(columnKey);
        }
        RaiseChanged();
    }

    public void SetFromCombo(string columnKey, SortDirection direction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(columnKey);
        Primary = new SortLevel(columnKey, direction);
        // Clears a secondary that duplicates the new primary column; a secondary on a different
        // column keeps its direction.
        if (Secondary is not null && string.Equals(Secondary.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase))
            Secondary = null;
        RaiseChanged();
    }

    public void Restore(string? primaryKey, SortDirection primaryDirection, string? secondaryKey, SortDirection secondaryDirection)
    {
        // A null or whitespace key means no level. Non-blank keys are stored trimmed.
        Primary = string.IsNullOrWhiteSpace(primaryKey)
            ? null
            : new SortLevel(primaryKey.Trim(), primaryDirection);
        // The secondary is dropped when it is blank or matches the primary key case-insensitively.
        Secondary = string.IsNullOrWhiteSpace(secondaryKey) ||
            string.Equals(secondaryKey, primaryKey, StringComparison.OrdinalIgnoreCase)
                ? null
                : new SortLevel(secondaryKey.Trim(), secondaryDirection);
        RaiseChanged();
    }

    /// <summary>Explicitly clear both levels (default order restore).</summary>
    public void Clear()
    {
        Primary = null;
        Secondary = null;
        RaiseChanged();
    }

    /// <summary>
    /// Checks the primary first, then the secondary. Returns an empty string for a column that is
    /// in neither level.
    /// </summary>
    public string HeaderGlyph(string columnKey)
    {
        if (Primary is not null && string.Equals(Primary.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase))
            return Primary.ArrowGlyph;
        if (Secondary is not null && string.Equals(Secondary.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase))
            return Secondary.SecondaryArrowGlyph;
        return string.Empty;
    }

    public bool IsPrimary(string columnKey) =>
        Primary is not null && string.Equals(Primary.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase);

    public bool IsSecondary(string columnKey) =>
        Secondary is not null && string.Equals(Secondary.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase);

    private void ApplyPrimaryClick(string columnKey)
    {
        // Clicking the current primary column flips its direction and leaves the secondary
        // untouched.
        if (Primary is not null && string.Equals(Primary.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase))
        {
            Primary = new SortLevel(columnKey,
                Primary.Direction == SortDirection.Ascending ? SortDirection.Descending : SortDirection.Ascending);
            return;
        }

        // A new primary column always starts ascending. The old primary is discarded rather than
        // moved to the secondary level.
        Primary = new SortLevel(columnKey, SortDirection.Ascending);
        if (Secondary is not null && string.Equals(Secondary.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase))
            Secondary = null;
    }

    private void ApplySecondaryClick(string columnKey)
    {
        // With no primary, a modifier click acts like a plain click and creates the primary.
        if (Primary is null)
        {
            Primary = new SortLevel(columnKey, SortDirection.Ascending);
            return;
        }

        // A modifier click on the primary column still toggles the primary, so the secondary can
        // never name that column.
        if (string.Equals(Primary.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase))
        {
            Primary = new SortLevel(columnKey,
                Primary.Direction == SortDirection.Ascending ? SortDirection.Descending : SortDirection.Ascending);
            return;
        }

        // A modifier click on the current secondary column flips its direction.
        if (Secondary is not null && string.Equals(Secondary.ColumnKey, columnKey, StringComparison.OrdinalIgnoreCase))
        {
            Secondary = new SortLevel(columnKey,
                Secondary.Direction == SortDirection.Ascending ? SortDirection.Descending : SortDirection.Ascending);
            return;
        }

        // Any other column replaces the secondary, starting ascending.
        Secondary = new SortLevel(columnKey, SortDirection.Ascending);
    }

    private void RaiseChanged()
    {
        // Raised here as well because the level setters send nothing when a value was equal.
        OnPropertyChanged(nameof(Summary));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
