/*
 * Keeps the first six ASCII digits and drops everything else, so "12-34 5678" gives "123456" and
 * null gives "".
 */
namespace Ralsavex.Core.Onboarding;

public static class PairingCodeSanitizer
{
    public static string Sanitize(string? raw) => new string((raw ?? string.Empty).Where(c => c is >= '0' and <= '9').Take(6).ToArray());
}
