/*
 * Gate that admits a call only when the whole window has passed since the last admitted call, with
 * time read from the injected clock.
 */
using Ralsavex.Core.Detection;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// Lets at most one call through per time window.
/// </summary>
internal sealed class WindowThrottle
{
    private readonly TimeSpan _window;
    private readonly IClock _clock;
    private DateTimeOffset? _lastPassed;
    private readonly object _gate = new();

    public WindowThrottle(TimeSpan window, IClock clock)
    {
        _window = window;
        _clock = clock;
    }

    public bool TryPass()
    {
        lock (_gate)
        {
            var now = _clock.UtcNow;
            // The field is null before the first pass, so the first call always passes; with a 5 s
            // window and a pass at t=0, t=3 is rejected and t=5 passes, and a rejection leaves the
            // window unchanged.
            if (_lastPassed is { } last && now - last < _window)
            {
                return false;
            }

            _lastPassed = now;
            return true;
        }
    }
}
