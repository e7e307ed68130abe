using System.Linq;
using System.Windows.Data;

namespace EmailJanitor.Desktop.Converters;

/// <summary>
/// View-only humanizer for the customer-facing review reason labels.
///
/// The bound label is split on the <c>" · "</c> separator. Each part that equals
/// the meta code <c>UNCERTAIN_REVIEW_REQUIRED</c> is replaced by the customer
/// phrase "Check the folder" when the row is flagged <c>IsUncertain</c>, and is
/// dropped otherwise. All other parts pass through unchanged.
///
/// The first bound value is the row's review reason label and the second is its
/// uncertain flag. Converting back is not supported.
/// </summary>
public sealed class ReviewReasonDisplayConverter : IMultiValueConverter
{
    public const string UncertainCode = "UNCERTAIN_REVIEW_REQUIRED";

    public const string UncertainPhrase = "Check the folder";

    private const string Separator = " · ";

    public static string ToDisplay(string? label, bool isUncertain)
    {
        if (string.IsNullOrEmpty(label))
        {
            return string.Empty;
        }

        // Matching trims each part and ignores case, but unmatched parts keep their original
        // spacing. For example, "Sender · uncertain_review_required " with isUncertain false
        // becomes "Sender".
        var parts = label.Split(Separator)
            .Select(part =>
            {
                var trimmed = part.Trim();
                if (string.Equals(trimmed, UncertainCode, StringComparison.OrdinalIgnoreCase))
                {
                    // Returning null marks the part for removal, so a label that is only the code
                    // and not uncertain renders as an empty string.
                    return isUncertain ? UncertainPhrase : null;
                }

                return part;
            })
            .Where(part => part is not null)
            .Cast<string>();

        return string.Join(Separator, parts);
    }

    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Missing or non-string values are treated as no label and give an empty result, and a
        // missing or non-bool flag counts as not uncertain.
        var label = values.Length > 0 ? values[0] as string : null;
        var isUncertain = values.Length > 1 && values[1] is bool flag && flag;

        return ToDisplay(label, isUncertain);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
