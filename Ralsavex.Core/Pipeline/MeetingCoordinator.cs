/*
 * The recording engine behind every start and stop (tray, main window, hotkey, toast,
 * auto-record): it drives the audio capture, keeps CoordinatorState, turns capture events into
 * toasts, watches the free disk space while recording, and hands each finished recording to the
 * processing queue. One lifecycle step runs at a time.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Detection;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Pipeline;

/// <summary>
/// The recording engine: it starts and stops the audio capture and tracks pause time. On stop, a
/// recording shorter than three seconds goes to a side folder; anything longer becomes a
/// ProcessingJob that is enqueued. Start, stop, pause toggle and the stops the engine makes on its
/// own after a capture failure or low disk space all wait on one semaphore, so lifecycle steps
/// never overlap. State changes reach observers through PropertyChanged. Capture events and
/// low-disk checks become toasts that are never awaited. The pause fields sit behind a separate
/// lock because RecordedElapsed reads them from any thread, outside the semaphore.
/// </summary>
public sealed class MeetingCoordinator : IMeetingCoordinator, IDisposable
{
    /// <summary>A recording shorter than this has nothing to transcribe; it goes to the tooshort folder.</summary>
    public static readonly TimeSpan MinimumDuration = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The subfolder, beside the microphone track, that MoveToTooShortAsync moves short recordings
    /// into.
    /// </summary>
    internal const string TooShortFolder = "tooshort";

    private readonly IAudioCapture _capture;
    private readonly IProcessingQueue _queue;
    private readonly ISettingsStore _settings;
    private readonly IFreeSpaceProbe _freeSpace;
    private readonly IToastNotificationService _toast;
    private readonly ILogger<MeetingCoordinator> _log;
    private readonly ICallDetector? _callDetector;
    private readonly IRecordingsOwnershipStore? _ownership;
    /// <summary>
    /// Serialises lifecycle steps with a count of one. Start, stop, pause toggle and
    /// StopByItselfAsync each wait on it, so a stop can never overlap a start that is still opening
    /// the capture.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Guards the pause fields below, which RecordedElapsed reads without holding the lifecycle
    /// semaphore.
    /// </summary>
    private readonly object _pauseLock = new();

    private CoordinatorState _state = CoordinatorState.Idle();
    /// <summary>
    /// True from a successful capture start until a stop succeeds. After a failed stop it follows
    /// the capture's IsRecording, which lets an Error state still count as active capture. It is
    /// volatile because timer and capture-failure callbacks read it outside the semaphore.
    /// </summary>
    private volatile bool _leaseHeld;
    /// <summary>
    /// The user-facing text of the latest failure. SetState never clears it, so it outlives the
    /// Error state until AcknowledgeLastFailure clears it.
    /// </summary>
    private string? _lastFailure;
    private bool _isPaused;
    /// <summary>
    /// Pause count and accumulated pause time of the current recording. _pausedAtUtc is non-null
    /// only while paused; its open span is added to _pausedTotal on resume or on stop.
    /// </summary>
    private int _pauseCount;
    private TimeSpan _pausedTotal;
    private DateTime? _pausedAtUtc;
    /// <summary>When the held recording began; an Error state no longer carries it.</summary>
    private DateTime _recordingStartedAt;
    /// <summary>
    /// The disk-space timer. It is swapped with Interlocked, so a new watch disposes the previous
    /// timer and a concurrent stop disposes a given timer once.
    /// </summary>
    private Timer? _diskTimer;
    /// <summary>
    /// 0 until the first Dispose, which sets it to 1 with Interlocked so its body runs once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// The clock behind the start, pause and stop times and so behind every duration. It is
    /// internal and settable, so it can be replaced.
    /// </summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public MeetingCoordinator(
        IAudioCapture capture,
        IProcessingQueue queue,
        ISettingsStore settings,
        IFreeSpaceProbe freeSpace,
        IToastNotificationService toast,
        ILogger<MeetingCoordinator> log,
        ICallDetector? callDetector = null,
        IRecordingsOwnershipStore? ownership = null)
    {
        _capture = capture;
        _queue = queue;
        _settings = settings;
        _freeSpace = freeSpace;
        _toast = toast;
        _log = log;
        _callDetector = callDetector;
        _ownership = ownership;

        // The Failed handler is a named method, so Dispose can detach it; the handlers below are
        // lambdas and stay attached.
        _capture.Failed += OnCaptureFailed;
        _capture.MicrophoneSwitched += (_, e) => Notify(ToastTemplates.MicrophoneSwitched(e.DeviceName));
        _capture.MicrophoneLost += (_, _) => Notify(ToastTemplates.MicrophoneLost());
        _capture.MicrophoneSilent += (_, _) => Notify(ToastTemplates.MicrophoneSilent());
        _capture.SystemAudioLostMidRecording += (_, _) => Notify(ToastTemplates.SystemAudioLost());
        _capture.SystemAudioRestored += (_, _) => Notify(ToastTemplates.SystemAudioRestored());
        // Falls back to the word for a call when no call detector was given or it reports no
        // current call.
        _capture.SystemAudioSilentWhileTalking += (_, _) =>
            Notify(ToastTemplates.OtherSideSilent(_callDetector?.CurrentCall?.AppName ?? "звонок"));
        _capture.SystemOutputUnavailable += (_, _) => Notify(ToastTemplates.SystemAudioUnavailable());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Read volatile to pair with the Volatile.Write in SetState, which runs both on the lifecycle
    /// path and on capture-failure callbacks.
    /// </summary>
    public CoordinatorState State => Volatile.Read(ref _state);

    public bool IsPaused
    {
        get { lock (_pauseLock) return _isPaused; }
    }

    /// <summary>
    /// Also true in Error while the failed capture still holds its recording, so the user can
    /// still stop it and keep what was recorded.
    /// </summary>
    public bool IsCaptureActive =>
        State.Mode is CoordinatorMode.Recording or CoordinatorMode.Starting or CoordinatorMode.Stopping
        || (State.Mode is CoordinatorMode.Error && _leaseHeld);

    /// <summary>
    /// True only in Error while the capture still holds its recording, the one case where another
    /// stop can still save what was recorded.
    /// </summary>
    public bool CanRetryStop => State.Mode is CoordinatorMode.Error && IsCaptureActive;

    public string? LastFailure => Volatile.Read(ref _lastFailure);

    public void AcknowledgeLastFailure()
    {
        // Exchange clears the failure atomically, and no change is raised when it was already
        // null.
        if (Interlocked.Exchange(ref _lastFailure, null) is null) return;
        Raise(nameof(LastFailure));
    }

    /// <summary>Time recorded so far, without the paused spans.</summary>
    public TimeSpan RecordedElapsed(DateTime utcNow)
    {
        // Zero when the state has no start time. Example: started 10:00:00, paused 10:01:00 to
        // 10:01:20, now 10:02:00 gives 120 s minus 20 s = 100 s. While paused, the open span
        // counts as paused, so the value stops growing. A negative result is clamped to zero.
        if (State.StartedAt is not { } started) return TimeSpan.Zero;
        TimeSpan paused;
        lock (_pauseLock)
            paused = _pausedTotal + (_pausedAtUtc is { } at ? utcNow - at : TimeSpan.Zero);
        var elapsed = utcNow - started - paused;
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    public void QuiesceForSuspend() => _capture.QuiesceForSuspend();

    public Task StartRecordingAsync(CancellationToken cancellationToken) =>
        StartRecordingAsync(RecordingStartSource.Manual, cancellationToken);

    public async Task StartRecordingAsync(RecordingStartSource source, CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A second start is ignored, not queued, while a recording is starting, running,
            // stopping, or held in Error after a failure.
            if (IsCaptureActive)
            {
                _log.LogInformation("Start ignored: a recording is already {Mode}", State.Mode);
                return;
            }

            // Starting is published before the free-space check and the capture start. The
            // low-space toast only warns; the start goes ahead either way.
            SetState(CoordinatorState.Starting(source));
            var available = _freeSpace.AvailableBytes();
            if (DiskSpacePolicy.ShouldWarnBeforeStart(available))
                Notify(ToastTemplates.LowDiskSpaceBeforeRecording(available!.Value));

            try
            {
                // The capture is given the server URL from the current settings before it starts.
                _capture.SetServerOrigin(_settings.Current.ServerUrl);
                await _capture.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled start returns to Idle without recording a failure, and the
                // cancellation still reaches the caller.
                SetState(CoordinatorState.Idle());
                throw;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Recording did not start");
                // Any other start failure becomes Error with a user-facing message and is
                // rethrown. _leaseHeld stays false, so a later stop ignores it.
                EnterError("Не удалось начать запись: " + UserFacing.Describe(ex) + ".");
                throw;
            }

            // Set only once the capture has really started, so a stop that arrives later finds
            // something to stop.
            _leaseHeld = true;
            // A static flag that stays true while the capture runs; every stop outcome clears it.
            RecordingWorkload.IsRecording = true;
            // Pause bookkeeping is reset for the new recording.
            lock (_pauseLock)
            {
                _isPaused = false;
                _pauseCount = 0;
                _pausedTotal = TimeSpan.Zero;
                _pausedAtUtc = null;
            }
            // Kept in its own field too, because StopCoreAsync still needs the start time when the
            // state has become Error.
            _recordingStartedAt = UtcNow();
            SetState(CoordinatorState.Recording(_recordingStartedAt, source));
            // IsPaused changed through the reset above, and SetState does not raise it.
            Raise(nameof(IsPaused));
            StartDiskWatch();
            _log.LogInformation("Recording started ({Source})", source);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public Task StopRecordingAsync(CancellationToken cancellationToken) =>
        StopRecordingAsync(RecordingStopReason.User, cancellationToken);

    public async Task StopRecordingAsync(RecordingStopReason reason, CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Stop is decided by _leaseHeld, not by the mode. A retry from Error after a failed
            // stop still works, and an Error left by a failed start has nothing to stop.
            if (!_leaseHeld)
            {
                _log.LogInformation("Stop ignored: nothing is being recorded");
                return;
            }
            await StopCoreAsync(reason, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task TogglePauseAsync(CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Pausing applies only in Recording; in Starting, Stopping or Error the toggle does
            // nothing.
            if (State.Mode != CoordinatorMode.Recording) return;
            bool paused;
            lock (_pauseLock)
            {
                // Example: pausing at 10:05 opens a span at 10:05; resuming at 10:07 adds two
                // minutes to _pausedTotal and clears the span. A resume without an open span
                // leaves the total unchanged.
                paused = !_isPaused;
                var now = UtcNow();
                if (paused)
                {
                    _pauseCount++;
                    _pausedAtUtc = now;
                }
                else if (_pausedAtUtc is { } at)
                {
                    _pausedTotal += now - at;
                    _pausedAtUtc = null;
                }
                _isPaused = paused;
            }
            // The capture is told after the lock is released, so the pause lock is never held
            // across a call into the capture.
            _capture.SetPaused(paused);
            _log.LogInformation(paused ? "Recording paused" : "Recording resumed");
            Raise(nameof(IsPaused));
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Stops the capture and hands the recording on. <paramref name="reason"/> null means the
    /// engine stopped on its own (capture failure, low disk).
    /// </summary>
    private async Task StopCoreAsync(RecordingStopReason? reason, CancellationToken cancellationToken)
    {
        // Only Recording moves to Stopping, and a null reason shows as User there. From Error, on
        // a retry or the stop after a capture failure, the mode stays Error.
        var before = State;
        var startedAt = _recordingStartedAt;
        if (before.Mode is CoordinatorMode.Recording)
            SetState(CoordinatorState.Stopping(startedAt, reason ?? RecordingStopReason.User, before.StartSource));
        // The timer is disposed before the capture stops, so no further disk checks fire for this
        // recording.
        StopDiskWatch();

        // Read before StopAsync, so the job and the moved files carry the ownership of the capture
        // that produced them.
        var ownership = _capture.OwnershipContext;
        (string MicPath, string SysPath) paths;
        try
        {
            paths = await _capture.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // If the capture still reports recording, the lease stays held and the user can retry
            // the stop. Otherwise the recording counts as gone and later stops are ignored.
            _leaseHeld = _capture.IsRecording;
            RecordingWorkload.IsRecording = false;
            _log.LogError(ex, "Recording did not stop cleanly");
            EnterError("Не удалось остановить запись: " + UserFacing.Describe(ex) + ".");
            throw;
        }

        _leaseHeld = false;
        RecordingWorkload.IsRecording = false;
        var now = UtcNow();
        int pauseCount;
        TimeSpan paused;
        lock (_pauseLock)
        {
            // A recording stopped while paused closes its open span at the stop time, so that
            // pause counts in the total.
            if (_pausedAtUtc is { } at) _pausedTotal += now - at;
            _pausedAtUtc = null;
            _isPaused = false;
            pauseCount = _pauseCount;
            paused = _pausedTotal;
        }
        Raise(nameof(IsPaused));

        // Example: started 10:00:00, stopped 10:00:05 with 3 s paused gives 2 s. That is below
        // MinimumDuration, so the files are moved aside instead of queued.
        var duration = now - startedAt - paused;
        if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
        var sidecars = RecordingSidecars.ForMicPath(paths.MicPath);
        // The key may be null; the job then gets a fresh Guid instead of an id derived from the
        // timestamp, and the toast carries no key.
        var key = sidecars?.Timestamp;
        try
        {
            if (duration < MinimumDuration)
            {
                await MoveToTooShortAsync(paths, sidecars, ownership).ConfigureAwait(false);
                Notify(ToastTemplates.RecordingTooShort(MinimumDuration.TotalSeconds, key));
                _log.LogInformation("Recording too short ({Seconds:0.0} s) — moved aside", duration.TotalSeconds);
            }
            else
            {
                var settings = _settings.Current;
                var job = new ProcessingJob
                {
                    Id = key is null ? Guid.NewGuid() : RecordingJobId.ForTimestamp(key),
                    CreatedAt = startedAt,
                    MicPath = paths.MicPath,
                    SystemPath = paths.SysPath,
                    Duration = duration,
                    PauseCount = pauseCount,
                    PausedSeconds = (int)Math.Round(paused.TotalSeconds),
                    Language = ProcessingJob.NormalizeLanguage(settings.TranscriptionLanguage),
                    UserName = ProcessingJob.NormalizeUserName(settings.UserName ?? string.Empty),
                    ModelVariant = ProcessingJob.ModelVariantOf(settings),
                    OwnershipContext = ownership,
                };
                // Once enqueued, the recording belongs to the processing queue; this class does
                // not touch its files again.
                _queue.Enqueue(job);
                _log.LogInformation("Recording {Key} queued for processing ({Minutes:0.0} min)", key, duration.TotalMinutes);
            }
        }
        finally
        {
            // A failed capture stays in Error so its notice remains; any other stop ends idle.
            if (State.Mode is not CoordinatorMode.Error)
                SetState(reason is { } r ? CoordinatorState.Idle(r) : CoordinatorState.Idle());
            else
                Raise(nameof(IsCaptureActive));
        }
    }

    private async Task MoveToTooShortAsync((string MicPath, string SysPath) paths, RecordingSidecars? sidecars,
        CaptureOwnershipContext? ownership)
    {
        // The folder is created beside the microphone track. Both tracks and the server sidecar
        // move there, overwriting same-named files, and missing files are skipped.
        var root = Path.GetDirectoryName(paths.MicPath)!;
        var target = Path.Combine(root, TooShortFolder);
        Directory.CreateDirectory(target);
        foreach (var file in new[] { paths.MicPath, paths.SysPath, sidecars?.ServerPath })
        {
            if (file is null || !File.Exists(file)) continue;
            var moved = Path.Combine(target, Path.GetFileName(file));
            File.Move(file, moved, overwrite: true);
            // Retention deletes only what the ownership store holds under its current path, so the
            // moved file is tracked again where it now lies, as the capture tracked it.
            if (_ownership is null || ownership is null) continue;
            // A failed ownership track is logged and the loop goes on with the next file; the move
            // itself is kept.
            try
            {
                await _ownership.TrackAsync(ownership.RecordingsRoot,
                    Path.GetRelativePath(ownership.RecordingsRoot, moved), "capture", ownership.Owner,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not track the ownership of {File} in the tooshort folder", Path.GetFileName(moved));
            }
        }
    }

    /// <summary>
    /// Runs on the capture's callback, outside the semaphore. Error and the toast come first, so
    /// the user learns of the failure even while another lifecycle step holds the semaphore.
    /// </summary>
    private void OnCaptureFailed(object? sender, AudioCaptureFailedEventArgs e)
    {
        _log.LogError(e.RecoveryException, "Audio capture failed for good (first failure: {Original})",
            e.OriginalException.Message);
        EnterError("Запись остановлена: " + UserFacing.Describe(e.RecoveryException) + ".");
        Notify(ToastTemplates.RecordingStoppedByCaptureFailure(e.RecoveryException));
        // What was recorded is kept: the stop runs now, and if it fails the recording stays held
        // for the user's "retry stop".
        _ = StopByItselfAsync(() => _leaseHeld, LogLevel.Warning,
            "Stopping the failed capture did not succeed; the user can retry the stop");
    }

    /// <summary>
    /// A stop the engine makes on its own (capture failure, low disk), in turn with the user's
    /// steps; it runs only if <paramref name="due"/> still holds once it is this stop's turn.
    /// </summary>
    private async Task StopByItselfAsync(Func<bool> due, LogLevel failureLevel, string failureMessage)
    {
        // Waits without a token, so this stop cannot be cancelled. Any exception, from the wait or
        // from StopCoreAsync, is logged at the given level and never reaches the caller, which
        // discards the task.
        try
        {
            await _lifecycle.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked only once the semaphore is held, so a user stop that finished in the
                // meantime is not repeated.
                if (due())
                    await StopCoreAsync(null, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _lifecycle.Release();
            }
        }
        catch (Exception ex)
        {
            _log.Log(failureLevel, ex, failureMessage);
        }
    }

    private void StartDiskWatch()
    {
        // Created without a due time and armed only after it is stored in the field; any previous
        // timer is disposed in the swap.
        var timer = new Timer(_ => CheckDiskSpace());
        Interlocked.Exchange(ref _diskTimer, timer)?.Dispose();
        timer.Change(DiskSpacePolicy.CheckInterval, DiskSpacePolicy.CheckInterval);
    }

    private void StopDiskWatch() => Interlocked.Exchange(ref _diskTimer, null)?.Dispose();

    private void CheckDiskSpace()
    {
        // Ticks are ignored outside Recording. The stop itself re-checks Recording under the
        // semaphore, so at most one of several queued stops reaches the capture.
        if (State.Mode != CoordinatorMode.Recording) return;
        var available = _freeSpace.AvailableBytes();
        if (!DiskSpacePolicy.ShouldStopRecording(available)) return;

        _log.LogWarning("Free space is down to {Bytes} bytes — stopping the recording", available);
        Notify(ToastTemplates.RecordingStoppedOnLowDiskSpace(available!.Value));
        _ = StopByItselfAsync(() => _leaseHeld && State.Mode == CoordinatorMode.Recording, LogLevel.Error,
            "Stopping on low disk space failed");
    }

    /// <summary>
    /// Fire and forget: the caller never waits for the toast, and a failure to show it is only
    /// logged.
    /// </summary>
    private void Notify(ToastMessage message)
    {
        _ = ShowAsync();

        async Task ShowAsync()
        {
            try { await _toast.ShowAsync(message).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "Toast {Topic} could not be shown", message.Topic); }
        }
    }

    /// <summary>The engine is in Error with <paramref name="message"/> as the failure the user sees.</summary>
    private void EnterError(string message)
    {
        // The failure text is published before the state, so an observer reacting to Error already
        // finds LastFailure set.
        Volatile.Write(ref _lastFailure, message);
        Raise(nameof(LastFailure));
        SetState(CoordinatorState.Error(message));
    }

    /// <summary>
    /// Every state change also raises IsCaptureActive and CanRetryStop, because both are derived
    /// from the state.
    /// </summary>
    private void SetState(CoordinatorState state)
    {
        Volatile.Write(ref _state, state);
        Raise(nameof(State));
        Raise(nameof(IsCaptureActive));
        Raise(nameof(CanRetryStop));
    }

    private void Raise(string propertyName)
    {
        // An observer that throws is logged and swallowed, so a faulty binding cannot abort a
        // lifecycle step halfway.
        try
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "A {Property} observer threw — ignored", propertyName);
        }
    }

    public void Dispose()
    {
        // Only the first call does anything: it stops the disk watch and detaches the Failed
        // handler.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        StopDiskWatch();
        _capture.Failed -= OnCaptureFailed;
    }
}
