/*
 * The meeting coordinator as the toast dispatcher and the hotkey service see it: it records each
 * start and stop it is asked for (with the start source and stop reason the caller names) and
 * moves its State between Idle and Recording, raising PropertyChanged as the real one does.
 */
using System.ComponentModel;
using Ralsavex.Core.Pipeline;

namespace Ralsavex.App.Tests.Fakes;

internal sealed class FakeMeetingCoordinator : IMeetingCoordinator
{
    private readonly List<string> _calls = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    public CoordinatorState State { get; private set; } = CoordinatorState.Idle();
    public bool IsPaused { get; private set; }

    /// <summary>"start:{source}", "stop:{reason}" and "pause", in the order asked.</summary>
    public IReadOnlyList<string> Calls
    {
        get { lock (_calls) return _calls.ToList(); }
    }

    public Task StartRecordingAsync(CancellationToken cancellationToken) =>
        StartRecordingAsync(RecordingStartSource.Manual, cancellationToken);

    public Task StartRecordingAsync(RecordingStartSource source, CancellationToken cancellationToken)
    {
        Record("start:" + source);
        SetState(CoordinatorState.Recording(DateTime.UtcNow, source));
        return Task.CompletedTask;
    }

    public Task StopRecordingAsync(CancellationToken cancellationToken) =>
        StopRecordingAsync(RecordingStopReason.User, cancellationToken);

    public Task StopRecordingAsync(RecordingStopReason reason, CancellationToken cancellationToken)
    {
        Record("stop:" + reason);
        SetState(CoordinatorState.Idle(reason));
        return Task.CompletedTask;
    }

    public Task TogglePauseAsync(CancellationToken cancellationToken)
    {
        Record("pause");
        IsPaused = !IsPaused;
        return Task.CompletedTask;
    }

    private void Record(string call)
    {
        lock (_calls) _calls.Add(call);
    }

    private void SetState(CoordinatorState state)
    {
        State = state;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
    }
}
