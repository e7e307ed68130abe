/*
 * Holds a signed list of revoked license fingerprints. The snapshot record answers whether a
 * fingerprint is revoked and whether the list is still current. The codec writes the list by
 * normalizing, validating and sorting entries, HMAC-signing a canonical text with the revocation
 * key and serializing to JSON. It reads by deserializing, validating each entry, rebuilding the
 * same canonical bytes and comparing tags in fixed time. Reader and writer share the normalization
 * helpers, because any difference between them would make every signature fail.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Licensing;

/// <summary>
/// After codec normalization, Fingerprint holds 12 uppercase hex digits and ReasonCode holds up to
/// 40 uppercase letters, digits, hyphens or underscores.
/// </summary>
public sealed record RevokedLicenseFingerprint(
    string Fingerprint,
    DateOnly RevokedOn,
    string ReasonCode);

public sealed record LicenseRevocationListSnapshot(
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset RefreshAfterUtc,
    IReadOnlyList<RevokedLicenseFingerprint> RevokedFingerprints)
{
    /// <summary>
    /// Inclusive: the list still counts as current at exactly RefreshAfterUtc.
    /// </summary>
    public bool IsCurrent(DateTimeOffset nowUtc)
        => nowUtc <= RefreshAfterUtc;

    /// <summary>
    /// Normalizes the query the same way the codec normalizes stored fingerprints, so
    /// "ab:cd:ef:01:23:45" matches a stored "ABCDEF012345". Null or whitespace is never reported as
    /// revoked.
    /// </summary>
    public bool IsRevoked(string fingerprint)
        => !string.IsNullOrWhiteSpace(fingerprint) &&
           RevokedFingerprints.Any(entry => string.Equals(
               entry.Fingerprint,
               NormalizeFingerprint(fingerprint),
               StringComparison.Ordinal));

    private static string NormalizeFingerprint(string value)
        => new(value.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
}

public static class LicenseRevocationListCodec
{
    private const int SchemaVersion = 1;
    /// <summary>
    /// Checked on both read and write. An empty list is allowed, unlike the integrity manifest.
    /// </summary>
    private const int MaximumEntries = 100000;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Returns false without throwing on any structural, entry or signature failure, leaving
    /// snapshot with MinValue times and no entries. A single bad or duplicate entry rejects the
    /// whole list; it is not skipped.
    /// </summary>
    public static bool TryReadSignedDocument(string document, out LicenseRevocationListSnapshot snapshot)
    {
        snapshot = new LicenseRevocationListSnapshot(DateTimeOffset.MinValue, DateTimeOffset.MinValue, []);
        if (string.IsNullOrWhiteSpace(document))
        {
            return false;
        }

        RevocationDocument? root;
        try
        {
            root = JsonSerializer.Deserialize<RevocationDocument>(document, SerializerOptions);
        }
        catch (JsonException)
        {
            return false;
        }

        // DateTimeOffset compares UTC instants, so a refresh time earlier than the issue time is
        // rejected whatever offsets the two values carry.
        if (root is null ||
            root.SchemaVersion != SchemaVersion ||
            root.IssuedAtUtc == default ||
            root.RefreshAfterUtc < root.IssuedAtUtc ||
            root.Revoked is null ||
            root.Revoked.Count > MaximumEntries ||
            string.IsNullOrWhiteSpace(root.Signature))
        {
            return false;
        }

        var revoked = new List<RevokedLicenseFingerprint>(root.Revoked.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in root.Revoked)
        {
            var fingerprint = NormalizeFingerprint(entry.Fingerprint);
            var reason = NormalizeReasonCode(entry.ReasonCode);
            // A fingerprint must be exactly 12 hex digits after normalization, and a reason must
            // keep at least one allowed character. The seen set catches duplicates that only
            // appear after normalization, such as "abcdef012345" and "ABCDEF012345".
            if (fingerprint.Length != 12 || reason.Length == 0 || !seen.Add(fingerprint))
            {
                return false;
            }

            revoked.Add(new RevokedLicenseFingerprint(fingerprint, entry.RevokedOn, reason));
        }

        // Sorting gives the snapshot the same ordinal order the writer signs and stores.
        revoked.Sort((left, right) => string.CompareOrdinal(left.Fingerprint, right.Fingerprint));

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(root.Signature);
        }
        catch (FormatException)
        {
            return false;
        }

        // The tag is rebuilt from the normalized entries and both timestamps, so editing any date,
        // reason or fingerprint in the JSON breaks verification.
        var expected = LicenseProofVerifier.ComputeRevocationSignature(
            CreateCanonicalPayload(root.IssuedAtUtc, root.RefreshAfterUtc, revoked));
        try
        {
            // A length mismatch fails at once, and FixedTimeEquals compares without exiting early.
            // The finally block wipes both buffers on every path.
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

        snapshot = new LicenseRevocationListSnapshot(
            root.IssuedAtUtc.ToUniversalTime(),
            root.RefreshAfterUtc.ToUniversalTime(),
            revoked);
        return true;
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException when the refresh time precedes the issue time. Throws
    /// ArgumentException for more than 100000 entries, a fingerprint that is not 12 hex digits
    /// after normalization, an empty reason or a duplicate. Otherwise it returns indented JSON that
    /// carries the Base64 tag.
    /// </summary>
    internal static string CreateSignedDocument(
        DateTimeOffset issuedAtUtc,
        DateTimeOffset refreshAfterUtc,
        IEnumerable<RevokedLicenseFingerprint> revokedFingerprints)
    {
        if (refreshAfterUtc < issuedAtUtc)
        {
            throw new ArgumentOutOfRangeException(nameof(refreshAfterUtc), "The refresh date cannot precede the issue date.");
        }

        var revoked = revokedFingerprints
            .Select(entry => new RevokedLicenseFingerprint(
                NormalizeFingerprint(entry.Fingerprint),
                entry.RevokedOn,
                NormalizeReasonCode(entry.ReasonCode)))
            .OrderBy(entry => entry.Fingerprint, StringComparer.Ordinal)
            .ToArray();

        if (revoked.Length > MaximumEntries ||
            revoked.Any(entry => entry.Fingerprint.Length != 12 || entry.ReasonCode.Length == 0) ||
            revoked.Select(entry => entry.Fingerprint).Distinct(StringComparer.Ordinal).Count() != revoked.Length)
        {
            throw new ArgumentException("The revocation list contains invalid or duplicate entries.", nameof(revokedFingerprints));
        }

        var signature = LicenseProofVerifier.ComputeRevocationSignature(
            CreateCanonicalPayload(issuedAtUtc, refreshAfterUtc, revoked));
        try
        {
            return JsonSerializer.Serialize(
                new RevocationDocument
                {
                    SchemaVersion = SchemaVersion,
                    IssuedAtUtc = issuedAtUtc.ToUniversalTime(),
                    RefreshAfterUtc = refreshAfterUtc.ToUniversalTime(),
                    Revoked = revoked.Select(entry => new RevocationEntryDocument
                    {
                        Fingerprint = entry.Fingerprint,
                        RevokedOn = entry.RevokedOn,
                        ReasonCode = entry.ReasonCode
                    }).ToList(),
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
    /// Writes the schema version, then the issue and refresh times in UTC round-trip "O" format,
    /// one per line. Each entry follows as a "FINGERPRINT|yyyy-MM-dd|REASON" line in ordinal
    /// fingerprint order.
    /// </summary>
    private static byte[] CreateCanonicalPayload(
        DateTimeOffset issuedAtUtc,
        DateTimeOffset refreshAfterUtc,
        IEnumerable<RevokedLicenseFingerprint> entries)
    {
        var builder = new StringBuilder();
        builder.Append(SchemaVersion).Append('\n');
        builder.Append(issuedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        builder.Append(refreshAfterUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        foreach (var entry in entries.OrderBy(item => item.Fingerprint, StringComparer.Ordinal))
        {
            builder.Append(entry.Fingerprint).Append('|')
                .Append(entry.RevokedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('|')
                .Append(entry.ReasonCode).Append('\n');
        }

        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    /// <summary>
    /// Keeps only hex digits and uppercases them. Null or whitespace becomes empty and so fails the
    /// 12-digit check.
    /// </summary>
    private static string NormalizeFingerprint(string value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Trims, keeps letters, digits, '-' and '_', uppercases and cuts the result to 40 characters,
    /// so " key leak " becomes "KEYLEAK". Input with none of those characters yields an empty code,
    /// which is rejected.
    /// </summary>
    private static string NormalizeReasonCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return new string(value.Trim()
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '_')
            .Select(char.ToUpperInvariant)
            .Take(40)
            .ToArray());
    }

    /// <summary>
    /// A missing revokedOn deserializes to the default DateOnly and is signed as it stands.
    /// </summary>
    private sealed class RevocationDocument
    {
        public int SchemaVersion { get; set; }
        public DateTimeOffset IssuedAtUtc { get; set; }
        public DateTimeOffset RefreshAfterUtc { get; set; }
        public List<RevocationEntryDocument>? Revoked { get; set; }
        public string? Signature { get; set; }
    }

    private sealed class RevocationEntryDocument
    {
        public string? Fingerprint { get; set; }
        public DateOnly RevokedOn { get; set; }
        public string? ReasonCode { get; set; }
    }
}
