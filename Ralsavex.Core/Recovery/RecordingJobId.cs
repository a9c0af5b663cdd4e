using System.Security.Cryptography;
using System.Text;

namespace Ralsavex.Core.Recovery;

/// <summary>
/// Deterministic recording job ids — C#, Swift and the server must agree on these bytes.
///
/// The native uuid-v5 implementation derived the same timestamp's id independently on every
/// platform (each writes its OWN queue file before requesting) and reached the server byte-for-byte
/// equal — proving stability — but it was not namespace-qualified: the nil UUID cannot
/// seed a namespace, and publishing a nil-namespace derivation as a permanent contract would
/// leave it un-revocable. The namespace below is ralsavex's own, pinned here and proven
/// against an independent reference implementation (Swift/Apple CryptoKit SHA1) — the old derivation
/// never shipped outside a dev machine (a deliberate no-deploy gate), so no recording id
/// was ever issued by it.
/// </summary>
public static class RecordingJobId
{
    /// <summary>
    /// ralsavex's derivation namespace — ralsavex's own UUID, permanent. Pinned by test against a
    /// reference computation.
    /// </summary>
    private static readonly Guid Namespace = new("6d8f3a52-1c7e-4b09-9a41-5e2d7c0b8f13");

    public static Guid ForTimestamp(string timestamp) => UuidV5(Namespace, "recording_" + timestamp);

    /// <summary>Name-based UUIDv5 (SHA-1) per RFC 9562 §5.5, with namespace AND name as UTF-8.</summary>
    internal static Guid UuidV5(Guid ns, string name)
    {
        // The namespace is hashed in RFC byte order so the input matches what other
        // implementations hash, not .NET's mixed-endian layout.
        var hashInput = ToNetworkOrder(ns).Concat(Encoding.UTF8.GetBytes(name)).ToArray();
        var hash = SHA1.HashData(hashInput);

        var bytes = new byte[16];
        // Only the first 16 of SHA-1's 20 bytes form the UUID.
        Array.Copy(hash, bytes, 16);

        // The high nibble of byte 6 becomes 5 while the low nibble keeps hash bits; e.g. 0xA7
        // becomes 0x57.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50); // version 5
        // The top two bits of byte 8 become 10; e.g. 0xFF becomes 0xBF.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80); // RFC 4122 variant

        return FromNetworkOrder(bytes);
    }

    /// <summary>
    /// .NET Guid stores its first three fields little-endian; RFC 4122 byte order is big-endian.
    /// Convert so the hash input matches the canonical form every implementation hashes.
    /// </summary>
    private static byte[] ToNetworkOrder(Guid guid)
    {
        var b = guid.ToByteArray();
        SwapFields(b);
        return b;
    }

    private static Guid FromNetworkOrder(byte[] networkOrder)
    {
        // Cloned so SwapFields does not mutate the caller's array.
        var b = (byte[])networkOrder.Clone();
        SwapFields(b);
        return new Guid(b);
    }

    /// <summary>
    /// Reverses the 4-byte, 2-byte and 2-byte leading fields; applying it twice restores the
    /// original order.
    /// </summary>
    private static void SwapFields(byte[] b)
    {
        (b[0], b[3]) = (b[3], b[0]);
        (b[1], b[2]) = (b[2], b[1]);
        (b[4], b[5]) = (b[5], b[4]);
        (b[6], b[7]) = (b[7], b[6]);
    }
}
