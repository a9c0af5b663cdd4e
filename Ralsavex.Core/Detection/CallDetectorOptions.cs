/*
 * Timing of the call detector: how long after start it waits before the first scan, how often it
 * scans, and how long a call whose window has gone stays alive (longer for a browser, whose
 * restart reopens the meeting tab). The grace wait itself is replaceable so the countdown can run
 * without real time.
 */
namespace Ralsavex.Core.Detection;

/// <summary>Timing of <see cref="ProcessCallDetector"/>.</summary>
public sealed class CallDetectorOptions
{
    /// <summary>Wait after start before the first scan, so the program's own start is not slowed.</summary>
    public TimeSpan StartupDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Interval between two scans of the call windows.</summary>
    public TimeSpan TickInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How long a native client's call stays after its window went away.</summary>
    public TimeSpan GracePeriod { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>How long a browser call stays after its window went away: a browser restart
    /// takes longer to bring the meeting tab back.</summary>
    public TimeSpan BrowserGracePeriod { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The grace countdown; <see cref="Task.Delay(TimeSpan, CancellationToken)"/> unless replaced.</summary>
    public Func<TimeSpan, CancellationToken, Task> GraceDelayFactory { get; init; } =
        static (delay, ct) => Task.Delay(delay, ct);
}
