/*
 * Gives the two sort directions, with Ascending as the default value.
 */
namespace EmailJanitor.Desktop.Sorting;

public enum SortDirection
{
    Ascending,
    Descending
}
