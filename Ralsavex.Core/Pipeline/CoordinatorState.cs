/*
 * Immutable snapshot of the recording engine's mode. It is built through the static factories, and
 * each one sets only the fields that mean something in that mode.
 */
namespace Ralsavex.Core.Pipeline;

public sealed record CoordinatorState
{
    public CoordinatorMode Mode { get; init; } = CoordinatorMode.Idle;
    public DateTime? StartedAt { get; init; }
    public RecordingStartSource StartSource { get; init; } = RecordingStartSource.Manual;
    public string? ErrorMessage { get; init; }
    public RecordingStopReason? StopReason { get; init; }

    public static CoordinatorState Idle() => new() { Mode = CoordinatorMode.Idle };

    /// <summary>
    /// This overload tells observers why the last recording ended; the parameterless Idle leaves
    /// StopReason null.
    /// </summary>
    public static CoordinatorState Idle(RecordingStopReason stoppedBecause) => new()
    {
        Mode = CoordinatorMode.Idle,
        StopReason = stoppedBecause,
    };

    public static CoordinatorState Recording(DateTime startedAt,
        RecordingStartSource source = RecordingStartSource.Manual)
        => new()
        {
            Mode = CoordinatorMode.Recording,
            StartedAt = startedAt,
            StartSource = source,
        };
    public static CoordinatorState Starting(RecordingStartSource source) =>
        new() { Mode = CoordinatorMode.Starting, StartSource = source };

    /// <summary>
    /// Stopping carries StartedAt and StartSource over from the recording, so elapsed time and
    /// origin stay available until the stop completes.
    /// </summary>
    public static CoordinatorState Stopping(DateTime startedAt,
        RecordingStopReason reason, RecordingStartSource source) =>
        new()
        {
            Mode = CoordinatorMode.Stopping,
            StartedAt = startedAt,
            StopReason = reason,
            StartSource = source,
        };

    /// <summary>
    /// Error leaves StartedAt null, so RecordedElapsed reports zero, and StartSource falls back to
    /// Manual.
    /// </summary>
    public static CoordinatorState Error(string message)
        => new() { Mode = CoordinatorMode.Error, ErrorMessage = message };
}
