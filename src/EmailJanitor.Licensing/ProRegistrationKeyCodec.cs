/*
 * Checks and builds 24-character registration keys that carry 15 bytes: an 8-byte payload followed
 * by a 7-byte tag computed from it. TryValidate normalizes the input, decodes it from the
 * 32-symbol alphabet, and compares the tag in constant time. It then checks the version and
 * feature nibbles and the issue and expiry day offsets before filling a ProLicenseStatus. Generate
 * writes the same payload layout, appends the tag and encodes it, so both directions must agree on
 * byte positions.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Licensing;

/// <summary>
/// Validates independent one-time registration keys.
/// </summary>
public static class ProRegistrationKeyCodec
{
    /// <summary>
    /// Each of the 32 symbols carries 5 bits; TryDecode rejects any character that is not in this
    /// string.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int NormalizedKeyLength = 24;
    private const int PayloadLength = 8;
    private const int AuthenticationTagLength = 7;
    /// <summary>
    /// 8 + 7 = 15 bytes, or 120 bits, which is exactly 24 characters of 5 bits, so encoding needs
    /// no padding.
    /// </summary>
    private const int EncodedByteLength = PayloadLength + AuthenticationTagLength;
    /// <summary>
    /// Issue and expiry dates are stored as unsigned day counts from this date.
    /// </summary>
    private static readonly DateOnly Epoch = new(2026, 1, 1);

    public static bool TryValidate(string registrationKey, DateOnly today, out ProLicenseStatus status)
    {
        // Every rejected path returns false with status still Missing.
        status = ProLicenseStatus.Missing;
        var normalized = Normalize(registrationKey);
        if (normalized.Length != NormalizedKeyLength ||
            !TryDecode(normalized, out var encoded) ||
            encoded.Length != EncodedByteLength)
        {
            return false;
        }

        var payload = encoded.AsSpan(0, PayloadLength);
        var suppliedTag = encoded.AsSpan(PayloadLength, AuthenticationTagLength);
        // ComputeRegistrationTag is given a 32-byte buffer, but only its first 7 bytes are
        // compared.
        Span<byte> expectedTag = stackalloc byte[32];
        LicenseProofVerifier.ComputeRegistrationTag(payload, expectedTag);
        // FixedTimeEquals takes the same time however many leading bytes match, and both spans are
        // 7 bytes long.
        if (!CryptographicOperations.FixedTimeEquals(suppliedTag, expectedTag[..AuthenticationTagLength]))
        {
            return false;
        }

        // Byte 0 holds the version in its high nibble and the feature set in its low nibble;
        // Generate writes 0x11, which is version 1 and feature set 1.
        var version = payload[0] >> 4;
        var featureSet = payload[0] & 0x0F;
        if (version != 0x01 || featureSet != 0x01)
        {
            return false;
        }

        // Offsets are big-endian in bytes 1–2 and 3–4; bytes 5–7 hold the serial, which is checked
        // only through the tag.
        var issuedOffset = ReadUInt16(payload[1], payload[2]);
        var expiryOffset = ReadUInt16(payload[3], payload[4]);
        var issuedOn = Epoch.AddDays(issuedOffset);
        // An offset of 65535 means the key never expires.
        DateOnly? expiresOn = expiryOffset == ushort.MaxValue ? null : Epoch.AddDays(expiryOffset);

        // Keys dated up to one day ahead are accepted. A null expiresOn makes the comparison
        // false, so keys without expiry pass, and a key stays valid through its expiry day. For
        // example, with expiry on day 100, the key is accepted on day 100 and rejected on day 101.
        if (issuedOn > today.AddDays(1) || expiresOn < today)
        {
            return false;
        }

        status = new ProLicenseStatus(
            IsValid: true,
            Edition: "Pro",
            ExpiresOn: expiresOn,
            KeyFingerprint: CreateFingerprint(normalized),
            UpdateCoverageExpiresOn: null,
            MaskedKey: MaskForDisplay(normalized));
        return true;
    }

    internal static string Generate(
        DateOnly issuedOn,
        DateOnly? expiresOn,
        ReadOnlySpan<byte> serial)
    {
        if (serial.Length != 3)
        {
            throw new ArgumentException("The registration serial must contain exactly three bytes.", nameof(serial));
        }

        var issuedOffset = GetDayOffset(issuedOn);
        // GetDayOffset never returns 65535, so a real date cannot be mistaken for the no-expiry
        // marker.
        var expiryOffset = expiresOn is null ? ushort.MaxValue : GetDayOffset(expiresOn.Value);
        if (expiresOn is not null && expiresOn.Value < issuedOn)
        {
            throw new ArgumentOutOfRangeException(nameof(expiresOn), "The expiry date cannot precede the issue date.");
        }

        Span<byte> encoded = stackalloc byte[EncodedByteLength];
        encoded[0] = 0x11;
        WriteUInt16(encoded.Slice(1, 2), issuedOffset);
        WriteUInt16(encoded.Slice(3, 2), expiryOffset);
        serial.CopyTo(encoded.Slice(5, 3));
        Span<byte> tag = stackalloc byte[32];
        LicenseProofVerifier.ComputeRegistrationTag(encoded[..PayloadLength], tag);
        tag[..AuthenticationTagLength].CopyTo(encoded[PayloadLength..]);

        // Format only normalizes, so the returned key is 24 characters with no separators.
        return Format(Encode(encoded));
    }

    internal static string GenerateRandom(DateOnly issuedOn, DateOnly? expiresOn)
    {
        Span<byte> serial = stackalloc byte[3];
        RandomNumberGenerator.Fill(serial);
        return Generate(issuedOn, expiresOn, serial);
    }

    /// <summary>
    /// Null or whitespace gives an empty string. Only space, dash, tab, CR and LF are removed; any
    /// other character is kept and uppercased, so TryDecode can reject it.
    /// </summary>
    public static string Normalize(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(NormalizedKeyLength);
        foreach (var character in key)
        {
            if (character is ' ' or '-' or '\t' or '\r' or '\n')
            {
                continue;
            }

            builder.Append(char.ToUpperInvariant(character));
        }

        return builder.ToString();
    }

    public static string Format(string normalized) => Normalize(normalized);

    /// <summary>
    /// Only the length is checked here, not the alphabet.
    /// </summary>
    public static string MaskForDisplay(string registrationKey)
    {
        var normalized = Normalize(registrationKey);
        return normalized.Length == NormalizedKeyLength
            ? "****-****-****-****-****-" + normalized[^4..]
            : "Unavailable";
    }

    private static ushort GetDayOffset(DateOnly date)
    {
        var offset = date.DayNumber - Epoch.DayNumber;
        // 65535 is excluded because it is the no-expiry marker.
        if (offset is < 0 or >= ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(date), "The date is outside the supported registration-key range.");
        }

        return checked((ushort)offset);
    }

    private static ushort ReadUInt16(byte high, byte low) => (ushort)((high << 8) | low);

    private static void WriteUInt16(Span<byte> destination, ushort value)
    {
        destination[0] = (byte)(value >> 8);
        destination[1] = (byte)value;
    }

    private static string CreateFingerprint(string normalized)
    {
        // The first 6 hash bytes become 12 uppercase hex characters; ASCII is enough because a
        // validated key uses only alphabet characters.
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(normalized));
        return Convert.ToHexString(hash.AsSpan(0, 6));
    }

    private static string Encode(ReadOnlySpan<byte> bytes)
    {
        var output = new char[NormalizedKeyLength];
        uint value = 0;
        var bits = 0;
        var outputIndex = 0;

        foreach (var item in bytes)
        {
            value = (value << 8) | item;
            bits += 8;

            // Bits are emitted most-significant first. Example: the first byte 0x11 is 00010001;
            // its top five bits 00010 give index 2, and 001 is carried into the next byte.
            while (bits >= 5)
            {
                bits -= 5;
                output[outputIndex++] = Alphabet[(int)((value >> bits) & 0x1F)];
                // Only the unconsumed low bits are kept, so value never holds more than 12 bits.
                value = bits == 0 ? 0 : value & ((1u << bits) - 1);
            }
        }

        if (bits != 0 || outputIndex != output.Length)
        {
            throw new InvalidOperationException("Registration-key encoding produced an invalid length.");
        }

        return new string(output);
    }

    private static bool TryDecode(string value, out byte[] bytes)
    {
        bytes = [];
        Span<byte> decoded = stackalloc byte[EncodedByteLength];
        uint buffer = 0;
        var bits = 0;
        var byteCount = 0;

        foreach (var character in value)
        {
            var digit = Alphabet.IndexOf(character);
            if (digit < 0)
            {
                return false;
            }

            // This reverses Encode: 24 characters of 5 bits fill exactly 15 bytes.
            buffer = (buffer << 5) | (uint)digit;
            bits += 5;

            while (bits >= 8)
            {
                bits -= 8;
                if (byteCount >= decoded.Length)
                {
                    return false;
                }

                decoded[byteCount++] = (byte)(buffer >> bits);
                buffer = bits == 0 ? 0 : buffer & ((1u << bits) - 1);
            }
        }

        // Leftover bits or a byte count other than 15 mean the input length did not match the
        // layout.
        if (bits != 0 || byteCount != decoded.Length)
        {
            return false;
        }

        bytes = decoded.ToArray();
        return true;
    }
}
