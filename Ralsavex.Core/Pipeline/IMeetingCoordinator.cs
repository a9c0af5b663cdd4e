/*
 * Contract for the meeting recording lifecycle, which UI callers drive and observe through
 * PropertyChanged. Implementations must supply only State, IsPaused and the start, stop and pause
 * methods. The other members have defaults that are derived from State or do nothing, so an
 * implementation overrides them only when it tracks more.
 */
using System.ComponentModel;

namespace Ralsavex.Core.Pipeline;

/// <summary>
/// Public meeting lifecycle API.
/// </summary>
public interface IMeetingCoordinator : INotifyPropertyChanged
{
    CoordinatorState State { get; }
    bool IsPaused { get; }

    Task StartRecordingAsync(CancellationToken cancellationToken);
    Task StopRecordingAsync(CancellationToken cancellationToken);
    Task TogglePauseAsync(CancellationToken cancellationToken);

    /// <summary>True when the engine is recording, starting or stopping a recording.
    /// End-session callers ask THIS rather than re-reading State.Mode after an
    /// await, since a mode read goes stale while the stop itself is in flight.
    /// </summary>
    bool IsCaptureActive =>
        State.Mode is CoordinatorMode.Recording
            or CoordinatorMode.Starting or CoordinatorMode.Stopping;
    /// <summary>
    /// True only when ERROR left a real lease the user can still settle. Any
    /// non-error mode has nothing to retry: showing "Retry stop" then would
    /// invite a no-op click and hide Start from an already-idle session.
    /// </summary>
    bool CanRetryStop => State.Mode is CoordinatorMode.Error && IsCaptureActive;

    /// <summary>
    /// Synchronous last-chance hook before a suspend or shutdown. The default
    /// does nothing.
    /// </summary>
    void QuiesceForSuspend() { }

    /// <summary>
    /// By default the source is dropped and the token-only start runs, so an implementation that
    /// does not override this never records where a start came from.
    /// </summary>
    Task StartRecordingAsync(RecordingStartSource source, CancellationToken cancellationToken)
        => StartRecordingAsync(cancellationToken);
    /// <summary>
    /// Likewise, the default discards the stop reason.
    /// </summary>
    Task StopRecordingAsync(RecordingStopReason reason, CancellationToken cancellationToken)
        => StopRecordingAsync(cancellationToken);

    /// <summary>
    /// Returns no failure text by default, so callers see none unless the implementation overrides
    /// this.
    /// </summary>
    string? LastFailure => null;

    /// <summary>Clears the operator's failure notice without changing the durable
    /// work already accepted by the engine or ledger.</summary>
    void AcknowledgeLastFailure() { }

    /// <summary>
    /// Elapsed recording time given a caller-supplied instant. No I/O; the
    /// instant is the caller's boundary, not ours.
    /// </summary>
    TimeSpan RecordedElapsed(DateTime utcNow) =>
        State.StartedAt is { } started ? utcNow - started : TimeSpan.Zero;
}
