/*
 * Shortens values before they go into log lines: paths to file names, titles to a fixed length,
 * secrets to a marker.
 */
namespace Ralsavex.Core.Logging;

/// <summary>
/// Helpers that keep log lines free of full paths and long titles: basenames only, truncated
/// titles.
/// </summary>
public static class LoggingConventions
{
    private const int MaxTitleLength = 40;

    /// <summary>File-name-only form of a path; the directory is never logged.</summary>
    public static string AudioBaseName(string? path) =>
        string.IsNullOrEmpty(path) ? "(null)" : Path.GetFileName(path);

    /// <summary>The first 40 characters of a meeting title with a typographical ellipsis appended
    /// when truncation happened; an empty or missing title is rendered as the literal "(empty)".</summary>
    public static string TruncateTitle(string? title)
    {
        if (string.IsNullOrEmpty(title))
        {
            return "(empty)";
        }

        // A 45-character title keeps its first 40 characters plus the ellipsis, 41 in all; a title
        // of exactly 40 characters comes back unchanged.
        return title.Length <= MaxTitleLength ? title : title[..MaxTitleLength] + "…";
    }

    /// <summary>The literal <c>[REDACTED]</c> marker that stands in for a secret in a log line.</summary>
    public static string Redacted() => "[REDACTED]";
}
