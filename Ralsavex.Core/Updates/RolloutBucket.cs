/*
 * Maps an install id to a stable bucket from 0 to 99, using the first four SHA-256 bytes modulo
 * 100. A percent of 100 or more includes every install, and 0 or less includes none.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ralsavex.Core.Updates;

public static class RolloutBucket
{
    public static int Bucket(string installId)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(installId));
        return (int)((uint)(digest[0] << 24 | digest[1] << 16 | digest[2] << 8 | digest[3]) % 100);
    }

    public static bool IsIn(string installId, int percent)
        => percent > 0 && (percent >= 100 || Bucket(installId) < percent);
}
