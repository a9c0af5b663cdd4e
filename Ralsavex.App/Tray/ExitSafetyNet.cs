/*
 * The last guard of a tray exit: once armed, a timer on the thread pool (not the UI dispatcher,
 * which may be the thing that hangs) runs the given action if the process is still alive when the
 * delay is over. A normal exit ends the process first and the timer dies with it. Only the first
 * arming counts, so a second Exit click cannot push the deadline out.
 */
namespace Ralsavex.App.Tray;

/// <summary>Ends a shutdown that takes too long.</summary>
public static class ExitSafetyNet
{
    /// <summary>Held here so the timer is not collected before it fires.</summary>
    private static Timer? _timer;

    /// <summary>Runs <paramref name="onTimeout"/> once after <paramref name="delay"/>.</summary>
    public static void Arm(TimeSpan delay, Action onTimeout)
    {
        var timer = new Timer(_ => onTimeout(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        if (Interlocked.CompareExchange(ref _timer, timer, null) is not null)
        {
            // Already armed: the first deadline stands.
            timer.Dispose();
            return;
        }

        timer.Change(delay, Timeout.InfiniteTimeSpan);
    }
}
