/*
 * Debounces recording actions by refusing any claim within 200 ms of the last accepted one.
 */
namespace Ralsavex.Core.Pipeline;

/// <summary>
/// 200 ms coalescing, so a doubled press delivered by the OS triggers only
/// one action.
/// </summary>
public sealed class StopwatchActionGate : IRecordingActionGate
{
    private static readonly long IntervalMs = 200;

    private readonly object _lock = new();
    private long _lastTriggerMs;

    public bool TryClaim()
    {
        lock (_lock)
        {
            var now = Environment.TickCount64;
            // Refused presses do not move the window: accepted at 10,000 ms, refused at 10,150,
            // accepted at 10,300.
            if (now - _lastTriggerMs < IntervalMs) return false;

            _lastTriggerMs = now;
            return true;
        }
    }
}
