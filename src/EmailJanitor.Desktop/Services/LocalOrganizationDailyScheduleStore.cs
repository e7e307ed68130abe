/*
 * Persists per-account daily schedule settings in one JSON file, keyed by a hash of the account id
 * rather than the id itself. LoadAsync and SaveAsync each hold a single-entry semaphore for the
 * whole read, or read-modify-write, cycle, so concurrent saves through one instance cannot drop
 * each other's entries. ReadAsync turns a missing, null, wrong-version or unparsable file into an
 * empty document, and moves an unparsable file aside first. WriteAsync writes a temp file and then
 * moves it over the store. Times are stored as minutes after midnight, and dates as yyyy-MM-dd
 * text.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

public sealed class LocalOrganizationDailyScheduleStore : IOrganizationDailyScheduleStore
{
    /// <summary>
    /// Documents with any other Version are discarded on read, so changing this value resets every
    /// stored schedule to the defaults.
    /// </summary>
    private const int CurrentVersion = 1;
    private readonly string _storePath;
    /// <summary>
    /// Serializes loads and saves within this instance only; separate instances or processes that
    /// share the file are not coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// A null path falls back to a fixed file under the user's local application data folder; any
    /// other value is used as given.
    /// </summary>
    public LocalOrganizationDailyScheduleStore(string? storePath = null) => _storePath = storePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Brightfield Works",
        "E-Mail Janitor",
        "organization-daily-schedule.json");
    public OrganizationDailyScheduleSettings DefaultSettings => OrganizationDailyScheduleSettings.Default;
    /// <summary>
    /// Returns DefaultSettings when the account has no entry; otherwise it repairs out-of-range
    /// minutes and unreadable dates field by field instead of rejecting the whole entry.
    /// </summary>
    public async Task<OrganizationDailyScheduleSettings> LoadAsync(string accountId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            if (!document.Accounts.TryGetValue(CreateAccountKey(accountId), out var entry) || entry is null)
                return DefaultSettings;
            // Minutes must name a minute within one day: 0 is 00:00 and 1439 is 23:59. A stored
            // 1440 or -5 falls back to the default time; for example, a default of 07:30 gives
            // 7*60+30 = 450.
            var minutes = entry.Minutes is >= 0 and <= 1439
                ? entry.Minutes
                : (DefaultSettings.Time.Hour * 60) + DefaultSettings.Time.Minute;
            DateOnly? lastDate = null;
            // A blank or malformed date yields a null LastAttemptLocalDate rather than an error.
            if (!string.IsNullOrWhiteSpace(entry.LastAttemptLocalDate)
                && DateOnly.TryParseExact(entry.LastAttemptLocalDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                lastDate = parsedDate;
            return new OrganizationDailyScheduleSettings(
                entry.Enabled,
                TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(minutes)),
                entry.AllowWhileClosed,
                lastDate);
        }
        finally
        {
            _gate.Release();
        }
    }
    /// <summary>
    /// Reads the current document, replaces or adds only this account's entry and writes the whole
    /// document back, all under the gate, so other accounts' entries survive.
    /// </summary>
    public async Task SaveAsync(
        string accountId,
        OrganizationDailyScheduleSettings settings,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(settings);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            document.Accounts[CreateAccountKey(accountId)] = new ScheduleEntry
            {
                Enabled = settings.Enabled,
                Minutes = (settings.Time.Hour * 60) + settings.Time.Minute,
                AllowWhileClosed = settings.AllowWhileClosed,
                LastAttemptLocalDate = settings.LastAttemptLocalDate?.ToString(
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture)
            };
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
    private async Task<ScheduleDocument> ReadAsync(CancellationToken cancellationToken)
    {
        // A missing file is the normal first-run state and yields an empty current-version
        // document.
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
            var loaded = await JsonSerializer.DeserializeAsync<ScheduleDocument>(
                input,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // Null JSON or another version yields an empty document; the old file stays on disk
            // until the next save replaces it.
            if (loaded is null || loaded.Version != CurrentVersion) return new();
            // Guarantees an ordinal-comparing, non-null dictionary whatever the deserializer
            // produced, so callers can index it without null checks.
            loaded.Accounts = new Dictionary<string, ScheduleEntry>(
                loaded.Accounts ?? new Dictionary<string, ScheduleEntry>(),
                StringComparer.Ordinal);
            return loaded;
        }
        catch (JsonException)
        {
            // Only malformed JSON is handled here. The bad file is renamed aside so the next save
            // does not overwrite it, and loading continues with an empty document.
            PreserveCorruptStore();
            return new();
        }
    }
    private async Task WriteAsync(ScheduleDocument document, CancellationToken cancellationToken)
    {
        // Creates the folder on first save; a path whose directory name is null is rejected before
        // any file is touched.
        Directory.CreateDirectory(
            Path.GetDirectoryName(_storePath) ?? throw new InvalidOperationException(
                "The Daily schedule storage path is invalid."));
        // A unique temp name in the same folder keeps the later move within one directory and
        // avoids clashes between overlapping writes.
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
            // The store is replaced only after the temp file is fully written and flushed, so a
            // failure during serialization leaves the previous file intact.
            File.Move(temporaryPath, _storePath, overwrite: true);
        }
        finally
        {
            // Removes the temp file if serialization, flush or move failed; cleanup errors are
            // swallowed so they do not replace the original exception.
            try
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch { }
        }
    }
    /// <summary>
    /// Renames the unreadable store with a UTC timestamp suffix at one-second resolution, and
    /// ignores any failure to do so.
    /// </summary>
    private void PreserveCorruptStore()
    {
        try
        {
            if (File.Exists(_storePath))
                File.Move(
                    _storePath,
                    $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}",
                    overwrite: false);
        }
        catch { }
    }
    private static string CreateAccountKey(string accountId) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(accountId.Trim().ToUpperInvariant())));
    private sealed class ScheduleDocument
    {
        public int Version { get; set; } = CurrentVersion;
        public Dictionary<string, ScheduleEntry> Accounts { get; set; } = new(StringComparer.Ordinal);
    }
    private sealed class ScheduleEntry
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Used when a stored entry lacks Minutes: 540 minutes is 09:00.
        /// </summary>
        public int Minutes { get; set; } = 540;
        public bool AllowWhileClosed { get; set; }
        public string? LastAttemptLocalDate { get; set; }
    }
}
