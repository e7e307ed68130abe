/*
 * Keeps a list of custom organization folder names for each mail account in one JSON file under
 * the user's local application data, unless a path is passed in. LoadAsync and SaveAsync each take
 * a one-slot semaphore and then read the whole file. SaveAsync changes one account's entry and
 * writes the full document to a temp file, which is then moved over the store, so a write that
 * stops partway leaves the previous file in place. Accounts are keyed only by a SHA-256 hex hash
 * of the trimmed, upper-cased ID. Folder names are normalized both when saved and when loaded.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Stores the small local account-to-folder map with an atomic file replacement.
/// </summary>
public sealed class LocalCustomOrganizationFolderStore : ICustomOrganizationFolderStore
{
    /// <summary>
    /// A file with any other Version reads as empty, and the next save then replaces it with a
    /// document of this version that holds only the account just saved.
    /// </summary>
    private const int CurrentVersion = 1;
    /// <summary>
    /// The limit is checked after normalization, so duplicates and rejected names do not count: 60
    /// inputs that reduce to 50 distinct valid names are accepted.
    /// </summary>
    private const int MaximumFoldersPerAccount = 50;
    private readonly string _storePath;
    /// <summary>
    /// Serializes loads and saves only through this instance; other instances pointing at the same
    /// path are not coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalCustomOrganizationFolderStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "custom-organization-folders.json");
    }

    public async Task<IReadOnlyList<string>> LoadAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        // If the wait is cancelled, the exception is thrown before the try block, so Release is
        // not called for a slot that was never taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);

            // Names are normalized again on load, so a hand-edited file still yields deduplicated,
            // sorted, policy-valid names.
            return document.Accounts.TryGetValue(accountKey, out var names)
                ? NormalizeNames(names)
                : [];
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        string accountId,
        IReadOnlyCollection<string> folderNames,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(folderNames);

        // Normalizing before taking the gate means a too-many-folders error is thrown without
        // reading or writing the file.
        var normalizedNames = NormalizeNames(folderNames);
        if (normalizedNames.Count > MaximumFoldersPerAccount)
        {
            throw new InvalidOperationException(
                $"No more than {MaximumFoldersPerAccount} custom organization folders can be stored for one account.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);

            // An empty list removes the account's key instead of storing an empty array; LoadAsync
            // returns an empty list in both cases.
            if (normalizedNames.Count == 0)
            {
                document.Accounts.Remove(accountKey);
            }
            else
            {
                document.Accounts[accountKey] = normalizedNames.ToList();
            }

            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<FolderStoreDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath))
        {
            return new FolderStoreDocument();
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

            var document = await JsonSerializer.DeserializeAsync<FolderStoreDocument>(
                stream,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // Covers a file holding the JSON literal null as well as a version mismatch.
            if (document is null || document.Version != CurrentVersion)
            {
                return new FolderStoreDocument();
            }

            // Also replaces an Accounts value of null from the JSON with an empty map, so later
            // lookups and writes do not throw.
            document.Accounts = new Dictionary<string, List<string>>(
                document.Accounts ?? new Dictionary<string, List<string>>(),
                StringComparer.Ordinal);

            return document;
        }
        catch (JsonException)
        {
            // Only malformed JSON triggers the backup; I/O errors such as a locked file pass to
            // the caller.
            await PreserveCorruptStoreAsync(cancellationToken).ConfigureAwait(false);
            return new FolderStoreDocument();
        }
    }

    private async Task WriteDocumentAsync(
        FolderStoreDocument document,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The custom-folder storage path is invalid.");

        Directory.CreateDirectory(directory);

        // The random suffix keeps CreateNew from colliding with a temp file left behind by an
        // earlier failed write.
        var tempPath = $"{_storePath}.{Guid.NewGuid():N}.tmp";
        try
        {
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
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Runs only after the using block has closed the temp stream, because a file still
            // open for writing could not be moved.
            File.Move(tempPath, _storePath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temp path no longer exists, so this deletes
                // something only when writing or moving failed.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Cleanup is best-effort; the complete previous store remains active.
            }
        }
    }

    private Task PreserveCorruptStoreAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // The timestamp has one-second resolution. A second backup in the same second makes
            // Move fail because overwrite is false; the catch swallows that, and the corrupt file
            // stays where it is until the next read.
            var backupPath = $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_storePath, backupPath, overwrite: false);
        }
        catch
        {
            // If the backup cannot be made, loading still recovers with an empty inventory.
        }

        return Task.CompletedTask;
    }

    private static IReadOnlyList<string> NormalizeNames(IEnumerable<string> folderNames)
    {
        // A case-insensitive set keeps the first spelling seen: given "Receipts" then "receipts",
        // only "Receipts" is kept.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var folderName in folderNames)
        {
            // Names the policy rejects are dropped without notice, and the rejection reason is
            // discarded.
            if (OrganizationFolderNamePolicy.TryNormalizeCustomName(
                    folderName,
                    out var normalizedName,
                    out _))
            {
                names.Add(normalizedName);
            }
        }

        // Sorting makes the stored and returned order independent of input order.
        return names
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string CreateAccountKey(string accountId)
    {
        // Trimming and upper-casing make " Name" and "NAME" map to the same key.
        var normalizedAccountId = accountId.Trim().ToUpperInvariant();
        // The result is a 64-character upper-case hex string, and it is the only form of the
        // account ID written to disk.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedAccountId)));
    }

    private sealed class FolderStoreDocument
    {
        /// <summary>
        /// Defaults to the current version, so new documents are always written with it.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;
        public Dictionary<string, List<string>> Accounts { get; set; } = new(StringComparer.Ordinal);
    }
}
