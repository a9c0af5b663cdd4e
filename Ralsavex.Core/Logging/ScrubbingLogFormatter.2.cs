/*
 * Formats each event with a fixed plain-text template into a buffer, then scrubs the whole line,
 * exception text included, before writing it to the sink's writer.
 */
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Ralsavex.Core.Logging;

/// <summary>
/// Plain-text log line formatter that passes every formatted line through
/// <see cref="LogScrubber"/>, replacing user-profile paths, token-shaped literals, email-like
/// literals, and recording names with redacted markers.
/// </summary>
public sealed class ScrubbingLogFormatter : ITextFormatter
{
    private readonly MessageTemplateTextFormatter _inner = new(
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}");

    public void Format(LogEvent logEvent, TextWriter output)
    {
        using var capture = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
        _inner.Format(logEvent, capture);
        // Nothing reaches the output unscrubbed, because the inner formatter writes only to the
        // local buffer.
        output.Write(LogScrubber.Scrub(capture.ToString()));
    }
}
