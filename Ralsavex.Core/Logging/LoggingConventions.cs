/*
 * Static helpers that shape values for log lines: an audio path cut to its file name, a title cut
 * to a fixed length, and a fixed redaction marker.
 */
namespace Ralsavex.Core.Logging;

/// <summary>
/// Alt-get's logging conventions (dev-spec Logging infrastructure): the formatting/truncation/
/// redaction helpers every component uses, so logs read as one story. Serilog's message
/// template + the scrubbing sink (LogScrubber.cs) enforce machine redaction; these helpers are
/// the human standard.
/// </summary>
public static class LoggingConventions
{
    /// <summary>Audio file basename ONLY for logs — never a directory (redaction by convention).</summary>
    public static string AudioBaseName(string? path)
        => string.IsNullOrEmpty(path) ? "(null)" : Path.GetFileName(path);

    /// <summary>Recording titles truncated to 40 chars + ellipsis for logs (raw lives in the DB).</summary>
    public static string TruncateTitle(string? title)
    {
        if (string.IsNullOrEmpty(title)) return "(empty)";
        // A title of 40 characters or fewer is kept as is. A 45-character title becomes its first
        // 40 characters plus '…', 41 in all.
        return title.Length <= MaxTitleLength ? title : title[..MaxTitleLength] + '…';
    }

    /// <summary>Logged where removed tokens/auth would otherwise appear (values are scrubbed too).</summary>
    public static string Redacted() => "[REDACTED]";

    private const int MaxTitleLength = 40;
}
