/*
 * Writes one event and one exception through the diagnostic log into a new temporary folder. It
 * then checks that each lands on its own line in a fixed text layout. The test relies on the log
 * creating the missing folder, and always deletes that folder afterwards.
 */
using EmailJanitor.Windows;

namespace EmailJanitor.Tests.Local;

public sealed class LocalDiagnosticLogTests
{
    [Fact]
    public async Task WritesAnEventLineAndAnExceptionLineWithTheirContext()
    {
        // The parent folder is unique and not created, so the first write has to create it.
        string path = Path.Combine(Path.GetTempPath(), $"ej-log-{Guid.NewGuid():N}", "diagnostics.log");
        var log = new LocalDiagnosticLog(path);
        try
        {
            await log.WriteEventAsync(
                "ProductMode",
                "Product mode changed to Pro.",
                new Dictionary<string, string?> { ["edition"] = "Pro", ["note"] = "two\nlines" },
                CancellationToken.None);
            await log.WriteExceptionAsync(
                "CredentialVault",
                "Credential storage failed.",
                new InvalidOperationException("Save failed.", new IOException("Disk full.")),
                context: new Dictionary<string, string?> { ["account"] = "a@example.com" },
                cancellationToken: CancellationToken.None);

            string[] lines = await File.ReadAllLinesAsync(path);
            Assert.Equal(2, lines.Length);
            // The line starts with a timestamp ending in Z, then the kind, the bracketed source,
            // the message and the context in insertion order; the newline in "two\nlines" is
            // written as a space so the entry stays on one line.
            Assert.Matches(@"^\S+Z EVENT \[ProductMode\] Product mode changed to Pro\. \{edition=Pro, note=two lines\}$", lines[0]);
            // The exception text lists each exception as full type name, colon and message, outer
            // first, joined by " -> ".
            Assert.EndsWith(
                "EXCEPTION [CredentialVault] Credential storage failed. {account=a@example.com} " +
                "System.InvalidOperationException: Save failed. -> System.IO.IOException: Disk full.",
                lines[1]);
        }
        finally
        {
            // Runs even when an assertion fails, so the folder never outlives the test.
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }
}
