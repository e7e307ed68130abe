namespace EmailJanitor.Abstractions;

/// <summary>
/// Local diagnostic log of events and exceptions for support.
/// </summary>
public interface IInternalDiagnosticLog
{
    Task WriteEventAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, string?>? context,
        CancellationToken cancellationToken);

    Task WriteExceptionAsync(
        string category,
        string message,
        Exception exception,
        IReadOnlyDictionary<string, string?>? context = null,
        CancellationToken cancellationToken = default);
}
