/*
 * Remembers which accounts have already seen the first-run notice, as a set of hashed account keys
 * in one JSON file. Both public methods hold a single-entry semaphore across the read, and for
 * MarkShownAsync also the write, so a check and a mark through one instance never interleave.
 * Reads treat a missing, null, wrong-version or malformed file as an empty set, and rename
 * malformed files aside. Writes go to a temp file that is then moved over the store.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

public sealed class LocalOrganizationFirstRunNoticeStore : IOrganizationFirstRunNoticeStore
{
    private const int CurrentVersion = 1;
    private readonly string _storePath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    public LocalOrganizationFirstRunNoticeStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brightfield Works",
            "E-Mail Janitor",
            "organization-first-run-notice.json");
    }
    /// <summary>
    /// True only if the normalized, hashed id is in the stored set; a missing or unreadable store
    /// reports false, so the notice would show again.
    /// </summary>
    public async Task<bool> HasBeenShownAsync(string accountId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            return document.AccountKeys.Contains(CreateAccountKey(accountId));
        }
        finally
        {
            _gate.Release();
        }
    }
    public async Task MarkShownAsync(string accountId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // HashSet.Add returns false for an account that is already recorded, and the method
            // then returns without rewriting the file.
            if (!document.AccountKeys.Add(CreateAccountKey(accountId))) return;
            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
    private async Task<NoticeStoreDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath)) return new();
        try
        {
            await using var input = new FileStream(
                _storePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                useAsync: true);
            var document = await JsonSerializer.DeserializeAsync<NoticeStoreDocument>(
                input,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // A different version discards every recorded account, so each account would see the
            // notice once more.
            if (document is null || document.Version != CurrentVersion) return new();
            // Ensures a non-null set with ordinal comparison, whatever the deserializer produced.
            document.AccountKeys = new HashSet<string>(
                document.AccountKeys ?? new HashSet<string>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Only malformed JSON reaches here; other I/O errors propagate to the caller.
            await PreserveCorruptStoreAsync(cancellationToken).ConfigureAwait(false);
            return new();
        }
    }
    private async Task WriteDocumentAsync(NoticeStoreDocument document, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(
            Path.GetDirectoryName(_storePath) ?? throw new InvalidOperationException(
                "The Organization notice storage path is invalid."));
        // A unique temp name beside the store keeps overlapping writes from colliding and keeps
        // the final move within one folder.
        var temporaryPath = $"{_storePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                useAsync: true))
            {
                await JsonSerializer.SerializeAsync(
                    output,
                    document,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // The store is replaced only after the temp file is completely written and flushed, so
            // a failed serialization leaves the old set intact.
            File.Move(temporaryPath, _storePath, overwrite: true);
        }
        finally
        {
            // Deletes a leftover temp file after any failure; cleanup errors are swallowed so they
            // do not mask the original exception.
            try
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch { }
        }
    }
    /// <summary>
    /// Runs synchronously despite returning a Task. It checks cancellation first, which throws out
    /// of the read, then attempts the rename with a UTC timestamp suffix and ignores any failure.
    /// </summary>
    private Task PreserveCorruptStoreAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var preservedPath = $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_storePath, preservedPath, overwrite: false);
        }
        catch { }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Uses the same key derivation as the schedule store, so an account maps to the same hex key
    /// in both files.
    /// </summary>
    private static string CreateAccountKey(string accountId) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(accountId.Trim().ToUpperInvariant())));
    private sealed class NoticeStoreDocument
    {
        public int Version { get; set; } = CurrentVersion;
        public HashSet<string> AccountKeys { get; set; } = new(StringComparer.Ordinal);
    }
}
