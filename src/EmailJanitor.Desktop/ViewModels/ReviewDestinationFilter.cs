namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// Builds the destination tabs of the organization review and decides which rows a tab and the
/// search text let through. Destination names are compared without regard to case.
/// </summary>
public static class ReviewDestinationFilter
{
    /// <summary>
    /// An "All" tab, then one tab per destination that has rows: built-in destinations first, then
    /// the user's custom folders, each in name order. A blank selection selects "All".
    /// </summary>
    public static IReadOnlyList<ReviewDestinationFilterChipViewModel> BuildChips(
        IEnumerable<string> destinationNames,
        string? selected,
        IEnumerable<string> customFolderNames)
    {
        ArgumentNullException.ThrowIfNull(destinationNames);
        ArgumentNullException.ThrowIfNull(customFolderNames);

        var names = destinationNames.Where(name => !string.IsNullOrWhiteSpace(name)).ToArray();
        var custom = new HashSet<string>(customFolderNames, StringComparer.OrdinalIgnoreCase);
        var chips = new List<ReviewDestinationFilterChipViewModel>
        {
            new(null, "All", names.Length, string.IsNullOrWhiteSpace(selected)),
        };

        chips.AddRange(names
            .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => custom.Contains(group.Key))
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ReviewDestinationFilterChipViewModel(
                group.Key,
                group.Key,
                group.Count(),
                string.Equals(group.Key, selected, StringComparison.OrdinalIgnoreCase))));
        return chips;
    }

    /// <summary>
    /// A blank selection matches every destination.
    /// </summary>
    public static bool Matches(string destination, string? selected) =>
        string.IsNullOrWhiteSpace(selected) ||
        string.Equals(destination, selected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every space-separated word of the search must appear in at least one of the fields; a blank
    /// search matches every row.
    /// </summary>
    public static bool MatchesSearch(string? search, params string?[] fields)
    {
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        var tokens = search.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var haystack = string.Join(' ', fields.Where(field => !string.IsNullOrEmpty(field)));
        return tokens.All(token => haystack.Contains(token, StringComparison.OrdinalIgnoreCase));
    }
}
