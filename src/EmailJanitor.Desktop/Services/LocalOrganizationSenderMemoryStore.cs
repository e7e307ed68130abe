/*
 * Keeps per-account message-routing memories in one JSON file on local disk, with each account
 * keyed by a SHA-256 hex hash of its trimmed, upper-cased id. Both public operations hold one
 * semaphore while they read the whole document. ApplyAsync then merges its changes and writes the
 * document back through a temporary file that replaces the store. Rules are normalized on every
 * load and every write, and when a memory key repeats, the later entry wins. A file with a
 * different version, or JSON that cannot be parsed, is renamed aside with a UTC timestamp and
 * treated as an empty store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

public sealed class LocalOrganizationSenderMemoryStore : IOrganizationSenderMemoryStore {
    /// <summary>
    /// ReadDocumentAsync moves aside any document whose Version differs from this value instead of
    /// migrating it. Raising the value therefore takes all existing memories out of the active
    /// store.
    /// </summary>
    private const int CurrentVersion = 3;
    /// <summary>
    /// ApplyAsync checks this limit only after merging removals and upserts. A batch that removes
    /// as many keys as it adds can therefore succeed at the cap.
    /// </summary>
    private const int MaximumRulesPerAccount = 5_000;

    private readonly string _storePath;
    /// <summary>
    /// Single-permit gate that serializes reads and read-modify-write cycles on this instance only.
    /// It does not coordinate with other instances or processes that use the same path.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// When storePath is null, the store uses a fixed file under the local application data folder.
    /// </summary>
    public LocalOrganizationSenderMemoryStore(string? storePath = null) {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-sender-memory.json");
    }

    /// <summary>
    /// Returns the account's memories keyed by memory key, or an empty ordinal dictionary when the
    /// account has no entry. Loading can rename the file aside if it is corrupt or has another
    /// version.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, OrganizationSenderMemory>> LoadAsync(string accountId, CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);
            if (!document.Accounts.TryGetValue(accountKey, out var rules))
                return new Dictionary<string, OrganizationSenderMemory>(StringComparer.Ordinal);
            // Stored lists are normalized again because the file content is not assumed canonical.
            // Invalid rules drop out, and for a repeated key the later entry is kept.
            return NormalizeRules(rules)
                .GroupBy(rule => rule.MemoryKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        }
        finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removals are applied before upserts, so a key that appears in both sets ends up stored with
    /// the upserted value.
    /// </summary>
    public async Task ApplyAsync(
        string accountId,
        IReadOnlyCollection<OrganizationSenderMemory> upserts,
        IReadOnlyCollection<string> removeMemoryKeys,
        CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(upserts);
        ArgumentNullException.ThrowIfNull(removeMemoryKeys);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);
            var existing = document.Accounts.TryGetValue(accountKey, out var rules)
                ? NormalizeRules(rules).GroupBy(rule => rule.MemoryKey, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal)
                : new Dictionary<string, OrganizationSenderMemory>(StringComparer.Ordinal);

            foreach (var key in NormalizeMemoryKeys(removeMemoryKeys))
                existing.Remove(key);

            foreach (var rule in NormalizeRules(upserts))
                existing[rule.MemoryKey] = rule;

            // The exception is thrown before any write, so the file on disk stays unchanged.
            if (existing.Count > MaximumRulesPerAccount)
                throw new InvalidOperationException($"No more than {MaximumRulesPerAccount} message-pattern memories can be stored for one account.");

            // When nothing remains, the account entry is removed entirely rather than stored as an
            // empty list.
            if (existing.Count == 0) {
                document.Accounts.Remove(accountKey);
            }
            else {
                // Sorting ordinally by memory key means the same set of rules always serializes in
                // the same order.
                document.Accounts[accountKey] = existing.Values
                    .OrderBy(rule => rule.MemoryKey, StringComparer.Ordinal)
                    .ToList();
            }
            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns a new empty document when the file is missing, deserializes to null, has another
    /// version, or is not valid JSON. Other I/O errors propagate to the caller.
    /// </summary>
    private async Task<SenderMemoryStoreDocument> ReadDocumentAsync(CancellationToken cancellationToken) {
        if (!File.Exists(_storePath))
            return new SenderMemoryStoreDocument();

        try {
            SenderMemoryStoreDocument? document;
            await using (var stream = new FileStream(_storePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true)) {
                document = await JsonSerializer.DeserializeAsync<SenderMemoryStoreDocument>(stream, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            if (document is null)
                return new SenderMemoryStoreDocument();
            if (document.Version != CurrentVersion) {
                await PreserveLegacyStoreAsync(document.Version, cancellationToken).ConfigureAwait(false);
                return new SenderMemoryStoreDocument();
            }
            // A missing Accounts map is replaced with an empty one, and the loaded map is copied
            // into an explicitly ordinal dictionary.
            document.Accounts = document.Accounts is null
                ? new Dictionary<string, List<OrganizationSenderMemory>>(StringComparer.Ordinal)
                : new Dictionary<string, List<OrganizationSenderMemory>>(document.Accounts, StringComparer.Ordinal);
            return document;
        }
        catch (JsonException) {
            await PreserveCorruptStoreAsync(cancellationToken).ConfigureAwait(false);
            return new SenderMemoryStoreDocument();
        }
    }

    /// <summary>
    /// Serializes to a uniquely named temporary file next to the store and then moves it over the
    /// store. If serialization fails, the previous file is left in place.
    /// </summary>
    private async Task WriteDocumentAsync(SenderMemoryStoreDocument document, CancellationToken cancellationToken) {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath) ?? throw new InvalidOperationException("The sender-memory storage path is invalid."));
        var tempPath = $"{_storePath}.{Guid.NewGuid():N}.tmp";
        try {
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true)) {
                await JsonSerializer.SerializeAsync(stream, document, cancellationToken: cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            File.Move(tempPath, _storePath, overwrite: true);
        }
        finally {
            // After a successful move the temporary file no longer exists. The cleanup only
            // matters on failure, and any error it raises is ignored.
            try {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch {
            }
        }
    }

    /// <summary>
    /// Renames the unreadable file with a UTC timestamp suffix so the next write cannot overwrite
    /// it. If the rename fails, the error is ignored, and the next write replaces the corrupt file.
    /// The method runs synchronously and returns a completed task.
    /// </summary>
    private Task PreserveCorruptStoreAsync(CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        try {
            var backupPath = $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_storePath, backupPath, overwrite: false);
        }
        catch {
        }

        return Task.CompletedTask;
    }

    private Task PreserveLegacyStoreAsync(int legacyVersion, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        try {
            // A negative version is clamped to 0, so a version of -2 produces ".legacy-v0-"
            // followed by the timestamp. Version 2 produces ".legacy-v2-" followed by the
            // timestamp.
            var safeVersion = Math.Max(0, legacyVersion);
            var backupPath = $"{_storePath}.legacy-v{safeVersion}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_storePath, backupPath, overwrite: false);
        }
        catch {
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Lazily yields canonical copies: fingerprints are trimmed and upper-cased, null becomes
    /// empty, and only the destination field that matches the kind is kept. It skips null rules,
    /// SystemFolder rules without a folder, custom names the folder policy rejects, unknown kinds,
    /// and candidates whose IsValid is false.
    /// </summary>
    private static IEnumerable<OrganizationSenderMemory> NormalizeRules(IEnumerable<OrganizationSenderMemory> rules) {
        foreach (var rule in rules) {
            if (rule is null)
                continue;
            var sender = rule.SenderFingerprint?.Trim().ToUpperInvariant() ?? string.Empty;
            var subject = rule.SubjectPatternFingerprint?.Trim().ToUpperInvariant() ?? string.Empty;
            var candidate = rule.DestinationKind switch {
                OrganizationSenderMemoryDestinationKind.SystemFolder when rule.SystemFolder is not null
                    => new OrganizationSenderMemory(sender, subject, OrganizationSenderMemoryDestinationKind.SystemFolder, rule.SystemFolder, null),
                OrganizationSenderMemoryDestinationKind.Trash
                    => new OrganizationSenderMemory(sender, subject, OrganizationSenderMemoryDestinationKind.Trash, null, null),
                OrganizationSenderMemoryDestinationKind.CustomFolder
                    when OrganizationFolderNamePolicy.TryNormalizeCustomName(rule.CustomFolderName, out var customName, out _)
                    => new OrganizationSenderMemory(sender, subject, OrganizationSenderMemoryDestinationKind.CustomFolder, null, customName),
                _ => null
            };
            if (candidate?.IsValid == true) {
                // Retain review evidence and sender-created address facts through persistence so that a
                // restarted application cannot weaken an approved message-class rule into an observe-only rule.
                yield return candidate with {
                    ExactFrom = rule.ExactFrom,
                    SubjectFragment = rule.SubjectFragment,
                    ApprovedIntent = rule.ApprovedIntent,
                    ClassifierVersion = rule.ClassifierVersion,
                    MixedAddress = rule.MixedAddress
                };
            }
        }
    }

    /// <summary>
    /// Keys are trimmed and upper-cased the same way the fingerprints are. Keys that fail
    /// IsMemoryKeyValid are skipped silently rather than reported.
    /// </summary>
    private static IEnumerable<string> NormalizeMemoryKeys(IEnumerable<string> memoryKeys) {
        foreach (var key in memoryKeys) {
            var normalized = key?.Trim().ToUpperInvariant() ?? string.Empty;
            if (OrganizationSenderMemory.IsMemoryKeyValid(normalized))
                yield return normalized;
        }
    }

    /// <summary>
    /// Account ids that differ only in case or surrounding whitespace map to the same key. The file
    /// stores the hash instead of the raw id.
    /// </summary>
    private static string CreateAccountKey(string accountId) {
        var normalized = accountId.Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    /// <summary>
    /// Version defaults to CurrentVersion, so a newly created document is always written in the
    /// current format.
    /// </summary>
    private sealed class SenderMemoryStoreDocument {
        public int Version { get; set; } = CurrentVersion;
        public Dictionary<string, List<OrganizationSenderMemory>> Accounts { get; set; } = new(StringComparer.Ordinal);
    }
}
