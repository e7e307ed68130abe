/*
 * Keeps, per account, a JSON list of sender addresses the user has chosen to exclude, in one file
 * under local application data. LoadAsync and ExcludeAsync each take the instance's gate and read
 * the whole file. ExcludeAsync then writes the whole document back through a temporary file that
 * is moved over the store. Account keys are the trimmed, upper-cased account id, and addresses
 * pass through OrganizationIdentity.NormalizeAddress both when added and when loaded. A read
 * failure yields an empty document for loading but is rethrown when the read comes before a
 * rewrite.
 */
using EmailJanitor.Abstractions;
using System.IO;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Stores one explicit local recurring-junk exclusion declaration per organizational account. The store contains only
/// account identifiers and normalized sender addresses, never message content or tokens, and resides in the user's
/// local application-data profile.
/// </summary>
public sealed class LocalJunkSenderExclusionStore
{
    /// <summary>
    /// Shared by reading and writing so the camel-case property names written to disk are the ones
    /// expected when reading them back.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Version is written with every save but is not checked when reading.
    /// </summary>
    private sealed class JunkExclusionDocument
    {
        public int Version { get; set; } = 1;
        public Dictionary<string, List<string>> Accounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly string _storePath;
    /// <summary>
    /// Admits one read or read-modify-write at a time within this instance; other instances
    /// pointing at the same path are not coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalJunkSenderExclusionStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "junk-sender-exclusions.json");
    }

    public async Task<IReadOnlySet<string>> LoadAsync(string accountId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            string key = accountId.Trim().ToUpperInvariant();
            // Stored addresses are normalized again and blanks dropped, so hand-edited entries
            // compare the same way as newly excluded ones; an unknown account yields an empty set.
            return document.Accounts.TryGetValue(key, out var addresses)
                ? addresses
                    .Select(OrganizationIdentity.NormalizeAddress)
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ExcludeAsync(
        string accountId,
        string senderAddress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(senderAddress);
        string normalized = OrganizationIdentity.NormalizeAddress(senderAddress);
        // An address that normalizes to blank is ignored without taking the gate or touching the
        // file.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // forRewrite makes an unreadable file throw here, before anything is written.
            var document = await ReadAsync(cancellationToken, forRewrite: true).ConfigureAwait(false);
            string key = accountId.Trim().ToUpperInvariant();
            if (!document.Accounts.TryGetValue(key, out var existing))
            {
                existing = [];
                document.Accounts[key] = existing;
            }
            // The case-insensitive check keeps one entry per address; the document is written back
            // even when nothing was added.
            if (!existing.Any(value => string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                existing.Add(normalized);
            }
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<JunkExclusionDocument> ReadAsync(CancellationToken cancellationToken, bool forRewrite = false)
    {
        // A missing file means no exclusions for any account, including before the first rewrite.
        if (!File.Exists(_storePath))
        {
            return new JunkExclusionDocument();
        }
        try
        {
            await using var stream = new FileStream(
                _storePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                4096,
                FileOptions.Asynchronous);
            return await JsonSerializer.DeserializeAsync<JunkExclusionDocument>(
                       stream,
                       SerializerOptions,
                       cancellationToken).ConfigureAwait(false)
                   ?? new JunkExclusionDocument();
        }
        // A file that cannot be read is never replaced by an empty document before a rewrite, so
        // adding an exclusion fails instead of erasing the stored ones.
        catch when (!forRewrite)
        {
            return new JunkExclusionDocument();
        }
    }

    private async Task WriteAsync(JunkExclusionDocument document, CancellationToken cancellationToken)
    {
        // Creates the folder on first save; if the path has no directory part, the local
        // application-data folder is created instead.
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // A unique temporary name per write means the store file is only replaced by File.Move
        // after serialization has completed.
        string tempPath = $"{_storePath}.{Guid.NewGuid():N}.tmp";
        await using (var stream = new FileStream(
                         tempPath,
                         FileMode.Create,
                         FileAccess.Write,
                         FileShare.None,
                         4096,
                         FileOptions.Asynchronous))
        {
            await JsonSerializer.SerializeAsync(
                    stream,
                    document,
                    SerializerOptions,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // Replacing the target in one move keeps readers from seeing a half-written document.
        File.Move(tempPath, _storePath, overwrite: true);
    }
}
