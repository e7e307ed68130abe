namespace EmailJanitor.Desktop.Sorting;

/// <summary>
/// Declares one sortable column in a WPF list while keeping display labels separate from keys.
/// </summary>
public sealed record SortColumnDefinition(
    string Key,
    string DisplayName,
    string AccessibilityName);

/// <summary>
/// Identifies one column and the direction currently applied for it.
/// </summary>
public sealed record SortLevel(string ColumnKey, SortDirection Direction)
{
    /// <summary>
    /// Glyph used for the primary sort direction in the list header.
    /// </summary>
    public string ArrowGlyph => Direction == SortDirection.Ascending ? "▲" : "▼";

    /// <summary>
    /// Glyph used for a secondary sort direction.
    /// </summary>
    public string SecondaryArrowGlyph => Direction == SortDirection.Ascending ? "△" : "▽";
}
