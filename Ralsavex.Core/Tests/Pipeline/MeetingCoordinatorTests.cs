/*
 * The recording engine's state rules over a scripted capture: start, pause and stop with the job
 * they leave; a start that fails; a capture that fails mid-recording and a stop that has to be
 * retried.
 */
using Ralsavex.Core.Audio;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Tests.Server;

namespace Ralsavex.Core.Tests.Pipeline;

/// <summary>
/// Tests in this collection never run in parallel with each other, which matters because
/// RecordingWorkload.IsRecording is static state that every test here reads.
/// </summary>
[Collection(PipelineCollection.Name)]
public sealed class MeetingCoordinatorTests
{
    [Fact]
    public async Task StartPauseStop_RecordsTheStates_AndQueuesAJobWithoutThePausedTime()
    {
        await using var host = await PipelineHost.StartAsync();
        host.Capture.Folder = host.Recordings;
        var coordinator = host.Coordinator;
        // The start time is taken from the host's clock before starting, and the clock is not
        // moved before the start, so the queued job's CreatedAt must equal it exactly.
        var started = host.Now;

        await coordinator.StartRecordingAsync(RecordingStartSource.Call, CancellationToken.None);
        Assert.Equal(CoordinatorState.Recording(started, RecordingStartSource.Call), coordinator.State);
        Assert.True(coordinator.IsCaptureActive && RecordingWorkload.IsRecording);
        // A second start while recording changes nothing.
        await coordinator.StartRecordingAsync(RecordingStartSource.Automatic, CancellationToken.None);
        Assert.Equal(RecordingStartSource.Call, coordinator.State.StartSource);

        host.Now += TimeSpan.FromSeconds(10);
        await coordinator.TogglePauseAsync(CancellationToken.None);
        Assert.True(coordinator.IsPaused);
        host.Now += TimeSpan.FromSeconds(30);
        // Worked example: 10 s recorded, then 30 s paused, gives 10 s of recorded time, because
        // paused time does not count.
        Assert.Equal(TimeSpan.FromSeconds(10), coordinator.RecordedElapsed(host.Now));
        await coordinator.TogglePauseAsync(CancellationToken.None);
        host.Now += TimeSpan.FromSeconds(30);
        await coordinator.StopRecordingAsync(RecordingStopReason.Hotkey, CancellationToken.None);

        // The scripted capture records each pause call in order: true on pausing, false on
        // resuming.
        Assert.Equal([true, false], host.Capture.PauseCalls);
        Assert.Equal(CoordinatorState.Idle(RecordingStopReason.Hotkey), coordinator.State);
        Assert.False(coordinator.IsCaptureActive || coordinator.IsPaused || RecordingWorkload.IsRecording);
        var job = Assert.Single(host.Queue.Snapshot());
        // The host clock moved 10 + 30 + 30 = 70 s, but only 10 + 30 = 40 s were recorded, since
        // the 30 s paused are left out of the duration.
        Assert.Equal(TimeSpan.FromSeconds(40), job.Duration);
        // One pause of 30 s, counted in whole seconds.
        Assert.Equal((1, 30), (job.PauseCount, job.PausedSeconds));
        Assert.Equal((started, "ru", "Анна"), (job.CreatedAt, job.Language, job.UserName));
        // The sidecar found from the job's mic path holds the timestamp the scripted capture
        // produced, which ties the job to that capture.
        Assert.Equal(host.Capture.Timestamp, Ralsavex.Core.Recovery.RecordingSidecars.ForMicPath(job.MicPath)!.Timestamp);
        // Pausing while idle does nothing.
        await coordinator.TogglePauseAsync(CancellationToken.None);
        // Exactly one false means the idle toggle sent no further resume call to the capture.
        Assert.Single(host.Capture.PauseCalls, false);
    }

    [Fact]
    public async Task FailedStart_IsAnErrorWithItsReason_AndTheNextStartWorks()
    {
        await using var host = await PipelineHost.StartAsync();
        host.Capture.Folder = host.Recordings;
        host.Capture.StartFailure = new IOException("device busy");

        // A failed start throws to the caller and also puts the coordinator into Error mode.
        await Assert.ThrowsAsync<IOException>(() =>
            host.Coordinator.StartRecordingAsync(RecordingStartSource.User, CancellationToken.None));

        Assert.Equal(CoordinatorMode.Error, host.Coordinator.State.Mode);
        // Only the start of the failure text is checked, so the reason after it can vary.
        Assert.StartsWith("Не удалось начать запись", host.Coordinator.LastFailure);
        Assert.False(host.Coordinator.IsCaptureActive || host.Coordinator.CanRetryStop || RecordingWorkload.IsRecording);
        // Acknowledging a failure clears LastFailure.
        host.Coordinator.AcknowledgeLastFailure();
        Assert.Null(host.Coordinator.LastFailure);

        // Error mode does not block a new start once the capture stops failing.
        host.Capture.StartFailure = null;
        await host.Coordinator.StartRecordingAsync(RecordingStartSource.User, CancellationToken.None);
        Assert.Equal(CoordinatorMode.Recording, host.Coordinator.State.Mode);
    }

    [Fact]
    public async Task CaptureFailure_StopsTheRecording_AndAFailedStopCanBeRetriedKeepingTheAudio()
    {
        await using var host = await PipelineHost.StartAsync();
        host.Capture.Folder = host.Recordings;
        await host.Coordinator.StartRecordingAsync(RecordingStartSource.User, CancellationToken.None);
        host.Now += TimeSpan.FromMinutes(5);
        // The automatic stop after the failure fails too: the recording stays held.
        host.Capture.StopFailure = new IOException("file locked");

        // The coordinator reacts to a capture failure on its own, so the checks below poll with
        // EventuallyAsync instead of awaiting a call.
        host.Capture.Fail(new IOException("device gone"), new IOException("device gone"));

        Assert.True(await ServerTestHost.EventuallyAsync(() => host.Coordinator.CanRetryStop));
        Assert.Equal(CoordinatorMode.Error, host.Coordinator.State.Mode);
        Assert.True(host.Coordinator.IsCaptureActive);
        // No job is queued while the stop has not succeeded.
        Assert.Empty(host.Queue.Snapshot());
        Assert.True(await ServerTestHost.EventuallyAsync(() =>
            host.Toasts.Shown.Any(t => t.Cause == "recording:stopped:capture")));

        // "Retry stop" keeps what was recorded; the failure notice stays.
        await host.Coordinator.StopRecordingAsync(CancellationToken.None);

        var job = Assert.Single(host.Queue.Snapshot());
        // The clock moved five minutes before the failure and not after it, so the kept audio is
        // five minutes long.
        Assert.Equal(TimeSpan.FromMinutes(5), job.Duration);
        // A successful retry keeps the coordinator in Error mode.
        Assert.Equal(CoordinatorMode.Error, host.Coordinator.State.Mode);
        Assert.False(host.Coordinator.IsCaptureActive || host.Coordinator.CanRetryStop);
    }
}
