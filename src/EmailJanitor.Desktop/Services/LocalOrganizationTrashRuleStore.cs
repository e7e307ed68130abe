/*
 * Keeps learned Trash rules for several accounts in one local JSON file, keyed by a SHA-256 hash
 * of each normalized account id instead of the id itself. LoadAsync and ApplyAsync each hold the
 * instance's semaphore across a whole read, or read-modify-write, so calls on one instance never
 * interleave. Reads treat a missing, version-mismatched or unparsable file as an empty document,
 * and move an unparsable one aside first. Writes go to a temporary file that replaces the store
 * only after it is fully serialized.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

public sealed class LocalOrganizationTrashRuleStore : IOrganizationTrashRuleStore
{
    private const int CurrentVersion = 1;
    /// <summary>
    /// Checked after removals and additions are applied, and exceeding it throws before anything is
    /// written, so the file keeps its previous rules; for example, 4,999 stored rules plus two new
    /// distinct ones give 5,001 and fail.
    /// </summary>
    private const int MaximumRulesPerAccount = 5_000;

    private readonly string _storePath;
    /// <summary>
    /// Single-slot semaphore guarding the file within this instance; each public method releases it
    /// in a finally block, including when a read or write throws.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalOrganizationTrashRuleStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-trash-rules.json");
    }

    public async Task<IReadOnlySet<OrganizationTrashRule>> LoadAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);
            // Stored rules are normalized again on load, so entries edited on disk into an invalid
            // shape are dropped and fingerprints come back uppercase.
            return document.Accounts.TryGetValue(accountKey, out var rules)
                ? NormalizeRules(rules).ToHashSet()
                : new HashSet<OrganizationTrashRule>();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ApplyAsync(
        string accountId,
        IReadOnlyCollection<OrganizationTrashRule> addRules,
        IReadOnlyCollection<OrganizationTrashRule> removeRules,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(addRules);
        ArgumentNullException.ThrowIfNull(removeRules);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);
            // Removals run before additions, so a rule present in both lists ends up stored;
            // normalizing the inputs first lets a lowercase fingerprint match its stored uppercase
            // form.
            var rules = document.Accounts.TryGetValue(accountKey, out var existing)
                ? NormalizeRules(existing).ToHashSet()
                : new HashSet<OrganizationTrashRule>();
            foreach (var rule in NormalizeRules(removeRules))
            {
                rules.Remove(rule);
            }

            foreach (var rule in NormalizeRules(addRules))
            {
                rules.Add(rule);
            }

            if (rules.Count > MaximumRulesPerAccount)
            {
                throw new InvalidOperationException(
                    $"No more than {MaximumRulesPerAccount} learned Trash rules can be stored for one account.");
            }

            // An account whose last rule is removed loses its key entirely instead of keeping an
            // empty list.
            if (rules.Count == 0)
            {
                document.Accounts.Remove(accountKey);
            }
            else
            {
                // Sorting by message type, then by ordinal fingerprint, writes the same rule set
                // in the same order regardless of the order rules were added.
                document.Accounts[accountKey] = rules
                    .OrderBy(rule => rule.MessageType)
                    .ThenBy(rule => rule.SenderFingerprint, StringComparer.Ordinal)
                    .ToList();
            }

            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<TrashRuleStoreDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath))
        {
            return new TrashRuleStoreDocument();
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
            var document = await JsonSerializer.DeserializeAsync<TrashRuleStoreDocument>(
                stream,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // A JSON literal null or any version other than 1 yields an empty document; the next
            // ApplyAsync then overwrites the file with version 1 content holding only that call's
            // account.
            if (document?.Version != CurrentVersion)
            {
                return new TrashRuleStoreDocument();
            }

            // Rebuilds the map with the ordinal comparer and replaces an Accounts value of null
            // from the JSON with an empty map, so later lookups never see null.
            document.Accounts = new Dictionary<string, List<OrganizationTrashRule>>(
                document.Accounts ?? new Dictionary<string, List<OrganizationTrashRule>>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Only malformed JSON leads to the backup; other exceptions from opening or reading
            // the file propagate to the caller.
            await PreserveCorruptStoreAsync(cancellationToken).ConfigureAwait(false);
            return new TrashRuleStoreDocument();
        }
    }

    private async Task WriteDocumentAsync(
        TrashRuleStoreDocument document,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The learned Trash-rule storage path is invalid."));

        // The GUID in N format makes the temp name unique beside the store, and CreateNew fails
        // instead of reusing an existing file.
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

            // The store is replaced only after the temp stream has been flushed and closed, so a
            // cancelled or failed serialization leaves the previous store file untouched.
            File.Move(tempPath, _storePath, overwrite: true);
        }
        finally
        {
            // Cleanup runs on both paths; after a successful move the temp path no longer exists,
            // so deletion matters only when writing or moving failed.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // The canonical store is already consistent if removal fails.
            }
        }
    }

    private Task PreserveCorruptStoreAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The 14-digit UTC timestamp has one-second resolution; if a backup with that name
            // already exists the move throws, is swallowed, and the corrupt file stays in place
            // until the next write overwrites it.
            var backupPath = $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_storePath, backupPath, overwrite: false);
        }
        catch
        {
            // Preserve startup availability; the next valid load/apply recreates local preferences.
        }

        return Task.CompletedTask;
    }

    private static IEnumerable<OrganizationTrashRule> NormalizeRules(
        IEnumerable<OrganizationTrashRule> rules)
    {
        foreach (var rule in rules)
        {
            // Invalid rules are skipped rather than rejected: null entries, blank fingerprints,
            // fingerprints whose length is not 64, and message types outside the enum's defined
            // values.
            if (rule is null ||
                string.IsNullOrWhiteSpace(rule.SenderFingerprint) ||
                rule.SenderFingerprint.Length != 64 ||
                !Enum.IsDefined(rule.MessageType))
            {
                continue;
            }

            // Trimming and uppercasing make a lowercase hex fingerprint and its uppercase form the
            // same value, so they collapse to one entry in the rule set.
            yield return new OrganizationTrashRule(
                rule.SenderFingerprint.Trim().ToUpperInvariant(),
                rule.MessageType);
        }
    }

    private static string CreateAccountKey(string accountId)
    {
        // "  User  " and "USER" normalize to the same text and so to the same key, which is the 64
        // uppercase hex characters of the SHA-256 of that text's UTF-8 bytes.
        var normalized = accountId.Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    private sealed class TrashRuleStoreDocument
    {
        /// <summary>
        /// Initialized to the current version so newly created documents are written as version 1,
        /// which ReadDocumentAsync checks on the next load.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;

        public Dictionary<string, List<OrganizationTrashRule>> Accounts { get; set; } =
            new(StringComparer.Ordinal);
    }
}
