/*
 * Masks personal and secret text with replacements in a fixed order: the known profile path first,
 * then any other user-home path, then credential values, e-mail-like text and recording names.
 */
using System.Text.RegularExpressions;

namespace Ralsavex.Core.Logging;

/// <summary>
/// Single scrubbing pass for log text: user-profile paths, token-shaped key=value fragments,
/// and email-like literals are replaced; recording_{yyyyMMdd}_{HHmmss}[_n] names are rewritten
/// to recording_[redacted] so a log line can't reveal a recording timestamp.
/// </summary>
public static partial class LogScrubber
{
    /// <summary>Replaces every recognised secret-shaped substring in <paramref name="text"/>;
    /// the actual user-profile directory (from <c>%USERPROFILE%</c>) and its home tree (any
    /// <c>C:\Users\...</c> path) normalise to the literal <c>%USERPROFILE%</c> marker.</summary>
    public static string Scrub(string text, string? userProfile = null)
    {
        // A null argument reads the profile from the environment; an empty result skips the exact
        // replacement and leaves only the regex fallback.
        userProfile ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(userProfile))
        {
            // Replace the actual profile root both as written and with doubled backslashes.
            text = text.Replace(userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase)
                       .Replace(userProfile.Replace("\\", "\\\\"), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }

        // Fallback: any other `C:\Users\<name>` path is scrubbed into the home marker too.
        text = HomePathRegex().Replace(text, "%USERPROFILE%");
        // Group 1 keeps the key, the separator and any Bearer or Basic word, so Authorization:
        // Bearer xyz becomes Authorization: Bearer [redacted] and password=abc becomes
        // password=[redacted].
        text = TokenRegex().Replace(text, "$1[redacted]");
        text = EmailRegex().Replace(text, "[email]");
        text = RecordingFileNameRegex().Replace(text, "recording_[redacted]");
        return text;
    }

    /// <summary>
    /// The user name ends at the next backslash, quote, space or line break, so only the
    /// C:\Users\name prefix is replaced and the rest of the path stays.
    /// </summary>
    [GeneratedRegex(@"(?i)[A-Z]:\\Users\\[^\\\r\n"" ]+")]
    private static partial Regex HomePathRegex();

    [GeneratedRegex(@"(?i)((?:token|authorization|password)""?\s*[=:]\s*""?(?:(?:bearer|basic)\s+)?)[^\s,;}""]+")]
    private static partial Regex TokenRegex();

    [GeneratedRegex(@"[\w.+-]+@[\w.-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"recording_\d{8}_\d{6}(?:_\d+)?")]
    private static partial Regex RecordingFileNameRegex();
}
