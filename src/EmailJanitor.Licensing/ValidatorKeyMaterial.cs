/*
 * Builds 32-byte keys by merging three 32-byte layers in Expand. Each getter passes its own layers
 * and returns a new array on each call.
 */
using System.Runtime.CompilerServices;

namespace EmailJanitor.Licensing;

/// <summary>
/// Reconstructs validator material from independent layers.
/// </summary>
internal static class ValidatorKeyMaterial
{
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    internal static byte[] GetRegistrationKey() => Expand(
        new byte[32],
        new byte[32],
        new byte[32]);

    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    internal static byte[] GetRevocationKey() => Expand(
        new byte[32],
        new byte[32],
        new byte[32]);

    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    internal static byte[] GetIntegrityKey() => Expand(
        new byte[32],
        new byte[32],
        new byte[32]);

    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    internal static byte[] GetBindingKey() => Expand(
        new byte[32],
        new byte[32],
        new byte[32]);

    /// <summary>
    /// Byte i is layerC[i] XOR layerA[(5i+3) mod 32], rotated left by i mod 7, XOR layerB[(11i+7)
    /// mod 32] XOR the low byte of 93+17i. Because 5 and 11 are odd, every byte of A and B is used
    /// exactly once. For i=1 the terms are A[8] rotated by 1, B[18], and 110.
    /// </summary>
    private static byte[] Expand(ReadOnlySpan<byte> layerA, ReadOnlySpan<byte> layerB, ReadOnlySpan<byte> layerC)
    {
        if (layerA.Length != 32 || layerB.Length != 32 || layerC.Length != 32)
        {
            throw new InvalidOperationException("Validator material is incomplete.");
        }

        var output = new byte[32];
        for (var index = 0; index < output.Length; index++)
        {
            var rotated = RotateLeft(layerA[(index * 5 + 3) & 31], index % 7);
            output[index] = (byte)(layerC[index] ^ rotated ^ layerB[(index * 11 + 7) & 31] ^ (93 + index * 17));
        }
        return output;
    }

    private static byte RotateLeft(byte value, int count)
    {
        // count is 0 through 6 when called from Expand.
        return count == 0 ? value : (byte)((value << count) | (value >> (8 - count)));
    }
}
