/*
 * Turns a call window title into a stable meeting key. The browser name is cut off first. Google
 * Meet and Telemost titles then yield their meeting code, and any other title is normalised and
 * hashed. The detector compares these keys, so a reopened window of the same meeting gives the
 * same key. A null result means the title names no particular meeting.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Ralsavex.Core.Detection {

    /// <summary>
    /// Стабильный идентификатор встречи, извлечённый из заголовка окна.
    /// Нужен, чтобы не считать рестарт браузера новым созвоном: после рестарта созвон
    /// переоткрывается, и без идентификатора приложение видело бы «новый созвон».
    /// Для Meet/Телемоста берём код встречи, для остальных — заголовок без имени браузера.
    /// </summary>
    internal static class MeetingTitleIdentity {

        /// <summary>
        /// Matches a Meet code made of letter groups of 3, 4 and 3 anywhere in the title; the word
        /// boundaries keep it from matching inside a longer run of letters.
        /// </summary>
        private static readonly Regex MeetCode = new(@"\b[a-z]{3}-[a-z]{4}-[a-z]{3}\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Both alternatives fill the same named group id. It is either the slug after the /j/ link
        /// path, or a number after "Встреча" and the № sign that starts with a digit and has at
        /// least five more digits, spaces or hyphens.
        /// </summary>
        private static readonly Regex TelemostId = new(
            @"(?:telemost\.yandex\.ru/j/(?<id>[a-z0-9_-]+)|Встреча\s*№\s*(?<id>\d[\d\s-]{5,}))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Cuts a trailing separator, the browser name and everything after it, so the same meeting
        /// gives the same text whichever browser shows it.
        /// </summary>
        private static readonly Regex BrowserSuffix = new(
            @"\s+[-–—|]\s+(?:Google Chrome|Microsoft Edge|Mozilla Firefox|Brave|Opera|Vivaldi|Яндекс(?: Браузер)?|Yandex Browser|Arc)(?:\s.*)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex Space = new(@"\s+", RegexOptions.CultureInvariant);

        /// <summary>Заголовки стартовой страницы и переходов — это не конкретная встреча.</summary>
        private static readonly HashSet<string> GenericTitles = new(StringComparer.OrdinalIgnoreCase) {
            // страницы входа в сервис без встречи
            "Meet", "Google Meet", "Встреча в Meet", "Встреча в Яндекс Телемосте", "Яндекс Телемост",
            "Телемост", "Microsoft Teams", "Meeting in progress", "Zoom Meeting", "Конференция Zoom",
            "Call", "Звонок", "Собрание",
        };

        /// <summary>
        /// Извлекает стабильный идентификатор встречи. <c>null</c> — заголовок не идентифицирует
        /// конкретный созвон (главная страница, загрузка): тогда сопоставление по заголовку не делаем.
        /// </summary>
        public static string? Extract(CallAppKind kind, string title) {
            // Null, empty and whitespace-only titles give null at once.
            if (string.IsNullOrWhiteSpace(title)) return null;

            // Убираем имя браузера в конце заголовка: "Meet - abc-defg-hij - Google Chrome"
            var text = BrowserSuffix.Replace(title.Trim(), "").Trim();

            // The code is lowercased, so "ABC-DEFG-HIJ" and "abc-defg-hij" both give
            // "meet:abc-defg-hij".
            if (kind == CallAppKind.GoogleMeet && MeetCode.Match(text) is { Success: true } meet)
                return "meet:" + meet.Value.ToLowerInvariant();

            if (kind == CallAppKind.Telemost && TelemostId.Match(text) is { Success: true } telemost) {
                var raw = telemost.Groups["id"].Value.Trim();
                // A numeric id keeps only its digits, so "123 456-789" becomes
                // "telemost:123456789" and spacing differences do not split one meeting; a slug
                // from the link is kept as is and only lowercased.
                var id = raw.All(static c => char.IsDigit(c) || char.IsWhiteSpace(c) || c == '-')
                    ? new string(raw.Where(char.IsDigit).ToArray())
                    : raw;
                return "telemost:" + id.ToLowerInvariant();
            }

            // For any other title, a leading "Meet -" and a trailing service name are removed,
            // whitespace runs collapse to one space, and stray separators are trimmed from both
            // ends.
            var cleaned = Regex.Replace(text, @"^Meet\s*[-–—]\s*", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            cleaned = Regex.Replace(cleaned, @"\s*[-–—|]\s*(?:Google Meet|Microsoft Teams|Яндекс Телемост|Zoom)$", "",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            cleaned = Space.Replace(cleaned, " ").Trim(' ', '-', '–', '—', '|');

            // A title that is empty after cleaning, or is only a service's start-page name, gives
            // null, so such pages never match each other as one meeting.
            if (cleaned.Length == 0 || GenericTitles.Contains(cleaned)) return null;

            // Uppercasing before SHA-256 makes the key case-insensitive; the key is the kind name,
            // ":title:" and 64 hex characters, so it holds no title text.
            return kind + ":title:" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(cleaned.ToUpperInvariant())));
        }
    }
}
