using System.Globalization;
using System.Text;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Windows;

/// <summary>
/// Appends events and exceptions, one line each, to a log file in the current-user profile:
/// the UTC time, EVENT or EXCEPTION, the category, the message, the context as key=value pairs
/// and, for an exception, its type and message with those of its inner exceptions.
/// </summary>
public sealed class LocalDiagnosticLog : IInternalDiagnosticLog
{
    private readonly string _logPath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalDiagnosticLog(string? logPath = null)
    {
        _logPath = logPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "diagnostics.log");
    }

    public Task WriteEventAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, string?>? context,
        CancellationToken cancellationToken) =>
        AppendAsync("EVENT", category, message, context, exception: null, cancellationToken);

    public Task WriteExceptionAsync(
        string category,
        string message,
        Exception exception,
        IReadOnlyDictionary<string, string?>? context = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return AppendAsync("EXCEPTION", category, message, context, exception, cancellationToken);
    }

    private async Task AppendAsync(
        string kind,
        string category,
        string message,
        IReadOnlyDictionary<string, string?>? context,
        Exception? exception,
        CancellationToken cancellationToken)
    {
        var line = new StringBuilder()
            .Append(DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture))
            .Append(' ').Append(kind)
            .Append(" [").Append(OneLine(category)).Append("] ")
            .Append(OneLine(message));
        if (context is { Count: > 0 })
        {
            line.Append(" {")
                .AppendJoin(", ", context.Select(pair => $"{OneLine(pair.Key)}={OneLine(pair.Value)}"))
                .Append('}');
        }

        // Exception chain, outermost first. Example: " System.InvalidOperationException: Save
        // failed. -> System.IO.IOException: Disk full."
        for (var current = exception; current is not null; current = current.InnerException)
        {
            line.Append(current == exception ? " " : " -> ")
                .Append(current.GetType().FullName)
                .Append(": ")
                .Append(OneLine(current.Message));
        }

        line.AppendLine();

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)
                ?? throw new InvalidOperationException("The diagnostic log path is invalid."));
            await File.AppendAllTextAsync(_logPath, line.ToString(), Encoding.UTF8, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Line breaks and tabs become spaces, so each entry stays one line.
    /// </summary>
    private static string OneLine(string? text) =>
        (text ?? string.Empty).Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
}
