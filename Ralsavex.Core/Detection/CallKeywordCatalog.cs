/*
 * The call apps the detector knows and the window titles that show a call in them. Native clients
 * are matched by process name and a keyword in the window title (or the app's own title test);
 * calls in a browser are matched by the title of a browser window alone. A title with a prejoin
 * keyword is a lobby screen, not a call yet, and is skipped in both cases.
 */
using System.Text.RegularExpressions;

namespace Ralsavex.Core.Detection;

/// <summary>Which windows count as a running call, app by app.</summary>
public static class CallKeywordCatalog
{
    /// <summary>A native call client: its process names and the title keywords of a call window.
    /// <paramref name="MatchesTitle"/>, when set, replaces the keyword search.</summary>
    public sealed record NativeApp(
        CallAppKind Kind,
        string DisplayName,
        IReadOnlyList<string> ProcessNames,
        IReadOnlyList<string> ActiveKeywords,
        Func<string, bool>? MatchesTitle = null);

    /// <summary>A call service used in a browser: a browser window title is matched against it,
    /// and the meeting key is taken from the same title.</summary>
    public sealed class BrowserApp
    {
        private readonly Func<string, bool> _matches;

        internal BrowserApp(CallAppKind kind, string displayName, Func<string, bool> matches)
        {
            Kind = kind;
            DisplayName = displayName;
            _matches = matches;
        }

        public CallAppKind Kind { get; }

        public string DisplayName { get; }

        /// <summary>Whether the browser window title shows a call of this service.</summary>
        public bool Matches(string title) => !string.IsNullOrWhiteSpace(title) && _matches(title);

        /// <summary>The stable meeting key of the title, or null when it names no meeting.</summary>
        public string? ExtractMeetingKey(string title) => MeetingTitleIdentity.Extract(Kind, title);
    }

    private static readonly string[] ZoomKeywords =
        ["Zoom Meeting", "Конференция Zoom", "Zoom Webinar", "Вебинар Zoom"];

    // The chat windows of Teams share the process with its calls; the detector asks the
    // microphone before it takes a Teams window for a call.
    private static readonly string[] TeamsKeywords = ["Meeting", "Собрание", "Call", "Звонок"];

    // "Meet - abc-defg-hij - Google Chrome": the meeting code of Meet.
    private static readonly Regex MeetCode = new(@"\b[a-z]{3}-[a-z]{4}-[a-z]{3}\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "Meet - Standup - Google Chrome" or "Standup - Google Meet - Google Chrome": a named Meet
    // meeting.
    private static readonly Regex MeetNamed = new(@"^\s*Meet\s*[-–—]\s*\S|[-–—|]\s*Google Meet\s*(?:[-–—|]|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // The key MeetingTitleIdentity gives a meeting number or link; any other Telemost title is
    // only hashed.
    private const string TelemostMeetingKey = "telemost:";

    /// <summary>Native clients, in the order the detector tries them.</summary>
    public static IReadOnlyList<NativeApp> Native { get; } =
    [
        new(CallAppKind.Zoom, "Zoom", ["Zoom"], ZoomKeywords),
        new(CallAppKind.MicrosoftTeams, "Microsoft Teams", ["ms-teams", "Teams"], TeamsKeywords),
        new(CallAppKind.Telemost, "Яндекс Телемост", ["Telemost", "YandexTelemost"], ["Встреча", "Meeting"]),
        new(CallAppKind.Discord, "Discord", ["Discord"], ["🔊", "Voice", "Голосов", "Call", "Звонок"]),
    ];

    /// <summary>Process names of the browsers whose windows are searched for web calls.</summary>
    public static IReadOnlyList<string> BrowserProcessNames { get; } =
    [
        "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "browser", "yandex", "arc", "chromium",
    ];

    /// <summary>Call services used in a browser, in the order a title is tried against them.</summary>
    public static IReadOnlyList<BrowserApp> BrowserApps { get; } =
    [
        new(CallAppKind.GoogleMeet, "Google Meet", title =>
            (MeetCode.IsMatch(title) && title.Contains("Meet", StringComparison.OrdinalIgnoreCase))
            || (MeetNamed.IsMatch(title) && MeetingTitleIdentity.Extract(CallAppKind.GoogleMeet, title) is not null)),
        // The start page and the join page of Telemost name no meeting, so only a title with a
        // meeting number or link counts.
        new(CallAppKind.Telemost, "Яндекс Телемост", title =>
            (title.Contains("Телемост", StringComparison.OrdinalIgnoreCase)
             || title.Contains("telemost", StringComparison.OrdinalIgnoreCase))
            && MeetingTitleIdentity.Extract(CallAppKind.Telemost, title) is { } key
            && key.StartsWith(TelemostMeetingKey, StringComparison.Ordinal)),
        new(CallAppKind.MicrosoftTeams, "Microsoft Teams", title =>
            title.Contains("Microsoft Teams", StringComparison.OrdinalIgnoreCase)
            && TeamsKeywords.Any(k => title.Contains(k, StringComparison.OrdinalIgnoreCase))),
        new(CallAppKind.Zoom, "Zoom", title =>
            ZoomKeywords.Any(k => title.Contains(k, StringComparison.OrdinalIgnoreCase))),
    ];

    /// <summary>Titles of the screens before a call is joined (lobby, device check).</summary>
    public static IReadOnlyList<string> PrejoinKeywords { get; } =
    [
        "Ready to join", "Готовы присоединиться", "Pre-join", "Lobby", "Зал ожидания",
        "Waiting for the host", "Ожидание организатора",
    ];
}
