/*
 * Saves subject-triage rules per account, each being a rule id, match terms and a destination
 * name, in one JSON file keyed by SHA-256 hashes of the account id. NormalizeRules, which applies
 * NormalizeTerms, decides what counts as a valid rule. SaveAsync applies it before writing and
 * LoadAsync applies it again to what it reads, so entries that break the limits are silently
 * dropped in both directions. Reads and writes run under the instance's gate, and writes go
 * through a temporary file moved over the store. An unparsable or other-version file raises
 * InvalidDataException instead of being treated as empty, so no save can overwrite it.
 */
using EmailJanitor.Abstractions;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Persists non-sensitive preset and custom subject-triage rules in the current user's profile. Rules include the exact
/// keywords and organization-defined destination, so the file is isolated by a deterministic hash of the account address
/// and never stores credentials or message content.
/// </summary>
public sealed class LocalOrganizationContentRuleStore : IOrganizationContentRuleStore
{
    private const int CurrentVersion = 1;
    /// <summary>
    /// Limits enforced by normalization: excess rules or terms are cut off in input order, and
    /// over-long terms or destinations are dropped.
    /// </summary>
    private const int MaximumRulesPerAccount = 100;
    private const int MaximumTermsPerRule = 12;
    private const int MaximumTermLength = 128;
    private const int MaximumDestinationLength = 64;

    private sealed class ContentRuleStoreDocument
    {
        public int Version { get; set; } = CurrentVersion;

        /// <summary>
        /// Keys are hex hashes from CreateAccountKey; each value is the account's whole rule list,
        /// replaced as a unit on save.
        /// </summary>
        public Dictionary<string, List<StoredRule>> Accounts { get; set; } =
            new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Nullable members let partial or hand-edited JSON deserialize; ToRule maps nulls to empty
    /// values that NormalizeRules then rejects.
    /// </summary>
    private sealed class StoredRule
    {
        public string? RuleId { get; set; }

        public string[]? MatchTerms { get; set; }

        public string? DestinationName { get; set; }

        public bool DestinationIsCustom { get; set; }
    }

    private readonly string _storePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalOrganizationContentRuleStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-content-rules.json");
    }

    public async Task<IReadOnlyList<OrganizationContentRule>> LoadAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            string accountKey = CreateAccountKey(accountId);
            // An unknown account yields an empty list; stored rules are normalized again, so a
            // file edited outside the app cannot return rules beyond the limits.
            return !document.Accounts.TryGetValue(accountKey, out var rules)
                ? Array.Empty<OrganizationContentRule>()
                : NormalizeRules(rules.Select(ToRule));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        string accountId,
        IReadOnlyCollection<OrganizationContentRule> rules,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(rules);

        // Normalization runs before taking the gate since it touches no shared state.
        var normalized = NormalizeRules(rules);
        if (normalized.Count > MaximumRulesPerAccount)
        {
            throw new InvalidOperationException(
                $"No more than {MaximumRulesPerAccount} content-routing rules can be stored for one account.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            string accountKey = CreateAccountKey(accountId);
            // Saving an empty or fully invalid list removes the account's entry instead of storing
            // an empty list.
            if (normalized.Count == 0)
            {
                document.Accounts.Remove(accountKey);
            }
            else
            {
                // Replaces the account's previous rules wholesale; other accounts in the document
                // are kept as read.
                document.Accounts[accountKey] = normalized.Select(ToStoredRule).ToList();
            }

            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal static IReadOnlyList<string> NormalizeTerms(IEnumerable<string> terms)
    {
        ArgumentNullException.ThrowIfNull(terms);
        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string term in terms)
        {
            // Null terms count as empty. Example: [" Invoice", "invoice", "", "Urgent"] yields
            // ["Invoice", "Urgent"]; the first spelling wins, and duplicates are compared ignoring
            // case.
            string value = (term ?? string.Empty).Trim();
            if (value.Length == 0 || value.Length > MaximumTermLength || !seen.Add(value))
            {
                continue;
            }

            normalized.Add(value);
            // Stops as soon as the twelfth distinct term is taken, so later terms are never
            // examined.
            if (normalized.Count == MaximumTermsPerRule)
            {
                break;
            }
        }

        return normalized;
    }

    private static IReadOnlyList<OrganizationContentRule> NormalizeRules(
        IEnumerable<OrganizationContentRule> rules)
    {
        var normalized = new List<OrganizationContentRule>();
        var seenRuleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            // Rule ids must parse as GUIDs and are compared in canonical "D" form, so braced and
            // plain spellings of the same GUID count as one rule and only the first is kept.
            if (rule is null
                || string.IsNullOrWhiteSpace(rule.RuleId)
                || !Guid.TryParse(rule.RuleId, out var parsedRuleId)
                || !seenRuleIds.Add(parsedRuleId.ToString("D")))
            {
                continue;
            }
            // Stored ids are rewritten to the lower-case hyphenated "D" form, however they
            // arrived.
            string ruleId = parsedRuleId.ToString("D");
            string destination = (rule.DestinationName ?? string.Empty).Trim();
            // Destinations must be 1 to 64 characters after trimming; otherwise the whole rule is
            // skipped.
            if (destination.Length == 0
                || destination.Length > MaximumDestinationLength)
            {
                continue;
            }

            // A rule whose terms all fall away during normalization is dropped.
            IReadOnlyList<string> terms = NormalizeTerms(rule.MatchTerms ?? Array.Empty<string>());
            if (terms.Count == 0)
            {
                continue;
            }

            normalized.Add(new OrganizationContentRule(
                ruleId,
                terms,
                destination,
                rule.DestinationIsCustom));
            // Rules after the hundredth valid one are discarded, keeping input order.
            if (normalized.Count == MaximumRulesPerAccount)
            {
                break;
            }
        }

        return normalized;
    }

