/*
 * Remembers, per account, the Daily-slot cutoff as a minute of the day in a JSON map keyed by
 * SHA-256 hashes of the account id. LoadAsync falls back to DefaultCutoff whenever no usable
 * minute is stored. SaveAsync reads the whole map, sets one entry and writes it back through a
 * temporary file moved over the store. Both hold the instance's gate for the full read or
 * read-modify-write. A file that is missing, of another version or not valid JSON is treated as
 * empty, the last case after the file has been renamed aside.
 */
using EmailJanitor.Abstractions;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Persists non-sensitive Daily-slot cutoff preferences in the current-user profile. Values contain only an account
/// hash and minute-of-day; credentials and message content are never stored in this file.
/// </summary>
public sealed class LocalOrganizationDailyCutoffStore : IOrganizationDailyCutoffStore
{
    private const int CurrentVersion = 1;

    private sealed class CutoffDocument
    {
        public int Version { get; set; } = CurrentVersion;

        /// <summary>
        /// Maps an account hash to minutes since midnight, 0 to 1439.
        /// </summary>
        public Dictionary<string, int> Accounts { get; set; } =
            new(StringComparer.Ordinal);
    }

    private readonly string _storePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalOrganizationDailyCutoffStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-daily-cutoff.json");
    }

    /// <summary>
    /// Delegates to OrganizationScanOptions so the fallback matches its Daily default.
    /// </summary>
    public TimeOnly DefaultCutoff => OrganizationScanOptions.DefaultDailyCutoff;

    public async Task<TimeOnly> LoadAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            string accountKey = CreateAccountKey(accountId);
            // Falls back to the default for an unknown account and for any stored minute outside 0
            // to 1439, so a hand-edited value cannot make the TimeOnly conversion throw. Example:
            // 1050 becomes 17:30.
            return !document.Accounts.TryGetValue(accountKey, out int storedMinute)
                || storedMinute is < 0 or > 1439
                ? DefaultCutoff
                : TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(storedMinute));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        string accountId,
        TimeOnly cutoff,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Seconds and smaller units are dropped: 17:30:45 is stored as 17 * 60 + 30 = 1050.
            document.Accounts[CreateAccountKey(accountId)] = cutoff.Hour * 60 + cutoff.Minute;
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<CutoffDocument> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath))
        {
            return new CutoffDocument();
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
            var document = await JsonSerializer.DeserializeAsync<CutoffDocument>(
                stream,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // Another version is treated as empty, so the next save writes a file holding only the
            // entries saved from then on.
            if (document is null || document.Version != CurrentVersion)
            {
                return new CutoffDocument();
            }

            // Rebuilt so the map is non-null and compares ordinally, matching the hash keys.
            document.Accounts = new Dictionary<string, int>(
                document.Accounts ?? new Dictionary<string, int>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Only JSON parse errors reach here; I/O errors from opening or reading propagate to
            // the caller.
            PreserveCorruptStore();
            return new CutoffDocument();
        }
    }

    private async Task WriteAsync(CutoffDocument document, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The Daily cutoff storage path is invalid."));
        string tempPath =
            $"{_storePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew on a GUID-named path never reuses an existing file.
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
                // Writes out buffered bytes before the stream closes and the temporary file is
                // moved over the store.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The preference file changes only after the full document has been written; an
            // earlier failure or cancellation leaves it as it was.
            File.Move(tempPath, _storePath, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { /* Temporary cleanup failure cannot modify the saved preference file. */ }
        }
    }

    private void PreserveCorruptStore()
    {
        try
        {
            if (File.Exists(_storePath))
            {
                // Moving the damaged file away lets the next save create a new store; overwrite is
                // false, so a name clash within the same second leaves the damaged file where it
                // is.
                File.Move(
                    _storePath,
                    $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}",
                    overwrite: false);
            }
        }
        catch
        {
            // The next successful scan preference save will create a fresh file.
        }
    }

    private static string CreateAccountKey(string accountId)
    {
        string normalized = accountId.Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }
}
