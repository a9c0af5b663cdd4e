using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralsavex.Core.Detection;

/// <summary>
/// The identity under which we remember a conversation: it must be the same one when the same
/// meeting reappears with a different window title, and it must be different for different
/// meetings.
///
/// <para>The title itself is the last thing to try. Where a meeting code or token is visible, that is
/// used as it is. Otherwise the cleaned-up title is hashed, so the meeting's name does not end up on
/// the disk.</para>
/// </summary>
internal static class MeetingTitleIdentity
{
    // Meet codes are always shaped xxx-xxxx-xxx.
    private static readonly Regex MeetCode = new(@"\b[a-z]{3}-[a-z]{4}-[a-z]{3}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Either the token from a Telemost link or the number after the "Встреча №" label.
    private static readonly Regex TelemostId = new(
        @"(?:telemost\.yandex\.ru/j/(?<id>[a-z0-9_-]+)|Встреча\s*№\s*(?<id>\d[\d\s-]{5,}))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Browsers append "<page title> - <browser name>". Removing a known browser suffix is more
    // reliable than trying to decide whether the remaining part is the meeting title.
    private static readonly Regex BrowserSuffix = new(
        @"\s+[-–—|]\s+(?:Google Chrome|Microsoft Edge|Mozilla Firefox|Brave|Opera|Vivaldi|Яндекс(?: Браузер)?|Yandex Browser|Arc)(?:\s.*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Collapses runs of whitespace to single spaces, so titles that differ only in spacing hash
    /// the same.
    /// </summary>
    private static readonly Regex Space = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Titles that name only the app say nothing about which meeting it is; hashing them would
    /// merge every meeting of that app into one identity.
    /// </summary>
    private static readonly HashSet<string> GenericTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Meet",
        "Google Meet",
        "Встреча в Meet",
        "Встреча в Яндекс Телемосте",
        "Яндекс Телемост",
        "Телемост",
        "Microsoft Teams",
        "Meeting in progress",
        "Zoom Meeting",
        "Конференция Zoom",
        "Call",
        "Звонок",
        "Собрание",
    };

    /// <summary>
    /// Returns null when no identity can be derived: empty title, nothing left after cleanup, or a
    /// generic app title.
    /// </summary>
    public static string? Extract(CallAppKind kind, string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        // The browser suffix is removed before any matching, so the same meeting open in two
        // browsers yields the same identity.
        var stable = BrowserSuffix.Replace(title.Trim(), "").Trim();
        if (kind == CallAppKind.GoogleMeet)
        {
            var meet = MeetCode.Match(stable);
            if (meet.Success)
            {
                return "meet:" + meet.Value.ToLowerInvariant();
            }
        }

        if (kind == CallAppKind.Telemost)
        {
            var telemost = TelemostId.Match(stable);
            if (telemost.Success)
            {
                var token = telemost.Groups["id"].Value.Trim();
                // The display form puts the number in groups separated by spaces; the link form is
                // one unbroken run. Keep only the digits so both forms agree.
                if (token.All(c => char.IsDigit(c) || char.IsWhiteSpace(c) || c == '-'))
                {
                    // Only a token made entirely of digits, spaces and dashes is reduced to
                    // digits; a link token with letters keeps its dashes and underscores.
                    token = new string(token.Where(char.IsDigit).ToArray());
                }

                return "telemost:" + token.ToLowerInvariant();
            }
        }

        // Strips app names at either end so that "Meet - Standup" and "Standup - Google Meet"
        // reduce to the same "Standup".
        stable = Regex.Replace(stable, @"^Meet\s*[-–—]\s*", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        stable = Regex.Replace(
            stable,
            @"\s*[-–—|]\s*(?:Google Meet|Microsoft Teams|Яндекс Телемост|Zoom)$",
            "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Trimming dashes and bars removes separators left dangling after the prefix and suffix
        // were cut.
        stable = Space.Replace(stable, " ").Trim(' ', '-', '–', '—', '|');

        if (stable.Length == 0 || GenericTitles.Contains(stable))
        {
            return null;
        }

        // The prefix keeps equal titles in different apps apart. Uppercasing first makes the hash
        // ignore case, and the 32-byte digest becomes 64 hex characters.
        return kind + ":title:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stable.ToUpperInvariant())));
    }
}
