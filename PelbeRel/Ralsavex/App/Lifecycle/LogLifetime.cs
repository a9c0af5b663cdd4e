using System.Windows;
using Serilog;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// Closes the process-global log exactly once.
/// </summary>
public static class LogLifetime
{
    private static readonly LogLifetimeCloser End = new(Log.CloseAndFlush);

    public static void Close() => End.Close();
}

/// Seam between the once-only guard and Log.CloseAndFlush, so the guard can be tested without
/// disposing the real process-global log.
internal sealed class LogLifetimeCloser
{
    private int _closed;
    private readonly Action _close;

    public LogLifetimeCloser(Action close) => _close = close;

    public void Close()
    {
        // Atomic swap lets only the first caller, on any thread, run the close; later calls return
        // even if that close threw.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;
        try { _close(); }
        catch
        {
            // Best effort: a failing close is ignored.
        }
    }
}
