/*
 * Records which organization accounts the user has switched off for scanning, storing only SHA-256
 * hashes of their addresses in a JSON set of exclusions. An account whose hash is absent counts as
 * included, so a missing, other-version or unparsable file leaves every account included. Each
 * public method holds the instance's gate across its whole read or read-modify-write and reads the
 * full document. Changes are written back through a uniquely named temporary file moved over the
 * store. A file that fails to parse as JSON is renamed aside with a UTC timestamp before the empty
 * default is used.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Persists only the account exclusions that differ from the secure include-by-default baseline. The store never
/// contains addresses, credentials or message content, and it resides under the user's local application-data
/// profile so scan availability remains stable across application restarts.
/// </summary>
public sealed class LocalOrganizationAccountSelectionStore
{
    private const int CurrentVersion = 1;

    /// <summary>
    /// Serialized with the default serializer options, so property names keep their declared
    /// casing.
    /// </summary>
    private sealed class SelectionDocument
    {
        public int Version { get; set; } = CurrentVersion;

        /// <summary>
        /// Holds hex hashes from CreateAccountKey, never addresses; ordinal comparison suffices
        /// because every key is produced the same upper-case way.
        /// </summary>
        public HashSet<string> ExcludedAccountKeys { get; set; } =
            new(StringComparer.Ordinal);
    }

    private readonly string _storePath;
    /// <summary>
    /// Serializes calls within this instance only.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalOrganizationAccountSelectionStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-account-selection.json");
    }

    public async Task<bool> IsIncludedAsync(
        string emailAddress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(emailAddress);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Absence from the exclusion set means included, matching the include-by-default
            // baseline.
            return !document.ExcludedAccountKeys.Contains(CreateAccountKey(emailAddress));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetIncludedAsync(
        string emailAddress,
        bool isIncluded,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(emailAddress);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            string accountKey = CreateAccountKey(emailAddress);
            // Adding an existing key or removing an absent one leaves the set unchanged, yet the
            // document is still rewritten.
            if (isIncluded)
            {
                document.ExcludedAccountKeys.Remove(accountKey);
            }
            else
            {
                document.ExcludedAccountKeys.Add(accountKey);
            }

            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveAsync(string emailAddress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(emailAddress);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Writes only when a key was actually removed, so removing an unknown or already
            // included account leaves the file untouched.
            if (document.ExcludedAccountKeys.Remove(CreateAccountKey(emailAddress)))
            {
                await WriteAsync(document, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SelectionDocument> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath))
        {
            return new SelectionDocument();
        }

        try
        {
            await using var stream = new FileStream(
                _storePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                useAsync: true);
            var document = await JsonSerializer.DeserializeAsync<SelectionDocument>(
                stream,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // A document from another version is ignored rather than migrated, which leaves all
            // accounts included; the file stays on disk until the next write replaces it.
            if (document is null || document.Version != CurrentVersion)
            {
                return new SelectionDocument();
            }

            // Rebuilds the set so it is never null and always compares ordinally, whatever the
            // deserializer produced.
            document.ExcludedAccountKeys = new HashSet<string>(
                document.ExcludedAccountKeys ?? [],
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Only JSON parse failures take this path; I/O errors from opening or reading the file
            // propagate to the caller.
            PreserveCorruptStore();
            return new SelectionDocument();
        }
    }

    private async Task WriteAsync(
        SelectionDocument document,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException(
                "The organization account-selection path is invalid."));
        string tempPath =
            $"{_storePath}.{Guid.NewGuid():N}.tmp";

        try
        {
            // CreateNew fails rather than reuse an existing file, and the GUID-based name makes
            // such a clash unlikely.
            await using (var stream = new FileStream(
                             tempPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 4096,
                             useAsync: true))
            {
                await JsonSerializer.SerializeAsync(
                        stream,
                        document,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                // Pushes all buffered bytes into the temporary file before the stream is disposed
                // and the file is moved.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The store is replaced only after serialization succeeds; a failure or cancellation
            // before this point leaves the previous file as it was.
            File.Move(tempPath, _storePath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary path no longer exists, so this only
                // deletes files left by a failed or cancelled write.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Ignore reader-protected temporary files; the original store remains intact.
            }
        }
    }

    private void PreserveCorruptStore()
    {
        try
        {
            if (File.Exists(_storePath))
            {
                // Moves rather than copies, so the next write starts a fresh file; overwrite is
                // false, so if a file with the same second-resolution name exists, the move
                // throws, is ignored, and the damaged file stays in place.
                File.Move(
                    _storePath,
                    $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}",
                    overwrite: false);
            }
        }
        catch
        {
            // A fresh include-by-default selection is safer than allowing a damaged local file to block scans.
        }
    }

    private static string CreateAccountKey(string emailAddress)
    {
        string normalized = emailAddress.Trim().ToUpperInvariant();
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }
}
