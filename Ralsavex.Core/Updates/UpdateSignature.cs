/*
 * Checks an Ed25519 signature over a text message that binds a version to an installer's SHA-256
 * digest. Verify validates its inputs first, then rebuilds the message with Message and checks the
 * signature through BouncyCastle. It uses the given key, or the key from assembly metadata when
 * none is given.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Reflection;
using System.Text;

namespace Ralsavex.Core.Updates;

/// <summary>
/// Подпись файла обновления ключом издателя (Ed25519).
/// </summary>
public static class UpdateSignature
{
    public const long MaxInstallerBytes = 512L * 1024 * 1024;

    public const string MessagePrefix = "RalsavexContour";

    /// <summary>Открытый ключ, зашитый в метаданные сборки.</summary>
    public static string? BakedPublicKey =>
        typeof(UpdateSignature).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "RalsavexUpdatePublicKey")?.Value;

    /// <summary>Whether <paramref name="value"/> has the form of an Ed25519 signature (64 bytes, Base64).</summary>
    public static bool IsWellFormed(string? value) => IsWellFormed(value, 64);

    public static bool IsWellFormed(string? value, int length)
    {
        try
        {
            // A null value, invalid Base64, and a wrong decoded length all return false.
            return value != null && Convert.FromBase64String(value).Length == length;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each field ends with a newline and the hex is lowercased, so signer and verifier must
    /// produce exactly these bytes.
    /// </summary>
    public static byte[] Message(string version, string sha256Hex) =>
        Encoding.UTF8.GetBytes(MessagePrefix + "\n" + version + "\n" + sha256Hex.ToLowerInvariant() + "\n");

    public static bool Verify(string version, string sha256Hex, string? signature, string? publicKey = null)
    {
        publicKey ??= BakedPublicKey;
        var digest = OwnServerUpdatePolicy.NormalizedSha256(sha256Hex);
        // Control characters are rejected because fields are separated by newlines. A missing
        // baked key also fails here, since the key must decode to 32 bytes and the signature to
        // 64.
        if (string.IsNullOrEmpty(version) || version != version.Trim() || version.Any(char.IsControl)
            || digest is null || !IsWellFormed(signature, 64)
            || !IsWellFormed(publicKey, 32))
        {
            return false;
        }
        try
        {
            var message = Message(version, digest);
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey!), 0));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(Convert.FromBase64String(signature!));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
