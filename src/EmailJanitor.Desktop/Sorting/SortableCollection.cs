/*
 * Sorts rows by up to two column keys, each looked up in a dictionary of key selectors, and uses a
 * row's original position as the final tiebreaker so equal rows keep their relative order.
 * ApplySort sorts the given list in place, while Order copies the input into a new list and passes
 * that to ApplySort. When comparing keys, null comes first in ascending order, strings compare
 * case-insensitively, and two keys of different types that cannot be compared fall back to
 * comparing their text forms.
 */
using System.Collections;

namespace EmailJanitor.Desktop.Sorting;

/// <summary>
/// Applies a complete multi-column sort state without losing stable ordering.
/// </summary>
public static class SortableCollection
{
    /// <summary>
    /// Sorts <paramref name="target" /> by primary and optional secondary keys.
    /// </summary>
    public static void ApplySort<T>(
        IList<T> target,
        MultiColumnSortState state,
        IReadOnlyDictionary<string, Func<T, IComparable?>> keySelectors)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(keySelectors);

        if (state.Primary is null || target.Count < 2)
        {
            return;
        }

        // An unknown primary key leaves the list untouched without error; an unknown secondary key
        // is simply ignored.
        if (!keySelectors.TryGetValue(state.Primary.ColumnKey, out var primarySelector))
        {
            return;
        }

        Func<T, IComparable?>? secondarySelector = null;
        if (state.Secondary is not null)
        {
            keySelectors.TryGetValue(state.Secondary.ColumnKey, out secondarySelector);
        }

        // The original index is recorded because List.Sort is not stable; using it as the last
        // tiebreaker makes the result stable.
        var indexed = target
            .Select((item, index) => (item, index))
            .ToList();

        indexed.Sort((left, right) =>
        {
            var primaryComparison = CompareKeys(
                primarySelector(left.item),
                primarySelector(right.item),
                state.Primary.Direction);

            if (primaryComparison != 0)
            {
                return primaryComparison;
            }

            if (secondarySelector is not null && state.Secondary is not null)
            {
                var secondaryComparison = CompareKeys(
                    secondarySelector(left.item),
                    secondarySelector(right.item),
                    state.Secondary.Direction);

                if (secondaryComparison != 0)
                {
                    return secondaryComparison;
                }
            }

            return left.index.CompareTo(right.index);
        });

        // Replace only rows whose reference changed.
        if (target is IList nonGenericTarget)
        {
            // Assigning by index keeps the same list object and count, and rows that are already
            // in place are skipped.
            for (var index = 0; index < indexed.Count; index++)
            {
                if (!ReferenceEquals(nonGenericTarget[index], indexed[index].item))
                {
                    nonGenericTarget[index] = indexed[index].item;
                }
            }

            return;
        }

        // Lists that do not implement the non-generic IList are rebuilt by clearing them and
        // adding every item again.
        target.Clear();
        foreach (var item in indexed)
        {
            target.Add(item.item);
        }
    }

    /// <summary>
    /// Produces a sorted copy without mutating the original collection.
    /// </summary>
    public static IReadOnlyList<T> Order<T>(
        IEnumerable<T> source,
        MultiColumnSortState state,
        IReadOnlyDictionary<string, Func<T, IComparable?>> keySelectors)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(keySelectors);

        // List<T> implements IList, so the copy takes the assign-by-index path and the source is
        // never touched.
        var result = source.ToList();
        ApplySort(result, state, keySelectors);
        return result;
    }

    private static int CompareKeys(
        IComparable? left,
        IComparable? right,
        SortDirection direction)
    {
        // Direction is applied after the null checks, so nulls come first in ascending order and
        // last in descending: keys null, 3, 1 sort as null, 1, 3 ascending and 3, 1, null
        // descending.
        var comparison = left is null && right is null
            ? 0
            : left is null
                ? -1
                : right is null
                    ? 1
                    : left is string leftText && right is string rightText
                        ? StringComparer.OrdinalIgnoreCase.Compare(leftText, rightText)
                        : CompareComparable(left, right);

        return direction == SortDirection.Descending ? -comparison : comparison;
    }

    private static int CompareComparable(IComparable left, IComparable right)
    {
        try
        {
            // Comparing int 3 with string "2" throws ArgumentException, so the values are compared
            // as the texts "3" and "2" instead.
            return left.CompareTo(right);
        }
        catch (ArgumentException)
        {
            return StringComparer.OrdinalIgnoreCase.Compare(
                Convert.ToString(left),
                Convert.ToString(right));
        }
    }
}
