/*
 * Cleans a Telegram bot name received from the server before it is remembered or shown.
 */
namespace Ralsavex.Core.Onboarding;

/// <summary>Проверка имени Telegram-бота.</summary>
public static class BotUsernameSanitizer
{
    /// <summary>
    /// Trims spaces and one leading "@"; a name of 5 to 32 Latin letters, digits and underscores
    /// is returned as is, anything else gives <paramref name="fallback"/>.
    /// </summary>
    public static string NormalizeOrFallback(string? raw, string fallback)
    {
        var name = (raw ?? "").Trim();
        if (name.StartsWith('@'))
            name = name[1..];
        return name.Length is >= 5 and <= 32 && name.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_')
            ? name
            : fallback;
    }
}
