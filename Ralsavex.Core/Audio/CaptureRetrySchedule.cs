/*
 * Lets concurrent callers share one retry clock: each passes a monotonic time to IsDue, and one
 * caller per elapsed interval wins and moves the clock forward.
 */
using System.Threading;

namespace Ralsavex.Core.Audio;

// Timing of a capture source's quiet retries: tells whether an interval has passed since the last attempt,
// without sleeping between attempts.
internal sealed class CaptureRetrySchedule
{
    public CaptureRetrySchedule(TimeSpan interval) => _interval = interval;

    /// <summary>Relative to the same origin as <see cref="IsDue"/> — never wall time, which can go backwards.</summary>
    public void Reset(TimeSpan now) => Interlocked.Exchange(ref _lastTicks, now.Ticks);

    /// <summary>True once per interval, however many threads ask.</summary>
    public bool IsDue(TimeSpan now)
    {
        long last = Interlocked.Read(ref _lastTicks);
        // The compare-exchange against the value just read lets only one racing caller succeed;
        // the others find it changed and get false.
        return now.Ticks - last >= _interval.Ticks
            && Interlocked.CompareExchange(ref _lastTicks, now.Ticks, last) == last;
    }

    private readonly TimeSpan _interval;
    /// <summary>
    /// Starts at 0, so without Reset the first attempt is due once now reaches the interval.
    /// </summary>
    private long _lastTicks;
}
