/*
 * Lets at most one call pass per fixed time window, timed by an injected clock, with a lock making
 * the check and the update one step.
 */
using Ralsavex.Core.Detection;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// At most one pass per fixed window (noise hygiene). Injectable clock (IClock) for
/// time-based tests.
/// </summary>
internal sealed class WindowThrottle
{
    private readonly TimeSpan _window;
    private readonly object _gate = new();
    private readonly IClock _clock;
    private DateTimeOffset? _lastPassed;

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
            // If nothing has passed yet, the call passes. With a 10 s window, calls at 0 s, 9 s
            // and 10 s give pass, fail, pass.
            if (_lastPassed is { } last && now - last < _window) return false;
            _lastPassed = now;
            return true;
        }
    }
}
