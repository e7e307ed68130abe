/*
 * Computes 32-byte HMAC-SHA256 tags over a payload. Each method pairs the payload with its own key
 * from ValidatorKeyMaterial, so registration, revocation, integrity and binding tags never share a
 * key.
 */
using System.Security.Cryptography;

namespace EmailJanitor.Licensing;

internal static class LicenseProofVerifier
{
    internal static void ComputeRegistrationTag(ReadOnlySpan<byte> payload, Span<byte> destination)
        => Compute(payload, destination, ValidatorKeyMaterial.GetRegistrationKey());

    internal static byte[] ComputeRevocationSignature(ReadOnlySpan<byte> payload)
    {
        var signature = new byte[32];
        Compute(payload, signature, ValidatorKeyMaterial.GetRevocationKey());
        return signature;
    }

    internal static byte[] ComputeIntegritySignature(ReadOnlySpan<byte> payload)
    {
        var signature = new byte[32];
        Compute(payload, signature, ValidatorKeyMaterial.GetIntegrityKey());
        return signature;
    }

    internal static byte[] ComputeBindingSignature(ReadOnlySpan<byte> payload)
    {
        var signature = new byte[32];
        Compute(payload, signature, ValidatorKeyMaterial.GetBindingKey());
        return signature;
    }

    /// <summary>
    /// The key array is wiped after hashing, even if HashData throws. Each caller therefore fetches
    /// the key anew, and the array cannot be used again once this returns.
    /// </summary>
    private static void Compute(ReadOnlySpan<byte> payload, Span<byte> destination, byte[] key)
    {
        try
        {
            HMACSHA256.HashData(key, payload, destination);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
