using System.Globalization;
using System.Text;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// One exported review row, in column order.
/// </summary>
public sealed record ReviewCsvRow(
    string Sender,
    string Subject,
    string Received,
    string DestinationOrCategory,
    string Account,
    string SourceFolder);

/// <summary>
/// Writes review rows as a UTF-8 CSV file with a header row and RFC 4180 quoting.
/// </summary>
public static class ReviewCsvExporter
{
    private static readonly char[] CharactersNeedingQuotes = [',', '"', '\r', '\n'];

    /// <summary>
    /// Local time as "yyyy-MM-dd HH:mm"; empty when there is no date.
    /// </summary>
    public static string FormatDate(DateTimeOffset? value) =>
        value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;

    public static async Task ExportAsync(
        string path,
        IEnumerable<ReviewCsvRow> rows,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(rows);

        var text = new StringBuilder();
        AppendLine(text, "Sender", "Subject", "Received", "Destination or category", "Account", "Source folder");
        foreach (var row in rows)
        {
            AppendLine(text, row.Sender, row.Subject, row.Received, row.DestinationOrCategory, row.Account, row.SourceFolder);
        }

        // Callers block on this from the UI thread, so no continuation may need that thread.
        await File.WriteAllTextAsync(path, text.ToString(), new UTF8Encoding(true), cancellationToken)
            .ConfigureAwait(false);
    }

    private static void AppendLine(StringBuilder text, params string?[] fields)
    {
        text.AppendJoin(',', fields.Select(Quote)).Append("\r\n");
    }

    private static string Quote(string? field)
    {
        var value = field ?? string.Empty;
        return value.IndexOfAny(CharactersNeedingQuotes) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
