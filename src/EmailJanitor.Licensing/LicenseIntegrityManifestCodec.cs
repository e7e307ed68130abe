/*
 * Reads and writes a signed JSON manifest of one to 32 file names, each with its SHA-256 hash.
 * Both directions pass entries through NormalizeEntries and build the same canonical text with
 * CreateCanonicalPayload, which is HMAC-signed through
 * LicenseProofVerifier.ComputeIntegritySignature. The writer stores the tag in Base64, and the
 * reader recomputes it from the parsed fields and compares the two. Any change to normalization or
 * to the payload layout therefore stops every previously written manifest from verifying.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Licensing;

public static class LicenseIntegrityManifestCodec
{
    private const int SchemaVersion = 1;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Returns false without throwing on empty text, malformed JSON, a wrong schema, a missing
    /// timestamp, zero or more than 32 files, a bad entry, undecodable Base64 or a signature
    /// mismatch. In each of those cases manifest holds MinValue and an empty list.
    /// </summary>
    public static bool TryReadSignedDocument(string document, out LicenseIntegrityManifest manifest)
    {
        manifest = new LicenseIntegrityManifest(DateTimeOffset.MinValue, []);
        if (string.IsNullOrWhiteSpace(document))
        {
            return false;
        }

        IntegrityDocument? root;
        try
        {
            root = JsonSerializer.Deserialize<IntegrityDocument>(document, SerializerOptions);
        }
        catch (JsonException)
        {
            return false;
        }

        if (root is null ||
            root.SchemaVersion != SchemaVersion ||
            root.GeneratedAtUtc == default ||
            root.Files is null ||
            root.Files.Count is 0 or > 32 ||
            string.IsNullOrWhiteSpace(root.Signature))
        {
            return false;
        }

        // Null names or hashes become empty strings, so NormalizeEntries rejects them instead of
        // throwing. The count was checked above and normalization drops no entry, so the count is
        // still between 1 and 32.
        var entries = NormalizeEntries(root.Files.Select(file => new LicenseIntegrityEntry(file.FileName ?? string.Empty, file.Sha256 ?? string.Empty)));
        if (entries is null)
        {
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(root.Signature);
        }
        catch (FormatException)
        {
            return false;
        }

        // The tag covers the normalized entries rather than the raw JSON text, so hashes that
        // differ only in letter case or separators still verify.
        var expected = LicenseProofVerifier.ComputeIntegritySignature(CreateCanonicalPayload(root.GeneratedAtUtc, entries));
        try
        {
            // A tag of the wrong length fails at once. Otherwise FixedTimeEquals compares the
            // bytes in time that does not depend on where they differ, and the finally block wipes
            // both buffers on every path.
            if (signature.Length != expected.Length ||
                !CryptographicOperations.FixedTimeEquals(signature, expected))
            {
                return false;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signature);
            CryptographicOperations.ZeroMemory(expected);
        }

        manifest = new LicenseIntegrityManifest(root.GeneratedAtUtc.ToUniversalTime(), entries);
        return true;
    }

    internal static string CreateSignedDocument(
        DateTimeOffset generatedAtUtc,
        IEnumerable<LicenseIntegrityEntry> files)
    {
        // Invalid input throws ArgumentException here, where the reader returns false. The same
        // 1..32 limit is checked after normalization.
        var entries = NormalizeEntries(files) ?? throw new ArgumentException("The integrity manifest contains invalid files or hashes.", nameof(files));
        if (entries.Count is 0 or > 32)
        {
            throw new ArgumentException("The integrity manifest must contain between one and 32 files.", nameof(files));
        }

        // The time is signed in UTC, so the offset of generatedAtUtc does not change the tag.
        var signature = LicenseProofVerifier.ComputeIntegritySignature(
            CreateCanonicalPayload(generatedAtUtc, entries));
        try
        {
            return JsonSerializer.Serialize(
                new IntegrityDocument
                {
                    SchemaVersion = SchemaVersion,
                    GeneratedAtUtc = generatedAtUtc.ToUniversalTime(),
                    Files = entries.Select(
                            entry => new IntegrityEntryDocument
                            {
                                FileName = entry.FileName,
                                Sha256 = entry.Sha256
                            })
                        .ToList(),
                    Signature = Convert.ToBase64String(signature)
                },
                SerializerOptions);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    /// <summary>
    /// Trims each name, keeps only its last path segment, normalizes each hash and sorts by name
    /// ignoring case. Returns null if any name is empty, any hash is not exactly 64 hex digits, or
    /// two names match ignoring case. For example, "bin/App.dll" and "APP.DLL" both reduce to the
    /// same name and are rejected as duplicates.
    /// </summary>
    private static IReadOnlyList<LicenseIntegrityEntry>? NormalizeEntries(IEnumerable<LicenseIntegrityEntry> source)
    {
        var entries = source
            .Select(entry => new LicenseIntegrityEntry(
                Path.GetFileName(entry.FileName?.Trim() ?? string.Empty),
                NormalizeHash(entry.Sha256)))
            .OrderBy(entry => entry.FileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (entries.Any(entry => string.IsNullOrWhiteSpace(entry.FileName) || entry.Sha256.Length != 64) ||
            entries.Select(entry => entry.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != entries.Length)
        {
            return null;
        }

        return entries;
    }

    /// <summary>
    /// Writes one line with the schema version and one with the UTC time in round-trip "O" format.
    /// Each entry then adds a "NAME|HASH" line with the name uppercased, for example "APP.DLL|"
    /// followed by 64 uppercase hex digits. Entries are sorted again here, so the bytes do not
    /// depend on the caller's order.
    /// </summary>
    private static byte[] CreateCanonicalPayload(DateTimeOffset generatedAtUtc, IEnumerable<LicenseIntegrityEntry> entries)
    {
        var builder = new StringBuilder();
        builder.Append(SchemaVersion).Append('\n');
        builder.Append(generatedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        foreach (var entry in entries.OrderBy(item => item.FileName, StringComparer.OrdinalIgnoreCase))
        {
            builder.Append(entry.FileName.ToUpperInvariant()).Append('|').Append(entry.Sha256).Append('\n');
        }

        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    /// <summary>
    /// Keeps only hex digits and uppercases them, so "ab:cd" becomes "ABCD". Null or whitespace
    /// gives an empty string, which fails the 64-digit check.
    /// </summary>
    private static string NormalizeHash(string value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    private sealed class IntegrityDocument
    {
        public int SchemaVersion { get; set; }
        public DateTimeOffset GeneratedAtUtc { get; set; }
        public List<IntegrityEntryDocument>? Files { get; set; }
        public string? Signature { get; set; }
    }

    private sealed class IntegrityEntryDocument
    {
        public string? FileName { get; set; }
        public string? Sha256 { get; set; }
    }
}
