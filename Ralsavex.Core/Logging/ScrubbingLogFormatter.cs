/*
 * Serilog formatter that renders each event with a fixed line template into a buffer. It then
 * writes the whole rendered text, exception included, to the real output through the log scrubber.
 */
using System.Globalization;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Ralsavex.Core.Logging;

/// <summary>
/// The file sink's formatter: Serilog's default line shape, then LogScrubber over the whole
/// formatted event, so a multi-line exception body is scrubbed before it reaches disk.
/// </summary>
public sealed class ScrubbingLogFormatter : ITextFormatter
{
    private readonly MessageTemplateTextFormatter _inner = new("{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}");

    public void Format(LogEvent logEvent, TextWriter output)
    {
        using var buffer = new StringWriter(CultureInfo.InvariantCulture);
        _inner.Format(logEvent, buffer);
        // No profile argument is passed, so each event is scrubbed against the live user profile.
        output.Write(LogScrubber.Scrub(buffer.ToString()));
    }
}
