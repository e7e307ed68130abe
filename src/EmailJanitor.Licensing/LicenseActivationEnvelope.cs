/*
 * Converts license activation records to and from a signed JSON document. CreateSignedDocument
 * normalizes the fingerprints and machine components, checks them, signs a newline-delimited
 * canonical payload through LicenseProofVerifier.ComputeBindingSignature, and serializes the
 * result with camelCase names. TryReadSignedDocument reverses this: it deserializes, checks
 * version and ranges, normalizes again, recomputes the signature from the normalized fields and
 * compares it in fixed time. Both directions must build byte-identical payloads, so any change to
 * normalization, field order or formatting makes previously written documents fail verification.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Licensing;

/// <summary>
/// When returned by TryReadSignedDocument, the fingerprints are uppercase hex of 12 and 16
/// characters and Components holds at least two entries sorted by name.
/// </summary>
public sealed record LicenseActivationEnvelope(
    string KeyFingerprint,
    DateOnly ActivatedOn,
    DateTimeOffset LastBoundAtUtc,
    string MachineFingerprint,
    IReadOnlyList<MachineBindingComponent> Components,
    int ReactivationsRemaining,
    bool IsDeactivated);

public static class LicenseActivationEnvelopeCodec
{
    /// <summary>
    /// Written into each document and signed as the payload's first line; the reader rejects any
    /// other value.
    /// </summary>
    private const int SchemaVersion = 2;

    /// <summary>
    /// Shared by reading and writing, so JSON property names must match the camelCase form.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented        = false
    };

    public static bool TryReadSignedDocument(string document, out LicenseActivationEnvelope envelope)
    {
        // Assigned first so the out parameter holds this empty placeholder on every early false
        // return.
        envelope = new LicenseActivationEnvelope(
            string.Empty,
            default,
            DateTimeOffset.MinValue,
            string.Empty,
            [],
            0,
            false);

        if (string.IsNullOrWhiteSpace(document))
            return false;

        ActivationDocument? model;
        try
        {
            // Malformed JSON becomes false instead of an exception.
            model = JsonSerializer.Deserialize<ActivationDocument>(document, SerializerOptions);
        }
        catch (JsonException)
        {
            return false;
        }

        // Missing properties keep their defaults, so absent dates fail here;
        // ReactivationsRemaining must be 0 to 2, so 3 or -1 is rejected, while a missing value of
        // 0 passes.
        if (model is null
            || model.SchemaVersion != SchemaVersion
            || model.ActivatedOn == default
            || model.LastBoundAtUtc == default
            || model.ReactivationsRemaining is < 0 or > 2
            || model.Components is null
            || string.IsNullOrWhiteSpace(model.Signature))
        {
            return false;
        }

        // Non-hex characters are dropped before the length check, so "0a1b-2c3d-4e5f" becomes
        // "0A1B2C3D4E5F" and passes as 12 digits.
        var keyFingerprint = NormalizeHex(model.KeyFingerprint);
        var machineFingerprint = NormalizeHex(model.MachineFingerprint);
        // Null names or hashes become empty strings, which NormalizeComponents then rejects.
        var components = NormalizeComponents(
            model.Components.Select(component => new MachineBindingComponent(
                component.Name ?? string.Empty,
                component.Hash ?? string.Empty)));

        if (keyFingerprint.Length != 12
            || machineFingerprint.Length != 16
            || components is null
            || components.Count < 2)
        {
            return false;
        }

        byte[] actualSignature;
        try
        {
            // Invalid Base64 becomes false.
            actualSignature = Convert.FromBase64String(model.Signature);
        }
        catch (FormatException)
        {
            return false;
        }

        // The signature is recomputed from the normalized values rather than the raw JSON text, so
        // separators or letter case in stored fingerprints do not matter, but any change to a
        // signed field does.
        var expectedSignature = LicenseProofVerifier.ComputeBindingSignature(
            CreateCanonicalPayload(
                keyFingerprint,
                model.ActivatedOn,
                model.LastBoundAtUtc,
                machineFingerprint,
                components,
                model.ReactivationsRemaining,
                model.IsDeactivated));

        try
        {
            // FixedTimeEquals takes the same time wherever the bytes differ.
            if (actualSignature.Length != expectedSignature.Length
                || !CryptographicOperations.FixedTimeEquals(actualSignature, expectedSignature))
            {
                return false;
            }
        }
        finally
        {
            // Both buffers are cleared on the success and failure paths alike.
            CryptographicOperations.ZeroMemory(actualSignature);
            CryptographicOperations.ZeroMemory(expectedSignature);
        }

        envelope = new LicenseActivationEnvelope(
            keyFingerprint,
            model.ActivatedOn,
            model.LastBoundAtUtc.ToUniversalTime(),
            machineFingerprint,
            components,
            model.ReactivationsRemaining,
            model.IsDeactivated);
        return true;
    }

    /// <summary>
    /// Applies the reader's checks but throws ArgumentException instead, so each document it
    /// returns passes TryReadSignedDocument's field checks.
    /// </summary>
    internal static string CreateSignedDocument(LicenseActivationEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // The normalized values are both signed and stored, so the reader rebuilds the same
        // payload.
        var keyFingerprint = NormalizeHex(envelope.KeyFingerprint);
        var machineFingerprint = NormalizeHex(envelope.MachineFingerprint);
        var components = NormalizeComponents(envelope.Components);
        if (keyFingerprint.Length != 12
            || machineFingerprint.Length != 16
            || envelope.ActivatedOn == default
            || envelope.LastBoundAtUtc == default
            || envelope.ReactivationsRemaining is < 0 or > 2
            || components is null
            || components.Count < 2)
        {
            throw new ArgumentException("The activation envelope is incomplete.", nameof(envelope));
        }

        var signature = LicenseProofVerifier.ComputeBindingSignature(
            CreateCanonicalPayload(
                keyFingerprint,
                envelope.ActivatedOn,
                envelope.LastBoundAtUtc,
                machineFingerprint,
                components,
                envelope.ReactivationsRemaining,
                envelope.IsDeactivated));

        // The finally clears the signature bytes once the Base64 copy is in the model.
        try
        {
            var model = new ActivationDocument
            {
                SchemaVersion = SchemaVersion,
                KeyFingerprint = keyFingerprint,
                ActivatedOn = envelope.ActivatedOn,
                LastBoundAtUtc = envelope.LastBoundAtUtc.ToUniversalTime(),
                MachineFingerprint = machineFingerprint,
                Components = components
                    .Select(component => new MachineBindingComponentDocument
                    {
                        Name = component.Name,
                        Hash = component.Hash
                    })
                    .ToList(),
                ReactivationsRemaining = envelope.ReactivationsRemaining,
                IsDeactivated = envelope.IsDeactivated,
                Signature = Convert.ToBase64String(signature)
            };

            return JsonSerializer.Serialize(model, SerializerOptions);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    /// <summary>
    /// Each name is cleaned by NormalizeName and each hash by NormalizeHex, then the list is sorted
    /// ordinally by name. Returns null if a name ends up empty, a hash is not 16 hex digits, or two
    /// names collide after cleaning, e.g. "CPU" and "cpu" both become "cpu".
    /// </summary>
    private static IReadOnlyList<MachineBindingComponent>? NormalizeComponents(
        IEnumerable<MachineBindingComponent> source)
    {
        var components = source
            .Select(component => new MachineBindingComponent(
                NormalizeName(component.Name),
                NormalizeHex(component.Hash)))
            .OrderBy(component => component.Name, StringComparer.Ordinal)
            .ToArray();

        if (components.Any(component =>
                component.Name.Length == 0
                || component.Hash.Length != 16)
            || components.Select(component => component.Name).Distinct(StringComparer.Ordinal).Count() != components.Length)
        {
            return null;
        }

        return components;
    }

    /// <summary>
    /// One field per line in fixed order with invariant-culture formatting, so the bytes do not
    /// depend on locale. The date is yyyy-MM-dd, the time is round-trip "O" text after conversion
    /// to UTC, so it ends in +00:00 whatever offset was stored, the flag is 1 or 0, and components
    /// follow last as name|hash lines.
    /// </summary>
    private static byte[] CreateCanonicalPayload(
        string keyFingerprint,
        DateOnly activatedOn,
        DateTimeOffset lastBoundAtUtc,
        string machineFingerprint,
        IEnumerable<MachineBindingComponent> components,
        int reactivationsRemaining,
        bool isDeactivated)
    {
        var builder = new StringBuilder();
        builder.Append(SchemaVersion).Append('\n');
        builder.Append(keyFingerprint).Append('\n');
        builder.Append(activatedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n');
        builder.Append(lastBoundAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        builder.Append(machineFingerprint).Append('\n');
        builder.Append(reactivationsRemaining).Append('\n');
        builder.Append(isDeactivated ? '1' : '0').Append('\n');
        // Sorted again here so the payload does not depend on the order the caller passes.
        foreach (var component in components.OrderBy(item => item.Name, StringComparer.Ordinal))
        {
            builder.Append(component.Name).Append('|').Append(component.Hash).Append('\n');
        }

        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    /// <summary>
    /// Trims, keeps letters, digits and hyphens, lowercases and keeps at most 32 characters; "
    /// Disk_Serial " becomes "diskserial".
    /// </summary>
    private static string NormalizeName(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Trim()
                .Where(character => char.IsLetterOrDigit(character) || character == '-')
                .Select(char.ToLowerInvariant)
                .Take(32)
                .ToArray());

    /// <summary>
    /// Keeps only 0-9, a-f and A-F and uppercases them; "ab:cd" becomes "ABCD", and null or
    /// whitespace gives an empty string.
    /// </summary>
    private static string NormalizeHex(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Wire shape of the document; reference members are nullable so missing values can be
    /// detected.
    /// </summary>
    private sealed class ActivationDocument
    {
        public int SchemaVersion { get; set; }
        public string? KeyFingerprint { get; set; }
        public DateOnly ActivatedOn { get; set; }
        public DateTimeOffset LastBoundAtUtc { get; set; }
        public string? MachineFingerprint { get; set; }
        public List<MachineBindingComponentDocument>? Components { get; set; }
        public int ReactivationsRemaining { get; set; }
        public bool IsDeactivated { get; set; }
        public string? Signature { get; set; }
    }

    /// <summary>
    /// Wire shape of one component entry.
    /// </summary>
    private sealed class MachineBindingComponentDocument
    {
        public string? Name { get; set; }
        public string? Hash { get; set; }
    }
}
