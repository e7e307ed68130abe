namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Keys of the review sort combo box.
/// </summary>
public static class OrganizationSortOptions
{
    /// <summary>
    /// The initial choice: the Date column, ascending, so the oldest email comes first.
    /// </summary>
    public const string Oldest = ReviewSortColumns.Date;
}