    private async Task<ContentRuleStoreDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath))
        {
            return new ContentRuleStoreDocument();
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
            var document = await JsonSerializer.DeserializeAsync<ContentRuleStoreDocument>(
                stream,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // A null or other-version document throws instead of returning empty, so SaveAsync
            // cannot replace rules it did not understand.
            if (document is null || document.Version != CurrentVersion)
            {
                throw new InvalidDataException(
                    "Saved organization rules have an unsupported format. Restore the rules before scanning.");
            }

            // Rebuilt so the map is non-null and compares ordinally, matching the hash keys.
            document.Accounts = new Dictionary<string, List<StoredRule>>(
                document.Accounts ?? new Dictionary<string, List<StoredRule>>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException exception)
        {
            // Only JSON parse errors reach here; the file is copied aside and left in place, so
            // every later load or save throws the same way until it is restored.
            PreserveCorruptStore();
            throw new InvalidDataException(
                "Saved organization rules are damaged. Restore the rules before scanning.",
                exception);
        }
    }

    private async Task WriteDocumentAsync(
        ContentRuleStoreDocument document,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The content-rule storage path is invalid."));
        string tempPath = $"{_storePath}.{Guid.NewGuid():N}.tmp";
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
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The store changes only after the full document has been serialized and flushed to
            // the temporary file.
            File.Move(tempPath, _storePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone; this removes leftovers from a
            // failed or cancelled write and ignores any error while doing so.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { /* A corrupt temp file cannot affect the existing rule store. */ }
        }
    }

    private void PreserveCorruptStore()
    {
        try
        {
            string preservedPath =
                $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            // Copies rather than moves, so the damaged store stays in place and keeps blocking
            // saves; overwrite is false, so a second failure within the same second keeps the
            // earlier copy.
            File.Copy(_storePath, preservedPath, overwrite: false);
        }
        catch
        {
            // Preserving diagnostics is useful, but it must not overwrite the corrupt local source.
        }
    }

    private static string CreateAccountKey(string accountId)
    {
        // The id is trimmed, upper-cased, UTF-8 encoded, SHA-256 hashed and hex-encoded, so casing
        // or padding of the account id never splits its rules.
        string normalized = accountId.Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    private static OrganizationContentRule ToRule(StoredRule stored)
        => new(
            stored.RuleId ?? string.Empty,
            stored.MatchTerms ?? Array.Empty<string>(),
            stored.DestinationName ?? string.Empty,
            stored.DestinationIsCustom);

    private static StoredRule ToStoredRule(OrganizationContentRule rule)
        => new()
        {
            RuleId = rule.RuleId,
            MatchTerms = rule.MatchTerms.ToArray(),
            DestinationName = rule.DestinationName,
            DestinationIsCustom = rule.DestinationIsCustom
        };
}
