/*
 * Runs a fixed chain of replacements over a log line or report: the literal profile path, any
 * drive's Users folder, secret-looking key values, e-mail addresses and timestamped recording
 * names. Each step works on the previous step's output.
 */
using System.Text.RegularExpressions;

namespace Ralsavex.Core.Logging;

/// <summary>
/// The sanitization pass every sink (file + diagnostic report) runs lines through before
/// write/export — machine-applied redaction on top of the BY-CONVENTION rules (never log
/// server tokens, auth headers, recording titles, transcript text, the returned audio path,
/// or the full USERPROFILE; use LoggingConventions helpers). Redacts: literal USERPROFILE,
/// generic C:\Users\&lt;name&gt;, token/authorization/password values, e-mail addresses,
/// recording file names.
/// </summary>
public static partial class LogScrubber
{
    /// <summary>Scrub one log line / report text. userProfile defaults to the live
    /// %USERPROFILE%; tests pass it explicitly.</summary>
    public static string Scrub(string text, string? userProfile = null)
    {
        // With no argument the current user's profile is used. If that comes back empty, the
        // literal replacements are skipped and only the patterns run.
        userProfile ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(userProfile))
        {
            // Escaped paths (double backslashes) need their own literal replace —
            // case-insensitive too.
            text = text
                .Replace(userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase)
                .Replace(userProfile.Replace("\\", "\\\\"), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }

        // Generic profile paths regardless of the literal value (other machines in a report).
        text = HomePath().Replace(text, "%USERPROFILE%");

        // token/authorization/password values — KEEP the key, mask the value (support needs
        // to know a token was there).
        text = Token().Replace(text, "$1[redacted]");

        // Email addresses pasted into logs.
        text = Email().Replace(text, "[email]");

        // Recording file basenames ("recording_20260125_143012_1.wav") — full disk paths are
        // already generic-masked, the timestamped names are masked here.
        text = RecordingName().Replace(text, "recording_[redacted]");

        return text;
    }

    /// <summary>
    /// Runs after the literal replacements and catches other users' paths. For example,
    /// D:\Users\someone\log.txt becomes %USERPROFILE%\log.txt; the name ends at a backslash, quote,
    /// space or line break.
    /// </summary>
    [GeneratedRegex(@"(?i)[A-Z]:\\Users\\[^\\\r\n"" ]+")]
    private static partial Regex HomePath();

    /// <summary>
    /// Group 1 keeps the key, an optional quote, the separator, an opening quote and any Bearer or
    /// Basic word. The value runs up to whitespace, a comma, semicolon, brace or quote, so password:
    /// "abc" becomes password: "[redacted]" and Authorization: Bearer xyz becomes Authorization:
    /// Bearer [redacted].
    /// </summary>
    [GeneratedRegex(@"(?i)((?:token|authorization|password)""?\s*[=:]\s*""?(?:(?:bearer|basic)\s+)?)[^\s,;}""]+")]
    private static partial Regex Token();

    [GeneratedRegex(@"[\w.+-]+@[\w.-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    /// <summary>
    /// Matches eight digits, an underscore, six digits and an optional _n counter, so the extension
    /// after it survives.
    /// </summary>
    [GeneratedRegex(@"recording_\d{8}_\d{6}(?:_\d+)?")]
    private static partial Regex RecordingName();
}
