/*
 * Records a microphone track and a system-output track into two WAV sessions through WASAPI, and
 * keeps both going while devices fail, vanish or change. Each set of live native streams is a
 * CaptureGeneration; recovery, device-change handlers and the watchdog build a replacement
 * generation, swap it in with Install under _generationLock, and drain and release the old one. A
 * RecoveryGate with epochs admits one rebuild at a time, and output or microphone changes that
 * arrive while it is held are marked and replayed when it is released. StopAsync and disposal
 * wait, each within a time bound, for the running recovery, the stream-stopped signals and the
 * tracked native tasks before they release generations and WAV sessions. Events report a lost,
 * restored, switched or silent side and a terminal failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Updates;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Serilog;
using OwnershipRole = Ralsavex.Core.Storage.RecordingFileOwner;

namespace Ralsavex.Core.Audio;

public sealed partial class WasapiAudioCapture : IAudioCapture, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns the folder for recordings; when no provider is passed, the constructor uses a lambda
    /// that returns the fixed recordingsDirectory argument.
    /// </summary>
    private readonly Func<string> _recordingsDirectoryProvider;
    /// <summary>
    /// Optional store that TrackCaptureFilesAsync hands to CaptureOwnershipContext.TrackAsync,
    /// together with the file paths, after a stop that succeeded.
    /// </summary>
    private readonly IRecordingsOwnershipStore? _ownership;
    private readonly Func<string, CancellationToken, Task<OwnershipRole?>>? _ownerProvider;
    /// <summary>
    /// 0/1 flag, taken by compare-exchange in CheckOutputAvailability so that one availability
    /// probe runs at a time; the probe's finally block clears it.
    /// </summary>
    private int _outputProbeRunning;
    /// <summary>
    /// Retry policy that RecoverAsync gives the restart delegate to; it decides how often the
    /// rebuild is attempted before the failure reaches RecoverAsync's catch.
    /// </summary>
    private readonly StreamRecovery _streamRecovery;
    private readonly MicSourceFactory _micSourceFactory;
    private readonly LoopbackSourceFactory _loopbackSourceFactory;
    /// <summary>
    /// Tried first by OpenSystemSource when present; otherwise the system track is built from
    /// endpoint loopback sources.
    /// </summary>
    private readonly ProcessLoopbackSourceFactory? _processLoopbackFactory;
    private readonly RenderDeviceResolver? _communicationsDeviceResolver;
    private readonly IMicDeviceResolver? _micDeviceResolver;
    /// <summary>
    /// Volatile because capture, COM-notification, timer and thread-pool threads read it without
    /// the lock; transitions that must agree with the generation swap are made under
    /// _generationLock.
    /// </summary>
    private volatile State _state = State.Idle;
    /// <summary>
    /// The live generation. Data handlers compare their own generation to it by reference, so
    /// packets from a generation that was replaced are dropped rather than written.
    /// </summary>
    private CaptureGeneration? _generation;
    /// <summary>
    /// The WAV sessions outlive generations: Install updates their input format when a rebuilt
    /// generation replaces the old one, and they are released only by StopAsync or disposal.
    /// </summary>
    private AudioCaptureSession? _micSession;
    private AudioCaptureSession? _systemSession;
    /// <summary>
    /// StopAsync returns this path and _systemPath with the null-forgiving operator, so they are
    /// expected to be set before a recording can be stopped.
    /// </summary>
    private string? _micPath;
    private string? _serverOrigin;
    private string? _systemPath;
    /// <summary>
    /// Cancelled by StopAsync, QuiesceForSuspend and Dispose; background recovery gets its token
    /// only through TryGetLifetimeToken, which also checks the gate epoch.
    /// </summary>
    private CancellationTokenSource? _lifetimeCts;
    /// <summary>
    /// 0/1, taken by compare-exchange so RaiseFailedOnce and ReportFailureOnce raise Failed at most
    /// once while it is set.
    /// </summary>
    private int _failedRaised;
    /// <summary>
    /// Read on capture and timer threads; besides the sessions' own pause, it suppresses silence
    /// measuring, stall detection and the periodic microphone retry.
    /// </summary>
    private volatile bool _paused;
    /// <summary>0 until we have reported a silent microphone in this recording; it is reported
    /// only once.</summary>
    private int _micSilenceReported;
    /// <summary>0/1. Set while the microphone is missing; the watchdog reads it to decide whether
    /// to try bringing it back.</summary>
    private int _microphoneLost;
    /// <summary>How many times in a row we have restarted the microphone stream because it
    /// delivered nothing. The watchdog gives up after a few — see
    /// <see cref="PacketStallPolicy.ShouldRestart"/>. Zeroed as soon as a packet arrives.</summary>
    private int _stallRestartsWithoutAudio;
    /// <summary>The id of a generation we found orphaned — one whose streams had stopped while
    /// nothing was recovering them. It is recovered only when the next check sees it again.</summary>
    private int _orphanedGenerationSeen;
    /// <summary>0/1: the system source is gone. The microphone recording continues; the system
    /// audio is retried periodically.</summary>
    private int _systemAudioLost;
    /// <summary>Capture-clock ticks of the last system-audio retry.</summary>
    private long _lastSystemRetryTicks;
    /// <summary>
    /// Resolves the output the system track is built on; without an injected resolver it is
    /// DefaultRenderDeviceResolver, the multimedia-role default output.
    /// </summary>
    private readonly RenderDeviceResolver _renderDeviceResolver;
    /// <summary>Whether the system track mixes every active output endpoint — only when neither
    /// the loopback factory nor the render resolver was injected.</summary>
    private readonly bool _scanAllRenderEndpoints;
    /// <summary>
    /// Static, so it is shared across instances: the first process-loopback failure in the process
    /// logs a warning, every later one only an information entry.
    /// </summary>
    private static int _processLoopbackFallbackLogged;

    /// <summary>The live startup attempt. Disposal waits for it instead of cancelling it.</summary>
    private TaskCompletionSource? _startupCompletion;

    /// <summary>The one subscription to audio device changes, open only while recording.</summary>
    private MMDeviceEnumerator? _notificationEnumerator;

    /// <summary>
    /// Non-null while subscribed; StartWatchingRenderDevice returns early when it is set, so a
    /// second call does not register a second callback.
    /// </summary>
    private DeviceChangeWatcher? _deviceWatcher;

    /// <summary>The output the system track was built on, kept so a default-output change event
    /// can ask "is that the device we are already using?".</summary>
    private string? _renderDeviceId;

    /// <summary>The microphone the live generation records from, by the id and name Windows gives
    /// it.</summary>
    private MicEndpoint? _micEndpoint;

    /// <summary>
    /// 0/1 behind SystemAudioUnavailable; NoteOutputAvailability raises SystemOutputUnavailable
    /// only on a change from 0 to 1 during recording.
    /// </summary>
    private int _systemOutputUnavailable;
    /// <summary>
    /// Periodic timer that calls CheckStreams; installed by compare-exchange and removed by
    /// exchange, so only one timer is live.
    /// </summary>
    private Timer? _streamWatchdog;
    /// <summary>
    /// May be null; every silence check reads it with Volatile.Read and skips its work when it is
    /// null.
    /// </summary>
    private SystemSilenceWatch? _silenceWatch;
    /// <summary>
    /// 0/1, set once by Dispose; StartAsync checks it before and after registering its startup.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Registers a task in _ownedNativeTasks so DisposeCoreAsync waits for it. The continuation
    /// removes the entry when the task ends and logs a fault, which also observes the exception;
    /// CancellationToken.None ensures the continuation runs even when nothing else would, and
    /// ExecuteSynchronously removes the entry on the completing thread.
    /// </summary>
    private void TrackNativeTask(Task task)
    {
        _ownedNativeTasks.TryAdd(task, 0);
        task.ContinueWith(completed =>
        {
            _ownedNativeTasks.TryRemove(completed, out _);
            if (completed.IsFaulted)
                Log.Debug(completed.Exception, "Owned capture native work ended with an error");
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Handed to CaptureOwnershipContext.TrackAsync with the file paths after a stop.
    /// </summary>
    public CaptureOwnershipContext? OwnershipContext { get; private set; }

    /// <summary>
    /// When set, CheckOutputAvailability calls it instead of counting active render endpoints, so
    /// availability can be driven without real devices.
    /// </summary>
    internal Func<bool>? OutputAvailabilityProbe { get; set; }

    public event EventHandler? SystemOutputUnavailable;

    public void SetServerOrigin(string serverUrl) => _serverOrigin = serverUrl;

    public bool IsRecording => _state == State.Recording;

    public event EventHandler<AudioCaptureFailedEventArgs>? Failed;
    /// <summary>Raised after the recording moves to a new microphone, or the microphone comes
    /// back.</summary>
    public event EventHandler<MicrophoneSwitchedEventArgs>? MicrophoneSwitched;
    /// <summary>Raised once when the microphone goes away mid-recording. The recording
    /// continues with the other side.</summary>
    public event EventHandler? MicrophoneLost;
    /// <summary>Raised at most once per recording when the microphone delivers nothing but
    /// digital zeros or no packets at all. The recording carries on.</summary>
    public event EventHandler? MicrophoneSilent;
    public event EventHandler? SystemAudioLostMidRecording;
    public event EventHandler? SystemAudioRestored;

    /// <summary>
    /// Forwards the flag to both sessions; the field itself is read by the data handlers and the
    /// watchdog to stop silence measurement and stall detection while paused.
    /// </summary>
    public void SetPaused(bool paused)
    {
        _paused = paused;
        _micSession?.SetPaused(paused);
        _systemSession?.SetPaused(paused);

        // A pause is not talking: restart the silence clock so paused minutes do not count as
        // silence.
        Volatile.Read(ref _silenceWatch)?.Restart(Clock());
    }

    /// <summary>True while the microphone is missing.</summary>
    public bool MicrophoneUnavailable => Volatile.Read(ref _microphoneLost) == 1;

    /// <summary>True while the system audio is absent during recording.</summary>
    public bool SystemAudioLost => Volatile.Read(ref _systemAudioLost) == 1;

    /// <summary>The cleanup tasks for every unfinished native stop and generation release.
    /// Completed entries remove themselves; disposal waits for the rest.</summary>
    private readonly ConcurrentDictionary<Task, byte> _ownedNativeTasks = new();

    /// <summary>
    /// Both schedules use a 30-second interval: _microphoneRetry is reset when the microphone is
    /// marked lost and consulted by CheckStreams before each restore attempt, and _outputRetry
    /// decides when the watchdog re-probes output availability.
    /// </summary>
    private readonly CaptureRetrySchedule _microphoneRetry = new(TimeSpan.FromSeconds(30));

    private readonly CaptureRetrySchedule _outputRetry = new(TimeSpan.FromSeconds(30));

    /// <summary>
    /// Admits one recovery or rebuild at a time, tags it with the current epoch, and holds pending
    /// output and microphone change marks that ReleaseRecoveryGate replays.
    /// </summary>
    private readonly RecoveryGate _gate = new();

    /// <summary>
    /// Injectable time source; packet times, stall checks, retry spacing and the silence watch all
    /// read it, so tests can move time without waiting.
    /// </summary>
    internal Func<TimeSpan> Clock { get; set; } = CaptureClock.Now;

    /// <summary>
    /// Serialises state transitions with the generation swap, so a stop, a failure and an install
    /// cannot interleave halfway.
    /// </summary>
    private readonly object _generationLock = new();

    /// <summary>The stream-recovery work currently running (epoch + task). <see cref="StopAsync"/>
    /// waits for the current recording's run to unwind before it touches the generation.</summary>
    private RecoveryRun _recoveryTask = new(0, Task.CompletedTask);

    /// <summary>
    /// Completed by the background disposal task; RunContinuationsAsynchronously keeps awaiting
    /// code from running inline on the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource _disposalCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Default factories wrap an MMDevice in WASAPI microphone or loopback sources. When neither
    /// loopbackFactory nor renderDeviceResolver is injected, scanAllRenderEndpoints is true and
    /// process loopback and the communications resolver also get defaults; with either one
    /// injected, those two stay null unless injected themselves. For example, injecting only a
    /// loopback factory gives a system track of the default output alone.
    /// </summary>
    public WasapiAudioCapture(string recordingsDirectory,
        StreamRecovery streamRecovery,
        MicSourceFactory? micFactory = null,
        LoopbackSourceFactory? loopbackFactory = null,
        IMicDeviceResolver? micDeviceResolver = null,
        RenderDeviceResolver? renderDeviceResolver = null,
        ProcessLoopbackSourceFactory? processLoopbackFactory = null,
        RenderDeviceResolver? communicationsDeviceResolver = null,
        Func<string>? recordingsDirectoryProvider = null,
        IRecordingsOwnershipStore? ownership = null,
        Func<string, CancellationToken, Task<OwnershipRole?>>? ownerProvider = null)
    {
        _recordingsDirectoryProvider = recordingsDirectoryProvider ?? (() => recordingsDirectory);
        _ownership = ownership; _ownerProvider = ownerProvider;
        _streamRecovery = streamRecovery;

        var scanAllRenderEndpoints =
            loopbackFactory == null && renderDeviceResolver == null;
        _scanAllRenderEndpoints = scanAllRenderEndpoints;
        _micSourceFactory = micFactory ?? (dev => new WasapiMicCaptureSource(dev));
        _loopbackSourceFactory = loopbackFactory ?? (dev => new WasapiSystemLoopbackSource(dev));
        _micDeviceResolver = micDeviceResolver;
        _renderDeviceResolver = renderDeviceResolver ?? DefaultRenderDeviceResolver;

        // Injections are for tests; the defaults are used only when nothing was injected.
        _processLoopbackFactory =
            processLoopbackFactory ??
            (scanAllRenderEndpoints ? new ProcessLoopbackSourceFactory(DefaultProcessLoopbackFactory) : null);
        _communicationsDeviceResolver =
            communicationsDeviceResolver ??
            (scanAllRenderEndpoints ? new RenderDeviceResolver(DefaultCommunicationsDeviceResolver) : null);
    }

    /// <summary>
    /// Process loopback is opened only on Windows 10 build 19041 or later, for this process's id;
    /// on older systems it returns null and OpenSystemSource falls back to endpoint loopback.
    /// </summary>
    private static ICaptureSource? DefaultProcessLoopbackFactory() =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041)
            ? ProcessLoopbackCaptureSource.Open(Environment.ProcessId)
            : null;

    /// <summary>The device Windows currently uses for the COMMUNICATIONS role, or null when there
    /// is none or it cannot be opened.</summary>
    private static MMDevice? DefaultCommunicationsDeviceResolver(MMDeviceEnumerator enumerator)
    {
        try
        {
            return enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Communications)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications)
                : null;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not open the communications output");
            return null;
        }
    }

    /// <summary>
    /// Uses the injected resolver first and falls back to the console-role default capture endpoint
    /// when it returns null. A COMException with that one HResult from either call becomes a
    /// NoMicrophoneException carrying a user-facing message; every other exception propagates
    /// unchanged.
    /// </summary>
    private MMDevice ResolveMicDevice(MMDeviceEnumerator enumerator)
    {
        try
        {
            return _micDeviceResolver?.Resolve(enumerator)
                ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == unchecked((int)0x80070490))
        {
            throw new NoMicrophoneException(
                "Микрофон не найден. Подключите микрофон или включите встроенный в Параметрах → Звук → Ввод.", ex);
        }
    }

    /// <summary>
    /// Registers the startup TaskCompletionSource by compare-exchange, so a second concurrent
    /// StartAsync throws instead of starting twice. The disposed check is repeated after
    /// registration: a Dispose that ran between the first check and the registration may have read
    /// no startup to wait for. The finally block completes the source, which DisposeCoreAsync
    /// awaits, and clears the field only if it still holds this attempt's source.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var startup = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (Interlocked.CompareExchange(ref _startupCompletion, startup, null) != null)
            throw new InvalidOperationException("Capture startup is already in progress.");

        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            await StartCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            startup.TrySetResult();
            Interlocked.CompareExchange(ref _startupCompletion, null, startup);
        }
    }

    /// <summary>
    /// Releases a resource and logs instead of throwing, so one failing release does not stop the
    /// ones after it.
    /// </summary>
    private static void TryRelease(IDisposable? disposable, string what)
    {
        if (disposable is null) return;
        try { disposable.Dispose(); }
        catch (Exception ex) { Log.Warning(ex, "Audio capture: releasing {What} failed", what); }
    }

    /// <summary>
    /// Process-loopback mode does not follow the default output, so the check is skipped. Otherwise
    /// the render device is re-resolved with a short-lived enumerator, and when
    /// OutputDeviceDrift.NeedsRebuild reports a difference from the device the generation was built
    /// on, the change is handled as a default-output change.
    /// </summary>
    private void VerifyOutputDeviceAfterStart(CaptureGeneration generation)
    {
        if (generation.SystemMode == SystemCaptureMode.ProcessLoopback) return;
        string? liveDeviceId;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = TryResolveRenderDevice(enumerator);
            liveDeviceId = TryGetDeviceId(device);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not re-read the default output after the start");
            return;
        }

        if (!OutputDeviceDrift.NeedsRebuild(generation.RenderDeviceId, liveDeviceId)) return;

        Log.Information(
            "The default output changed while the recording was starting — rebuilding the system track");
        OnDefaultRenderDeviceChanged(liveDeviceId);
    }

    public async Task<(string MicPath, string SysPath)> StopAsync(CancellationToken ct)
    {
        // Accept Failed too: after a failed recovery the only remaining path is a user-initiated
        // stop.
        lock (_generationLock)
        {
            // Failed is accepted too. Switching to Stopping under the lock makes HandleStopped and
            // RecoverAsync treat the stream stops that follow as user-initiated instead of
            // launching recovery.
            if (_state is not (State.Recording or State.Failed))
                throw new InvalidOperationException($"Cannot stop: state is {_state}");
            _state = State.Stopping;
        }

        // The watchdog is stopped first so it cannot launch a new recovery or restore while the
        // stop is in progress.
        StopStreamWatchdog();

        // Cancelling the lifetime token ends retries in a running recovery;
        // ObjectDisposedException is caught because disposal may already have disposed the source.
        try { _lifetimeCts?.Cancel(); } catch (ObjectDisposedException) { }

        // Wait for an active recovery to unwind BEFORE touching the generation; a recovery that
        // ignores cancellation is bounded there.
        await WaitForRecoveryToEndAsync().ConfigureAwait(false);

        // Read after the recovery wait, because a recovery may have swapped in a newer generation
        // while it was unwinding.
        var final = Volatile.Read(ref _generation);
        if (final != null)
        {
            // Stops the data handlers from writing more packets before the native streams are told
            // to stop.
            final.StopAccepting();

            // Stop both streams OUTSIDE the lock to avoid deadlock with the
            // RecordingStopped event path on the NAudio capture threads.
            try { final.MicSource?.StopRecording(); }
            catch (Exception ex) { Log.Warning(ex, "mic StopRecording threw"); }
            try { final.SystemSource?.StopRecording(); }
            catch (Exception ex) { Log.Warning(ex, "system StopRecording threw"); }
        }

        // Wait for both RecordingStopped events before disposing — NAudio's DataAvailable
        // handlers may still be writing buffered frames into the WAV writers, and disposing
        // the generation under them produces truncated or corrupt files.
        Exception? stopException = null;
        try
        {
            // An already disposed generation is not waited on. The drain is bounded by 5 s and
            // linked to the caller's token: a timeout is logged and the stop goes on, while a
            // caller cancellation lands in the outer catch, so the cleanup below still runs before
            // that exception is rethrown.
            if (final is { IsDisposed: false })
            {
                using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                drainCts.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    await Task.WhenAll(final.MicStoppedTcs.Task, final.SystemStoppedTcs.Task)
                              .WaitAsync(drainCts.Token);
                }
                catch (OperationCanceledException) when (drainCts.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    Log.Warning("Stop timeout: forcing dispose without RecordingStopped event (NAudio #772)");
                }
            }
        }
        catch (Exception ex)
        {
            stopException = ex;
        }
        // Unsubscribes from device notifications before anything is released, so no device-change
        // handler starts a rebuild during the teardown.
        StopWatchingRenderDevice();

        // Interlocked.Exchange hands each session to exactly one releaser, even when disposal runs
        // the same cleanup concurrently.
        TryRelease(Interlocked.Exchange(ref _micSession, null), "the microphone WAV");
        TryRelease(Interlocked.Exchange(ref _systemSession, null), "the system WAV");

        // A recovery that outran the unwind timeout may have installed another generation after
        // the snapshot; that one is stopped and released as well, so its native handles do not
        // outlive the recording.
        var existing = Interlocked.Exchange(ref _generation, null);
        if (existing != null && !ReferenceEquals(existing, final))
        {
            Log.Warning(
                "Stop: a recovery installed gen {Live} after stop began — releasing it too",
                existing.Id);
            existing.StopAccepting();
            try { existing.MicSource?.StopRecording(); }
            catch (Exception ex) { Log.Debug(ex, "late gen mic StopRecording threw"); }
            try { existing.SystemSource?.StopRecording(); }
            catch (Exception ex) { Log.Debug(ex, "late gen system StopRecording threw"); }
            await DisposeBoundedAsync(existing).ConfigureAwait(false);
        }
        if (final != null)
            await DisposeBoundedAsync(final).ConfigureAwait(false);

        // Idle is set before any stored exception is rethrown, so a failed stop still leaves the
        // capture idle; the files are tracked only when the stop did not throw.
        _state = State.Idle;
        Log.Information("Audio capture stopped gen={Gen}", final?.Id ?? 0);

        if (stopException != null) ExceptionDispatchInfo.Capture(stopException).Throw();

        await TrackCaptureFilesAsync().ConfigureAwait(false);
        return (_micPath!, _systemPath!);
    }

    /// <summary>
    /// Waits only for a run tagged with the gate's current epoch; a run from an earlier epoch
    /// belongs to an earlier recording. The wait is bounded by RecoveryUnwindTimeout (3 s), and a
    /// timeout or a fault is logged, never thrown, so a stop cannot hang or fail here.
    /// </summary>
    private async Task WaitForRecoveryToEndAsync()
    {
        var run = Volatile.Read(ref _recoveryTask);
        if (run.Epoch != _gate.CurrentEpoch) return; // not for this recording
        var task = run.Task;
        if (task.IsCompleted) return;
        try
        {
            await task.WaitAsync(RecoveryUnwindTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Log.Warning(
                "Stop: the stream recovery did not unwind within {Seconds} s — stopping anyway",
                RecoveryUnwindTimeout.TotalSeconds);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Stop: the stream recovery ended with an exception");
        }
    }

    /// <summary>Releases the recovery guard and, when recording is still live, replays a
    /// default-device change that arrived while it was held.</summary>
    private void ReleaseRecoveryGate(int epoch)
    {
        _gate.Exit(epoch);

        // A replay happens only when this release belongs to the current epoch and the recording
        // is live. The output change is replayed with a null id so it is not filtered as the
        // device already in use; each replay enters the gate itself, so a microphone replay that
        // finds the gate taken by the output rebuild is marked again and replayed after that
        // rebuild.
        if (epoch != _gate.CurrentEpoch || _state != State.Recording) return;

        if (_gate.TakeRenderChange(epoch))
        {
            Log.Information("Replaying an output-device change that arrived during a recovery");
            OnDefaultRenderDeviceChanged(null);
        }
        if (_gate.TakeMicChange(epoch, out var micId))
        {
            Log.Information("Replaying a default-microphone change that arrived during a recovery");
            OnDefaultCaptureDeviceChanged(micId);
        }
    }

    /// <summary>
    /// Runs from a stream's RecordingStopped event. It first completes that side's stop signal with
    /// the exception (null on a clean stop), which StopAsync and DrainAsync wait on, and stops the
    /// generation from accepting packets. Only the live generation, stopped with an error while not
    /// stopping, is recovered.
    /// </summary>
    private void HandleStopped(CaptureGeneration gen, StreamKind kind, Exception? ex)
    {
        (kind == StreamKind.Mic ? gen.MicStoppedTcs : gen.SystemStoppedTcs).TrySetResult(ex);
        gen.StopAccepting();

        if (!ReferenceEquals(gen, _generation)) return;          // superseded by a recovery or stop
        if (ex == null || _state == State.Stopping) return;      // user-initiated stop

        // Prevent concurrent recovery attempts — only one at a time
        if (!_gate.TryEnter(out var epoch))
        {
            Log.Debug("Recovery already in progress, ignoring {Stream} failure", kind);
            return;
        }

        // Checked again after entering the gate, because a swap or a stop can happen between the
        // first check and TryEnter.
        if (!ReferenceEquals(gen, Volatile.Read(ref _generation)) || _state != State.Recording)
        {
            ReleaseRecoveryGate(epoch);
            return;
        }

        Log.Warning(ex, "Unexpected stop on {Stream} stream — invoking recovery", kind);
        // An unexpected stop is a real failure, not a silent stall, so the count of restarts made
        // without audio starts over.
        Interlocked.Exchange(ref _stallRestartsWithoutAudio, 0);
        LaunchRecovery(gen, kind, ex, epoch);
    }

    /// <summary>Starts a recovery that holds the recovery guard until it finishes.</summary>
    private void LaunchRecovery(CaptureGeneration gen, StreamKind kind, Exception ex, int epoch)
    {
        // Without a valid lifetime token for this epoch the recording is over; the gate is
        // released so the next recording's recovery is not blocked.
        if (!TryGetLifetimeToken(epoch, out var lifetimeToken))
        {
            Log.Debug("Skipping recovery for {Stream}: no live recording", kind);
            ReleaseRecoveryGate(epoch);
            return;
        }
        RunHoldingGate(epoch, async () =>
        {
            try
            {
                await RecoverAsync(gen, kind, ex, lifetimeToken, epoch).ConfigureAwait(false);
            }
            finally { ReleaseRecoveryGate(epoch); }
        });
    }

    /// <summary>Publishes the run before it starts, so a stop always sees the work it must wait
    /// for.</summary>
    private void RunHoldingGate(int epoch, Func<Task> work)
    {
        var outer = new Task<Task>(work);
        // Unwrap yields a task that finishes when the async work finishes, not when it reaches its
        // first await, so StopAsync waits for the whole run.
        var run = outer.Unwrap();
        TrackNativeTask(run);
        Volatile.Write(ref _recoveryTask, new RecoveryRun(epoch, run));
        outer.Start(TaskScheduler.Default);
    }

    /// <summary>
    /// Returns false when there is no lifetime source, it was disposed, the epoch is no longer
    /// current, or the token is already cancelled; a true result means work for this epoch may
    /// still run.
    /// </summary>
    private bool TryGetLifetimeToken(int epoch, out CancellationToken token)
    {
        token = default;
        var source = Volatile.Read(ref _lifetimeCts);
        if (source is null) return false;
        try { token = source.Token; }
        catch (ObjectDisposedException) { return false; }
        return epoch == _gate.CurrentEpoch && !token.IsCancellationRequested;
    }

    /// <summary>
    /// Hands StreamRecovery a restart delegate that rebuilds from whatever generation is live at
    /// each attempt, with both one-sided fallbacks on and the missing side restored first. If
    /// recovery still fails, the outcome depends on what is live: a stop or cancellation is only
    /// logged, a newer generation means nothing to do, a one-sided generation becomes a lost
    /// microphone or lost system audio, and anything else fails the recording.
    /// </summary>
    private async Task RecoverAsync(CaptureGeneration failedGen, StreamKind failedStream, Exception originalEx, CancellationToken lifetimeToken, int epoch)
    {
        try
        {
            await _streamRecovery.AttemptRecoveryAsync(
                ct => RestartBothStreamsAsync(CurrentGenerationOr(failedGen), ct, epoch,
                    keepSystemIfMicFails: true, restoreMissingFirst: true, keepMicIfSystemFails: true),
                failedStream, lifetimeToken);

            Log.Information("Stream recovery succeeded after {Stream} failure", failedStream);
        }
        catch (OperationCanceledException) when (lifetimeToken.IsCancellationRequested)
        {
            Log.Information("Recovery cancelled — orchestrator shutting down");
        }
        catch (Exception recoveryException)
        {
            if (lifetimeToken.IsCancellationRequested || _state != State.Recording)
            {
                Log.Information(recoveryException, "Recovery ended by a stop");
            }
            else if (recoveryException is StaleGenerationException)
            {
                Log.Debug(recoveryException, "Recovery found a newer generation already live — nothing to do");
            }
            else if (IsRecordingSystemOnly())
            {
                Log.Warning(recoveryException,
                    "The microphone could not be brought back after a {Stream} failure — recording the other side only",
                    failedStream);
                MarkMicrophoneLost();
            }
            else if (IsRecordingMicOnly())
            {
                Log.Warning(recoveryException,
                    "The system audio could not be brought back after a {Stream} failure — recording the microphone only",
                    failedStream);
                // The system side is announced as lost and its retry clock is stamped, so the
                // watchdog waits a full interval before trying it again.
                MarkSystemAudioLost(true);
            }
            else
            {
                // The state changes under the lock so a concurrent stop wins: once Stopping has
                // been set, no Failed event is raised.
                lock (_generationLock)
                {
                    if (_state != State.Recording)
                        return;
                    _state = State.Failed;
                }
                Failed?.Invoke(this, new AudioCaptureFailedEventArgs(originalEx, recoveryException));
                // Complete both stop signals of the failed and the current generation so that
                // a stop or dispose never waits on them forever.
                failedGen.MicStoppedTcs.TrySetResult(originalEx);
                failedGen.SystemStoppedTcs.TrySetResult(originalEx);
                var genForFailedRecovery = Volatile.Read(ref _generation);
                genForFailedRecovery?.MicStoppedTcs.TrySetResult(originalEx);
                genForFailedRecovery?.SystemStoppedTcs.TrySetResult(originalEx);
            }
        }
    }

    /// <summary>The generation to build a new one from — the CURRENT one, not the one that was
    /// active when recovery began.</summary>
    private CaptureGeneration CurrentGenerationOr(CaptureGeneration fallback) =>
        Volatile.Read(ref _generation) ?? fallback;

    /// <summary>True when the live generation records only the system side.</summary>
    private bool IsRecordingSystemOnly()
    {
        var gen = Volatile.Read(ref _generation);
        return gen is { IsSystemOnly: true, IsDisposed: false, IsAccepting: true };
    }

    /// <summary>
    /// Waits for both stop signals of the old generation for at most 2 s; a timeout is logged and
    /// ignored, while a cancellation of the caller's token propagates so the caller can dispose the
    /// generation it was about to install.
    /// </summary>
    private static async Task DrainAsync(CaptureGeneration oldGen, CancellationToken ct)
    {
        using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        drainCts.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            await Task.WhenAll(oldGen.MicStoppedTcs.Task, oldGen.SystemStoppedTcs.Task)
                      .WaitAsync(drainCts.Token);
        }
        catch (OperationCanceledException) when (drainCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            Log.Warning("Old generation drain timed out — proceeding with restart anyway");
        }
    }

    /// <summary>
    /// An already disposed generation is only awaited, for up to 2 s. Otherwise the method polls
    /// every 200 ms until UpdateMaintenanceGate grants an activity handle, disposes the generation
    /// on the thread pool, and releases the handle only after the sources' asynchronous release
    /// finishes. The caller waits at most 2 s; a later completion is observed and logged, and the
    /// tracking keeps disposal waiting for it.
    /// </summary>
    internal async Task DisposeBoundedAsync(CaptureGeneration gen)
    {
        TrackNativeTask(gen.DisposalCompletion);
        if (gen.IsDisposed)
        {
            try { await gen.DisposalCompletion.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (TimeoutException) { }
            return;
        }

        IDisposable? activity;
        while ((activity = UpdateMaintenanceGate.TryEnterActivity()) == null)
            await Task.Delay(200).ConfigureAwait(false);

        var heldActivity = activity;
        var dispose = Task.Run(async () =>
        {
            try
            {
                gen.Dispose();
                await gen.DisposalCompletion.ConfigureAwait(false);
            }
            finally { heldActivity.Dispose(); }
        });
        TrackNativeTask(dispose);
        try
        {
            await dispose.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Log.Warning("Releasing capture generation {Id} is taking longer than 2 s — continuing without waiting", gen.Id);
            _ = ObserveReleaseAsync(dispose, gen.Id);
        }
    }

    /// <summary>
    /// Awaits a release that outlived its wait, only so its failure is logged instead of going
    /// unobserved.
    /// </summary>
    private static async Task ObserveReleaseAsync(Task release, int generationId)
    {
        try { await release.ConfigureAwait(false); }
        catch (Exception ex) { Log.Warning(ex, "Late capture generation {Id} release failed", generationId); }
    }

    /// <summary>
    /// failedSide.Kind records the side being worked on when an exception escapes, so the caller
    /// can attribute it: Mic while resolving the microphone, System while resolving the output,
    /// then null. If the output resolve throws, the microphone device is released here because no
    /// generation owns it yet. After the build, both formats are validated, and a failure there
    /// disposes the whole generation.
    /// </summary>
    private CaptureGeneration BuildGeneration(int generationId, FailedSide failedSide, out string? micId, out string? micName)
    {
        using var enumerator = new MMDeviceEnumerator();
        failedSide.Kind = StreamKind.Mic;
        var micDevice = ResolveMicDevice(enumerator);
        micId = TryGetDeviceId(micDevice);
        micName = TryGetFriendlyName(micDevice);
        MMDevice? renderDevice;
        try
        {
            failedSide.Kind = StreamKind.System;
            renderDevice = TryResolveRenderDevice(enumerator);
        }
        catch
        {
            micDevice.Dispose();
            throw;
        }
        failedSide.Kind = null;
        var gen = CreateGeneration(micDevice, renderDevice, generationId, failedSide, enumerator);
        try
        {
            failedSide.Kind = StreamKind.Mic;
            ValidateInputFormat(gen.MicSource!.WaveFormat, "mic (recovery)");
            failedSide.Kind = StreamKind.System;
            if (gen.SystemSource != null)
                ValidateInputFormat(gen.SystemSource.WaveFormat, "system (recovery)");
            failedSide.Kind = null;
        }
        catch
        {
            gen.Dispose();
            throw;
        }
        return gen;
    }

    /// <summary>
    /// Installs newGen only if the live generation is still the one it replaces, the recording is
    /// live and ct is not cancelled; the session formats are then switched to the new sources.
    /// keepOutputState leaves _renderDeviceId and the output flag as they were, which the
    /// microphone-only fallback needs because its generation has no output. Otherwise newGen is
    /// disposed and StaleGenerationException (a newer generation won) or OperationCanceledException
    /// (a stop or cancellation) is thrown.
    /// </summary>
    private void Install(CaptureGeneration newGen, CancellationToken ct, CaptureGeneration replacing, bool keepOutputState = false)
    {
        bool superseded;
        lock (_generationLock)
        {
            superseded = !ReferenceEquals(Volatile.Read(ref _generation), replacing);
            if (!superseded && _state == State.Recording && !ct.IsCancellationRequested)
            {
                if (newGen.MicSource != null)
                    _micSession!.UpdateInputFormat(newGen.MicSource.WaveFormat);
                if (newGen.SystemSource != null)
                    _systemSession!.UpdateInputFormat(newGen.SystemSource.WaveFormat);
                if (!keepOutputState)
                {
                    _renderDeviceId = newGen.RenderDeviceId;
                    if (newGen.SystemSource != null)
                        SystemAudioUnavailable = false;
                }
                Volatile.Write(ref _generation, newGen);
                return;
            }
        }
        newGen.Dispose();
        if (superseded && !ct.IsCancellationRequested && _state == State.Recording)
            throw new StaleGenerationException(replacing.Id);
        throw new OperationCanceledException("The recording stopped during a stream restart", ct);
    }

    private void StartBothStreams(CaptureGeneration oldGen, FailedSide failedSide, CancellationToken ct, int epoch)
    {
        // The pending output change is taken because this build re-resolves the default output
        // anyway; it is marked again if the build or install fails, so it is replayed later.
        var renderChangeTaken = _gate.TakeRenderChange(epoch);
        CaptureGeneration newGen;
        string? micId, micName;
        try
        {
            newGen = BuildGeneration(oldGen.Id + 1, failedSide, out micId, out micName);
            Install(newGen, ct, oldGen);
        }
        catch
        {
            if (renderChangeTaken) _gate.MarkRenderChange(epoch);
            throw;
        }

        var micSource = newGen.MicSource!;
        AttachHandlers(newGen);
        try
        {
            // The stall clock starts now; without this, a generation that has received no packet
            // would measure its silence from tick zero and look stalled at the first check.
            newGen.NoteMicPacket(Clock());
            failedSide.Kind = StreamKind.Mic;
            micSource.StartRecording();
            failedSide.Kind = StreamKind.System;
            newGen.SystemSource?.StartRecording();
            failedSide.Kind = null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Recovery restart: StartRecording threw after gen swap — disposing new gen {New} to release native handles", newGen.Id);
            // Puts the old generation back only if the new one is still live, so a newer
            // generation installed meanwhile is not overwritten.
            Interlocked.CompareExchange(ref _generation, oldGen, newGen);
            try { newGen.Dispose(); }
            catch (Exception disposeEx) { Log.Debug(disposeEx, "newGen.Dispose threw"); }
            throw;
        }
        Log.Information("Recovery restart: gen {Old} -> {New}", oldGen.Id, newGen.Id);
        AnnounceMicrophone(micId, micName, newGen, ct, epoch);
    }

    /// <summary>
    /// Unlike StartBothStreams, the new generation is started before it is installed, so the old
    /// generation keeps recording until the new one runs; packets the new one delivers before the
    /// swap are dropped by the handlers. The old generation's system stream is then stopped and
    /// drained, and the swap is made. A stale install still releases the old generation, since it
    /// has already been stopped.
    /// </summary>
    private async Task RestoreMicrophoneAsync(CaptureGeneration oldGen, CancellationToken ct, int epoch)
    {
        var renderChangeTaken = _gate.TakeRenderChange(epoch);
        CaptureGeneration newGen;
        string? micId, micName;
        try
        {
            newGen = BuildGeneration(oldGen.Id + 1, new FailedSide(), out micId, out micName);
        }
        catch
        {
            if (renderChangeTaken) _gate.MarkRenderChange(epoch);
            throw;
        }

        try
        {
            AttachHandlers(newGen);
            newGen.NoteMicPacket(Clock());
            newGen.MicSource!.StartRecording();
            newGen.SystemSource?.StartRecording();
        }
        catch (Exception ex)
        {
            Log.Information(ex, "The microphone is visible but did not start — the other side keeps recording");
            try { newGen.Dispose(); }
            catch (Exception disposeEx) { Log.Debug(disposeEx, "newGen.Dispose threw"); }
            if (renderChangeTaken) _gate.MarkRenderChange(epoch);
            throw;
        }

        oldGen.StopAccepting();
        try { oldGen.SystemSource?.StopRecording(); }
        catch (Exception ex) { Log.Debug(ex, "SystemSource.StopRecording threw during microphone restore"); }

        try
        {
            await DrainAsync(oldGen, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            newGen.Dispose();
            throw;
        }

        try
        {
            Install(newGen, ct, oldGen);
        }
        catch (StaleGenerationException)
        {
            await DisposeBoundedAsync(oldGen).ConfigureAwait(false);
            throw;
        }
        await DisposeBoundedAsync(oldGen).ConfigureAwait(false);
        Log.Information("Recovery restart: gen {Old} -> {New} (microphone restored)", oldGen.Id, newGen.Id);
        AnnounceMicrophone(micId, micName, newGen, ct, epoch);
    }

    /// <summary>
    /// Acts only if the epoch is current, ct is not cancelled and newGen is still live. Clearing
    /// _microphoneLost tells whether this is a return, and a return raises MicrophoneSwitched even
    /// when the device id has not changed.
    /// </summary>
    private void AnnounceMicrophone(string? micId, string? micName, CaptureGeneration newGen, CancellationToken ct, int epoch)
    {
        if (epoch != _gate.CurrentEpoch || ct.IsCancellationRequested
            || !ReferenceEquals(Volatile.Read(ref _generation), newGen))
            return;

        var returned = Interlocked.Exchange(ref _microphoneLost, 0) == 1;
        if (returned)
            Log.Information("The microphone is back — recording both sides again");
        NoteMicEndpoint(micId, micName, announce: true, returned);
    }

    /// <summary>
    /// Builds a generation with no microphone and the current output, installs it, then starts it.
    /// Any pending output change is taken because the output is resolved here; the taken flag is
    /// not restored on failure. Returns false when there is no output or anything fails, restoring
    /// the old generation if the new one had become live.
    /// </summary>
    private bool TryStartSystemOnly(CaptureGeneration oldGen, CancellationToken ct, int epoch)
    {
        CaptureGeneration? newGen = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            _gate.TakeRenderChange(epoch);
            var renderDevice = TryResolveRenderDevice(enumerator);
            if (renderDevice == null)
            {
                Log.Warning("No microphone and no output device — nothing left to record");
                return false;
            }
            newGen = CreateGeneration(null, renderDevice, oldGen.Id + 1, null, enumerator);
            var systemSource = newGen.SystemSource!;
            ValidateInputFormat(systemSource.WaveFormat, "system (without microphone)");
            Install(newGen, ct, oldGen);
            AttachHandlers(newGen);
            systemSource.StartRecording();
            Log.Warning("Microphone unavailable — gen {Old} -> {New} records the other side only", oldGen.Id, newGen.Id);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not keep the system audio going without the microphone");
            if (newGen != null)
            {
                Interlocked.CompareExchange(ref _generation, oldGen, newGen);
                try { newGen.Dispose(); }
                catch (Exception disposeEx) { Log.Debug(disposeEx, "system-only gen Dispose threw"); }
            }
            return false;
        }
    }

    /// <summary>
    /// A failed format check releases the generation, which also releases the microphone device it
    /// owns.
    /// </summary>
    private CaptureGeneration CreateMicOnlyGeneration(MMDeviceEnumerator enumerator, int generationId)
    {
        var gen = CreateGeneration(ResolveMicDevice(enumerator), null, generationId);
        try
        {
            ValidateInputFormat(gen.MicSource!.WaveFormat, "mic");
            return gen;
        }
        catch
        {
            TryRelease(gen, "the microphone-only generation");
            throw;
        }
    }

    /// <summary>
    /// Stops and releases the generation whose system stream would not start, then starts a
    /// microphone-only generation with the next id. It does not install it in _generation, so its
    /// packets are dropped by the data handlers until it becomes the live generation.
    /// </summary>
    private CaptureGeneration StartMicOnlyInstead(CaptureGeneration failed, MMDeviceEnumerator enumerator)
    {
        failed.StopAccepting();
        try { failed.MicSource?.StopRecording(); }
        catch (Exception ex) { Log.Debug(ex, "mic StopRecording threw while falling back to the microphone only"); }
        TryRelease(failed, "the generation whose system stream would not start");

        var gen = CreateMicOnlyGeneration(enumerator, failed.Id + 1);
        try
        {
            _micSession?.UpdateInputFormat(gen.MicSource!.WaveFormat);
            AttachHandlers(gen);
            gen.NoteMicPacket(Clock());
            gen.MicSource!.StartRecording();
            return gen;
        }
        catch
        {
            TryRelease(gen, "the microphone-only generation");
            throw;
        }
    }

    /// <summary>
    /// Installed with keepOutputState so the recorded output id and availability flag survive a
    /// generation that has no output. On failure the old generation is put back only if the new one
    /// was live, and false is returned.
    /// </summary>
    private bool TryStartMicOnly(CaptureGeneration oldGen, CancellationToken ct, int epoch)
    {
        CaptureGeneration? newGen = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var micDevice = ResolveMicDevice(enumerator);
            var micId = TryGetDeviceId(micDevice);
            var micName = TryGetFriendlyName(micDevice);
            newGen = CreateGeneration(micDevice, null, oldGen.Id + 1);
            var micSource = newGen.MicSource!;
            ValidateInputFormat(micSource.WaveFormat, "mic (without the system audio)");
            Install(newGen, ct, oldGen, keepOutputState: true);
            AttachHandlers(newGen);
            newGen.NoteMicPacket(Clock());
            micSource.StartRecording();
            Log.Warning("System audio unavailable — gen {Old} -> {New} records the microphone only", oldGen.Id, newGen.Id);
            AnnounceMicrophone(micId, micName, newGen, ct, epoch);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not keep the microphone going without the system audio");
            if (newGen != null)
            {
                Interlocked.CompareExchange(ref _generation, oldGen, newGen);
                try { newGen.Dispose(); }
                catch (Exception disposeEx) { Log.Debug(disposeEx, "microphone-only gen Dispose threw"); }
            }
            return false;
        }
    }

    /// <summary>
    /// Follows the same overlap pattern as RestoreMicrophoneAsync, but the rebuilt generation must
    /// include a system source; without one it is released, the output change is marked again and
    /// the attempt throws. Restoration is announced only if the new generation is still live in
    /// this epoch after the swap.
    /// </summary>
    private async Task RestoreSystemAudioAsync(CaptureGeneration oldGen, CancellationToken ct, int epoch)
    {
        var renderChangeTaken = _gate.TakeRenderChange(epoch);
        CaptureGeneration newGen;
        string? micId, micName;
        try
        {
            newGen = BuildGeneration(oldGen.Id + 1, new FailedSide(), out micId, out micName);
        }
        catch
        {
            if (renderChangeTaken) _gate.MarkRenderChange(epoch);
            throw;
        }

        if (newGen.SystemSource == null)
        {
            TryRelease(newGen, "the generation without an output");
            if (renderChangeTaken) _gate.MarkRenderChange(epoch);
            throw new InvalidOperationException("No audio output to record the other side from");
        }

        try
        {
            AttachHandlers(newGen);
            newGen.NoteMicPacket(Clock());
            newGen.MicSource!.StartRecording();
            newGen.SystemSource.StartRecording();
        }
        catch (Exception ex)
        {
            Log.Information(ex, "The system audio still does not start — the microphone keeps recording");
            TryRelease(newGen, "the generation whose system stream would not start");
            if (renderChangeTaken) _gate.MarkRenderChange(epoch);
            throw;
        }

        oldGen.StopAccepting();
        try { oldGen.MicSource?.StopRecording(); }
        catch (Exception ex) { Log.Debug(ex, "MicSource.StopRecording threw during the system audio restore"); }

        try
        {
            await DrainAsync(oldGen, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            newGen.Dispose();
            throw;
        }

        try
        {
            Install(newGen, ct, oldGen);
        }
        catch (StaleGenerationException)
        {
            await DisposeBoundedAsync(oldGen).ConfigureAwait(false);
            throw;
        }
        await DisposeBoundedAsync(oldGen).ConfigureAwait(false);
        Log.Information("Recovery restart: gen {Old} -> {New} (system audio restored)", oldGen.Id, newGen.Id);
        if (epoch == _gate.CurrentEpoch && !ct.IsCancellationRequested
            && ReferenceEquals(Volatile.Read(ref _generation), newGen))
            MarkSystemAudioRestored();
        AnnounceMicrophone(micId, micName, newGen, ct, epoch);
    }

    /// <summary>
    /// Called by the watchdog while only the microphone records. Any failure is logged at
    /// information level with the next retry time, because the watchdog tries again after
    /// SystemAudioRetryInterval.
    /// </summary>
    private void TryRestoreSystemAudio(CaptureGeneration gen)
    {
        if (!_gate.TryEnter(out var epoch)) return;
        if (!ReferenceEquals(gen, Volatile.Read(ref _generation)) || _state != State.Recording
            || !SystemAudioLost || !TryGetLifetimeToken(epoch, out var lifetimeToken))
        {
            ReleaseRecoveryGate(epoch);
            return;
        }

        Log.Information("Trying the system audio again (only the microphone is being recorded)");
        RunHoldingGate(epoch, async () =>
        {
            try
            {
                await RestoreSystemAudioAsync(gen, lifetimeToken, epoch).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetimeToken.IsCancellationRequested)
            {
            }
            catch (StaleGenerationException ex)
            {
                Log.Debug(ex, "System audio retry skipped: a newer generation is already live");
            }
            catch (Exception ex)
            {
                Log.Information(ex, "The system audio is still unavailable — next try in {Seconds} s",
                    SystemAudioRetryInterval.TotalSeconds);
            }
            finally { ReleaseRecoveryGate(epoch); }
        });
    }

    /// <summary>
    /// The retry clock is stamped on every call, so the first retry waits a full interval; the
    /// event fires only on the change from 0 to 1, and only when announce is set.
    /// </summary>
    private void MarkSystemAudioLost(bool announce)
    {
        Interlocked.Exchange(ref _lastSystemRetryTicks, Clock().Ticks);
        if (Interlocked.Exchange(ref _systemAudioLost, 1) != 0 || !announce) return;
        try { SystemAudioLostMidRecording?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { Log.Warning(ex, "SystemAudioLostMidRecording handler threw"); }
    }

    /// <summary>
    /// Raises SystemAudioRestored only on the change from 1 to 0, so repeated calls from the
    /// watchdog stay quiet.
    /// </summary>
    private void MarkSystemAudioRestored()
    {
        if (Interlocked.Exchange(ref _systemAudioLost, 0) == 0) return;
        Log.Information("The system audio is back — recording both sides again");
        try { SystemAudioRestored?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { Log.Warning(ex, "SystemAudioRestored handler threw"); }
    }

    private bool IsRecordingMicOnly()
    {
        var gen = Volatile.Read(ref _generation);
        return gen is { IsMicOnly: true, IsDisposed: false, IsAccepting: true };
    }

    /// <summary>
    /// The retry schedule restarts on every call, but MicrophoneLost is raised only when the flag
    /// changes from 0 to 1.
    /// </summary>
    private void MarkMicrophoneLost()
    {
        _microphoneRetry.Reset(Clock());
        if (Interlocked.Exchange(ref _microphoneLost, 1) != 0) return;
        try { MicrophoneLost?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { Log.Warning(ex, "MicrophoneLost handler threw"); }
    }

    private MMDevice? TryResolveRenderDevice(MMDeviceEnumerator enumerator) =>
        _renderDeviceResolver(enumerator);

    /// <summary>Device notifications are callbacks on a COM thread; the handlers only mark the
    /// work and hand it over.</summary>
    private void StartWatchingRenderDevice()
    {
        if (_deviceWatcher != null) return;
        try
        {
            _notificationEnumerator = new MMDeviceEnumerator();
            _deviceWatcher = new DeviceChangeWatcher(this);
            _notificationEnumerator.RegisterEndpointNotificationCallback(_deviceWatcher);
        }
        catch (Exception ex)
        {
            // A partial registration is undone so the fields stay either both set or both null.
            Log.Warning(ex, "Could not subscribe to audio device changes — a mid-recording output or microphone switch will go unnoticed");
            _deviceWatcher = null;
            _notificationEnumerator?.Dispose();
            _notificationEnumerator = null;
        }
    }

    /// <summary>
    /// The fields are cleared first; the callback is unregistered only when both a watcher and an
    /// enumerator exist, and the enumerator is disposed either way.
    /// </summary>
    private void StopWatchingRenderDevice()
    {
        var watcher = _deviceWatcher;
        var enumerator = _notificationEnumerator;
        _deviceWatcher = null;
        _notificationEnumerator = null;
        if (watcher != null && enumerator != null)
        {
            try { enumerator.UnregisterEndpointNotificationCallback(watcher); }
            catch (Exception ex) { Log.Debug(ex, "UnregisterEndpointNotificationCallback threw"); }
        }
        try { enumerator?.Dispose(); }
        catch (Exception ex) { Log.Debug(ex, "notification enumerator dispose threw"); }
    }

    /// <summary>
    /// The server path comes from the microphone file's sidecar, when one is found.
    /// </summary>
    private async Task TrackCaptureFilesAsync()
    {
        await CaptureOwnershipContext.TrackAsync(_ownership, OwnershipContext, _micPath, _systemPath,
            _micPath is null ? null : RecordingSidecars.ForMicPath(_micPath)?.ServerPath).ConfigureAwait(false);
    }

    /// <summary>
    /// For example: false while recording with the flag at 0 sets it to 1 and raises the event; a
    /// second false raises nothing; true clears the flag without an event.
    /// </summary>
    internal void NoteOutputAvailability(bool available)
    {
        var unavailable = available ? 0 : 1;
        if (Interlocked.Exchange(ref _systemOutputUnavailable, unavailable) == 0 && unavailable == 1
            && _state == State.Recording)
            SystemOutputUnavailable?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs on the thread pool, one probe at a time. The result is applied under the lock only if
    /// the recording and its epoch are still the ones the probe started in. When an output returns
    /// after being unavailable and the live generation has no system source, the return is handled
    /// as an output change to rebuild the track; the nested CheckOutputAvailability call returns at
    /// once because _outputProbeRunning is still 1.
    /// </summary>
    private void CheckOutputAvailability()
    {
        if (_state != State.Recording || Interlocked.CompareExchange(ref _outputProbeRunning, 1, 0) != 0)
            return;

        var epoch = _gate.CurrentEpoch;
        var probe = Task.Run(() =>
        {
            try
            {
                bool available;
                var injectedProbe = OutputAvailabilityProbe;
                if (injectedProbe != null)
                {
                    available = injectedProbe();
                }
                else
                {
                    using var enumerator = new MMDeviceEnumerator();
                    available = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Count > 0;
                }

                lock (_generationLock)
                {
                    if (_state != State.Recording || _gate.CurrentEpoch != epoch) return;
                    var wasUnavailable = SystemAudioUnavailable;
                    NoteOutputAvailability(available);
                    if (available && wasUnavailable
                        && Volatile.Read(ref _generation)?.SystemSource == null)
                        OnDefaultRenderDeviceChanged(null);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not check output availability");
            }
            finally
            {
                Interlocked.Exchange(ref _outputProbeRunning, 0);
            }
        });
        TrackNativeTask(probe);
    }

    /// <summary>
    /// A null id forces a rebuild, while an id equal to the one in use is ignored. If the gate is
    /// busy, the change is marked and TryEnter is tried once more: a holder that released between
    /// the two calls would not have seen the mark. Once the gate is held, the mark is taken because
    /// this rebuild serves it.
    /// </summary>
    internal void OnDefaultRenderDeviceChanged(string? newDeviceId)
    {
        if (_state != State.Recording) return;
        CheckOutputAvailability();

        var live = Volatile.Read(ref _generation);
        if (live != null && live.SystemMode == SystemCaptureMode.ProcessLoopback)
        {
            Log.Debug("Default output changed — the system track records every output already");
            return;
        }
        if (newDeviceId != null && string.Equals(newDeviceId, _renderDeviceId, StringComparison.OrdinalIgnoreCase))
            return;

        if (!_gate.TryEnter(out var epoch))
        {
            _gate.MarkRenderChange(_gate.CurrentEpoch);
            if (!_gate.TryEnter(out epoch))
            {
                Log.Debug("Output device changed while a recovery is already running — rebuilding once it is done");
                return;
            }
        }
        _gate.TakeRenderChange(epoch);

        var gen = Volatile.Read(ref _generation);
        if (gen == null || _state != State.Recording)
        {
            ReleaseRecoveryGate(epoch);
            return;
        }

        Log.Information("Default output device changed ({Old} -> {New}) — rebuilding the system track",
            _renderDeviceId ?? "?", newDeviceId ?? "?");
        RebuildInBackground(gen, StreamKind.System,
            "System track rebuilt on the new output device",
            "Could not rebuild the system track after the output device changed — recovering",
            epoch);
    }

    /// <summary>
    /// Acts only when a communications resolver exists and the live generation records endpoint
    /// loopback. The new id is compared with the mixed communications device, or the primary output
    /// when none is mixed; a different one forces an output rebuild through a null id.
    /// </summary>
    internal void OnDefaultCommunicationsOutputChanged(string? newDeviceId)
    {
        if (_state != State.Recording || _communicationsDeviceResolver == null) return;

        var gen = Volatile.Read(ref _generation);
        if (gen == null || gen.SystemMode is SystemCaptureMode.None or SystemCaptureMode.ProcessLoopback)
            return;

        if (newDeviceId != null)
        {
            var current = gen.CommunicationsDeviceId ?? gen.RenderDeviceId;
            if (string.Equals(newDeviceId, current, StringComparison.OrdinalIgnoreCase)) return;
        }

        Log.Information("Default communications output changed — rebuilding the system track");
        OnDefaultRenderDeviceChanged(null);
    }

    /// <summary>
    /// Restarts both streams without restoring a missing side first. On any failure other than
    /// cancellation or a newer generation, it falls back to a full RecoverAsync inside the same
    /// gate hold, blaming the microphone if only the system side is now recorded, otherwise the
    /// stream named by budget.
    /// </summary>
    private void RebuildInBackground(CaptureGeneration gen, StreamKind budget, string rebuiltMessage, string failedMessage, int epoch)
    {
        if (!TryGetLifetimeToken(epoch, out var lifetimeToken))
        {
            ReleaseRecoveryGate(epoch);
            return;
        }
        RunHoldingGate(epoch, async () =>
        {
            try
            {
                await RestartBothStreamsAsync(gen, lifetimeToken, epoch,
                    keepSystemIfMicFails: true, restoreMissingFirst: false, keepMicIfSystemFails: true).ConfigureAwait(false);
                Log.Information(rebuiltMessage);
            }
            catch (OperationCanceledException) when (lifetimeToken.IsCancellationRequested)
            {
            }
            catch (StaleGenerationException ex)
            {
                Log.Debug(ex, "Rebuild skipped: a newer generation is already live");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, failedMessage);
                if (!lifetimeToken.IsCancellationRequested)
                {
                    var stream = IsRecordingSystemOnly() ? StreamKind.Mic : budget;
                    await RecoverAsync(CurrentGenerationOr(gen), stream, ex, lifetimeToken, epoch).ConfigureAwait(false);
                }
            }
            finally { ReleaseRecoveryGate(epoch); }
        });
    }

    /// <summary>
    /// The endpoint is stored on every call; MicrophoneSwitched fires only when announce is set and
    /// either the policy sees a different device or the microphone has returned.
    /// </summary>
    internal void NoteMicEndpoint(string? id, string? name, bool announce, bool returned = false)
    {
        var previous = Interlocked.Exchange(ref _micEndpoint, new MicEndpoint(id, name));
        if (!announce) return;
        if (!returned && !MicrophoneSwitchPolicy.IsSwitch(previous?.Id, id)) return;

        Log.Information("Recording continues from the replacement microphone");
        try { MicrophoneSwitched?.Invoke(this, new MicrophoneSwitchedEventArgs(name, returned)); }
        catch (Exception ex) { Log.Warning(ex, "MicrophoneSwitched handler threw"); }
    }

    /// <summary>
    /// MicrophoneSwitchPolicy decides whether a new default should be followed. While the
    /// microphone is missing, a restore is tried; if the gate is busy the change is marked and the
    /// restore tried once more, and when that succeeds the mark is cleared because the restore
    /// covers it. Otherwise the gate is entered as for output changes, and the policy is checked
    /// again because the endpoint may have changed in the meantime.
    /// </summary>
    internal void OnDefaultCaptureDeviceChanged(string? newDeviceId)
    {
        if (_state != State.Recording) return;

        var endpoint = Volatile.Read(ref _micEndpoint);
        var microphoneMissing = MicrophoneUnavailable;
        if (!MicrophoneSwitchPolicy.ShouldFollowNewDefault(newDeviceId, endpoint?.Id, SelectedMicrophoneId(), microphoneMissing))
            return;

        if (microphoneMissing)
        {
            if (TryRestoreMicrophone("a new default microphone")) return;
            _gate.MarkMicChange(_gate.CurrentEpoch, newDeviceId);
            if (TryRestoreMicrophone("a new default microphone"))
                _gate.TakeMicChange(_gate.CurrentEpoch, out _);
            return;
        }

        if (!_gate.TryEnter(out var epoch))
        {
            _gate.MarkMicChange(_gate.CurrentEpoch, newDeviceId);
            if (!_gate.TryEnter(out epoch))
            {
                Log.Debug("Default microphone changed while a recovery is already running — following it once that is done");
                return;
            }
        }
        _gate.TakeMicChange(epoch, out _);

        var gen = Volatile.Read(ref _generation);
        endpoint = Volatile.Read(ref _micEndpoint);
        if (gen == null || _state != State.Recording
            || !MicrophoneSwitchPolicy.ShouldFollowNewDefault(newDeviceId, endpoint?.Id, SelectedMicrophoneId(), MicrophoneUnavailable))
        {
            ReleaseRecoveryGate(epoch);
            return;
        }

        Log.Information("Default microphone changed ({Old} -> {New}) — moving the recording to it",
            endpoint?.Id ?? "?", newDeviceId ?? "?");
        RebuildInBackground(gen, StreamKind.Mic,
            "Recording moved to the new default microphone",
            "Could not move the recording to the new default microphone — recovering",
            epoch);
    }

    /// <summary>
    /// Fired when a device is added or becomes active: re-probes the outputs and, if the microphone
    /// is missing, tries to bring it back.
    /// </summary>
    internal void OnAudioDeviceBecameAvailable()
    {
        if (_state != State.Recording) return;
        CheckOutputAvailability();
        if (MicrophoneUnavailable)
            TryRestoreMicrophone("an audio device became available");
    }

    /// <summary>
    /// Returns false only when the gate is busy. True means the request was handled, either by
    /// launching a recovery or because nothing needed restoring, so callers need not mark it for
    /// replay.
    /// </summary>
    private bool TryRestoreMicrophone(string trigger)
    {
        if (!_gate.TryEnter(out var epoch))
        {
            Log.Debug("Microphone may be back ({Trigger}), but a recovery is already running", trigger);
            return false;
        }

        var gen = Volatile.Read(ref _generation);
        if (gen == null || _state != State.Recording || !MicrophoneUnavailable)
        {
            ReleaseRecoveryGate(epoch);
            return true;
        }

        Log.Information("Microphone may be back ({Trigger}) — trying to record both sides again", trigger);
        Interlocked.Exchange(ref _stallRestartsWithoutAudio, 0);
        LaunchRecovery(gen, StreamKind.Mic, new NoMicrophoneException(), epoch);
        return true;
    }

    /// <summary>
    /// A resolver that throws is treated as having no selection.
    /// </summary>
    private string? SelectedMicrophoneId()
    {
        try { return _micDeviceResolver?.SelectedDeviceId; }
        catch (Exception ex)
        {
            Log.Debug(ex, "reading the selected microphone threw");
            return null;
        }
    }

    /// <summary>
    /// Returns null when there is no multimedia-role default output or it cannot be opened; a null
    /// output gives a generation without a system source, which records the microphone only.
    /// </summary>
    private static MMDevice? DefaultRenderDeviceResolver(MMDeviceEnumerator enumerator)
    {
        try
        {
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                Log.Warning("No audio output device — recording the microphone only, the system track stays silent");
                return null;
            }
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open the audio output device — recording the microphone only");
            return null;
        }
    }

    /// <summary>
    /// The setter goes through NoteOutputAvailability, so setting or clearing the flag follows the
    /// same change-and-event rule.
    /// </summary>
    public bool SystemAudioUnavailable
    {
        get => Volatile.Read(ref _systemOutputUnavailable) != 0;
        private set => NoteOutputAvailability(!value);
    }

    /// <summary>
    /// Reading a device property can throw; the caller gets null instead.
    /// </summary>
    private static string? TryGetDeviceId(MMDevice? device)
    {
        if (device == null) return null;
        try { return device.ID; }
        catch (Exception ex)
        {
            Log.Debug(ex, "reading the device id threw");
            return null;
        }
    }

    private static string? TryGetFriendlyName(MMDevice? device)
    {
        if (device == null) return null;
        try { return device.FriendlyName; }
        catch (Exception ex)
        {
            Log.Debug(ex, "reading the device name threw");
            return null;
        }
    }

    /// <summary>
    /// Devices enter the owned list before any source is opened, so a failure disposes them,
    /// together with the microphone source. OpenSystemSource appends the extra output devices it
    /// keeps. The generation's DisposalCompletion is tracked so disposal waits for its asynchronous
    /// release.
    /// </summary>
    private CaptureGeneration CreateGeneration(MMDevice? micDevice, MMDevice? renderDevice, int generationId,
        FailedSide? failedSide = null, MMDeviceEnumerator? enumerator = null)
    {
        ICaptureSource? micSource = null;
        var owned = new List<IDisposable>(3);
        if (micDevice != null) owned.Add(micDevice);
        if (renderDevice != null) owned.Add(renderDevice);
        try
        {
            if (failedSide != null) failedSide.Kind = StreamKind.Mic;
            micSource = micDevice == null ? null : _micSourceFactory(micDevice);
            if (failedSide != null) failedSide.Kind = StreamKind.System;

            ICaptureSource? systemSource = null;
            var mode = SystemCaptureMode.None;
            string? communicationsId = null;
            if (renderDevice != null)
                systemSource = OpenSystemSource(renderDevice, enumerator, owned, out mode, out communicationsId);
            if (failedSide != null) failedSide.Kind = null;

            var gen = new CaptureGeneration
            {
                Id = generationId,
                MicSource = micSource,
                SystemSource = systemSource,
                OwnedDevices = owned,
                RenderDeviceId = TryGetDeviceId(renderDevice),
                SystemMode = mode,
                CommunicationsDeviceId = communicationsId,
            };
            TrackNativeTask(gen.DisposalCompletion);
            return gen;
        }
        catch
        {
            micSource?.Dispose();
            foreach (var device in owned)
            {
                try { device.Dispose(); }
                catch (Exception ex) { Log.Debug(ex, "MMDevice.Dispose threw during a failed generation build"); }
            }
            throw;
        }
    }

    /// <summary>
    /// Tries process loopback first. Otherwise it opens the primary output, adds the communications
    /// output and, when scanning, every active render endpoint, skipping ids already seen (ignoring
    /// case). For example, default A, communications B and active {A, B, C} give A, then B, then C,
    /// with the duplicate A and B handles released: three sources mixed. One source gives
    /// DefaultOutput mode; more give a MixedLoopbackSource in DefaultAndCommunicationsOutputs mode,
    /// even when the extra outputs came from the scan.
    /// </summary>
    private ICaptureSource OpenSystemSource(MMDevice renderDevice, MMDeviceEnumerator? enumerator,
        List<IDisposable> owned, out SystemCaptureMode mode, out string? communicationsId)
    {
        communicationsId = null;
        if (_processLoopbackFactory != null)
        {
            try
            {
                var processSource = _processLoopbackFactory();
                if (processSource != null)
                {
                    mode = SystemCaptureMode.ProcessLoopback;
                    return processSource;
                }
            }
            catch (Exception ex)
            {
                if (Interlocked.Exchange(ref _processLoopbackFallbackLogged, 1) == 0)
                    Log.Warning(ex, "Capturing every output (process loopback) is not available — recording all active output endpoints instead");
                else
                    Log.Information(ex, "Process loopback unavailable again — endpoint loopback");
            }
        }

        var primary = _loopbackSourceFactory(renderDevice);
        var sources = new List<ICaptureSource> { primary };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A device with no readable id or an id already seen is released at once; a usable one
        // moves into the owned list, so the generation disposes it later.
        bool AddOutput(MMDevice device)
        {
            var id = TryGetDeviceId(device);
            if (id == null || !seen.Add(id))
            {
                TryRelease(device, "a duplicate output endpoint");
                return false;
            }
            ICaptureSource? source = null;
            try
            {
                source = _loopbackSourceFactory(device);
                ValidateInputFormat(source.WaveFormat, "additional system output");
                sources.Add(source);
                owned.Add(device);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not add an active output endpoint to the system track");
                TryRelease(source, "an unusable additional output source");
                TryRelease(device, "an unusable additional output endpoint");
                return false;
            }
        }

        var primaryId = TryGetDeviceId(renderDevice);
        if (primaryId != null) seen.Add(primaryId);

        var communications = enumerator == null ? null : TryResolveCommunicationsDevice(enumerator, renderDevice);
        if (communications != null && AddOutput(communications))
            communicationsId = TryGetDeviceId(communications);

        if (_scanAllRenderEndpoints && enumerator != null)
        {
            try
            {
                var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                for (var i = 0; i < endpoints.Count; i++)
                    AddOutput(endpoints[i]);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not enumerate additional output endpoints");
            }
        }

        if (sources.Count == 1)
        {
            mode = SystemCaptureMode.DefaultOutput;
            return primary;
        }

        try
        {
            var mixed = new MixedLoopbackSource(sources);
            mode = SystemCaptureMode.DefaultAndCommunicationsOutputs;
            Log.Information("System track: {Count} active output endpoints mixed", sources.Count);
            return mixed;
        }
        catch
        {
            // Releases the sources if the mixer cannot be built; the devices in the owned list are
            // released by CreateGeneration's catch.
            foreach (var source in sources)
                TryRelease(source, "an unmixed output source");
            throw;
        }
    }

    /// <summary>
    /// Returns null when no resolver exists, it fails or returns nothing, an id cannot be read, or
    /// the communications output is the same device as the primary output; a device obtained but
    /// not returned is disposed here.
    /// </summary>
    private MMDevice? TryResolveCommunicationsDevice(MMDeviceEnumerator enumerator, MMDevice renderDevice)
    {
        if (_communicationsDeviceResolver == null) return null;

        MMDevice? device;
        try
        {
            device = _communicationsDeviceResolver(enumerator);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Resolving the communications output threw");
            return null;
        }
        if (device == null) return null;

        var communicationsId = TryGetDeviceId(device);
        var renderId = TryGetDeviceId(renderDevice);
        if (communicationsId == null || renderId == null
            || string.Equals(communicationsId, renderId, StringComparison.OrdinalIgnoreCase))
        {
            try { device.Dispose(); }
            catch (Exception ex) { Log.Debug(ex, "communications MMDevice.Dispose threw"); }
            return null;
        }
        return device;
    }

    /// <summary>
    /// A side without a source has its stop signal completed at once, so waits on both signals do
    /// not hang. Each handler closes over gen, so its packets and stop events stay tied to the
    /// generation that produced them.
    /// </summary>
    private void AttachHandlers(CaptureGeneration gen)
    {
        if (gen.MicSource == null)
        {
            gen.MicStoppedTcs.TrySetResult(null);
        }
        else
        {
            gen.MicSource.DataAvailable += (s, e) => OnMicData(gen, e);
            gen.MicSource.RecordingStopped += (s, e) => HandleStopped(gen, StreamKind.Mic, e.Exception);
        }

        if (gen.SystemSource == null)
        {
            gen.SystemStoppedTcs.TrySetResult(null);
            return;
        }
        gen.SystemSource.DataAvailable += (s, e) => OnSystemData(gen, e);
        gen.SystemSource.RecordingStopped += (s, e) => HandleStopped(gen, StreamKind.System, e.Exception);
    }

    /// <summary>
    /// Drops packets from a generation that is no longer live or accepting. A non-empty packet
    /// updates the stall clock and resets the stall count, reading first to avoid an interlocked
    /// write per packet. When not paused, it feeds the digital-silence detector and the silence
    /// watch, with the duration taken from the byte count: 3,200 bytes at 32,000 bytes per second
    /// is 0.1 s. Packets are written even while paused; the session handles the pause.
    /// </summary>
    private void OnMicData(CaptureGeneration gen, WaveInEventArgs e)
    {
        if (!ReferenceEquals(gen, _generation) || !gen.IsAccepting) return;

        if (e.BytesRecorded > 0)
        {
            gen.NoteMicPacket(Clock());
            if (Volatile.Read(ref _stallRestartsWithoutAudio) != 0)
                Interlocked.Exchange(ref _stallRestartsWithoutAudio, 0);

            if (!_paused && gen.MicSource is { } source)
            {
                var samples = e.Buffer.AsSpan(0, e.BytesRecorded);
                if (gen.MicSilence.Observe(samples, source.WaveFormat.AverageBytesPerSecond))
                    ReportMicrophoneSilent("only exact zeros since the microphone was opened");

                var watch = Volatile.Read(ref _silenceWatch);
                if (watch != null && source.WaveFormat.AverageBytesPerSecond > 0)
                {
                    var level = AudioLevel.Measure(samples, source.WaveFormat).Item1;
                    watch.ObserveMicrophone(level,
                        TimeSpan.FromSeconds((double)e.BytesRecorded / source.WaveFormat.AverageBytesPerSecond));
                }
            }
        }

        WriteTrack(_micSession, e);
    }

    /// <summary>
    /// Hands a packet to its WAV track. A track that reaches the 4 GB WAV limit stops the
    /// recording as a capture failure, raised off the capture thread; what was written is kept and
    /// processed as usual. The exception must not reach NAudio, which would turn it into a stream
    /// stop that recovery restarts.
    /// </summary>
    private void WriteTrack(AudioCaptureSession? session, WaveInEventArgs e)
    {
        try
        {
            session?.Write(e.Buffer, e.BytesRecorded, (e as TimestampedCapturePacket)?.CapturedEnd);
        }
        catch (RecordingFileLimitException ex)
        {
            Log.Error(ex, "A recording track reached the WAV size limit — stopping the recording");
            // Queued to the thread pool so Failed handlers run off the capture thread and nothing
            // reaches NAudio.
            ThreadPool.QueueUserWorkItem(_ => RaiseFailedOnce(ex));
        }
    }

    /// <summary>
    /// The timer is created without a due time and installed by compare-exchange; a call that loses
    /// the race disposes its own timer. Exceptions from a tick are logged so the timer keeps
    /// firing.
    /// </summary>
    private void StartStreamWatchdog()
    {
        var timer = new Timer(_ =>
        {
            try { CheckStreams(); }
            catch (Exception ex) { Log.Debug(ex, "capture watchdog tick threw"); }
        });
        if (Interlocked.CompareExchange(ref _streamWatchdog, timer, null) != null)
        {
            timer.Dispose();
            return;
        }
        timer.Change(PacketStallPolicy.CheckInterval, PacketStallPolicy.CheckInterval);
    }

    private void StopStreamWatchdog() =>
        Interlocked.Exchange(ref _streamWatchdog, null)?.Dispose();

    /// <summary>
    /// Runs on every timer tick. While the gate is held, the orphan marker is reset; a stopped
    /// generation with the gate free is treated as orphaned. Lost system audio is announced as
    /// restored once the generation has a system source again, or retried at most every 30 s: lost
    /// at 100 s, the next try comes at 130 s or later. Then the silence watch, the output probe,
    /// the microphone retry and stall detection follow.
    /// </summary>
    internal void CheckStreams()
    {
        if (_state != State.Recording) return;
        var gen = Volatile.Read(ref _generation);
        if (gen == null) return;

        if (_gate.IsHeld)
        {
            Volatile.Write(ref _orphanedGenerationSeen, 0);
            return;
        }
        if (gen.IsDisposed || !gen.IsAccepting)
        {
            RecoverOrphanedGeneration(gen);
            return;
        }
        Volatile.Write(ref _orphanedGenerationSeen, 0);

        if (SystemAudioLost)
        {
            if (gen.SystemSource != null)
            {
                MarkSystemAudioRestored();
            }
            else if (gen.MicSource != null)
            {
                var now = Clock();
                var lastRetry = TimeSpan.FromTicks(Interlocked.Read(ref _lastSystemRetryTicks));
                if (now - lastRetry >= SystemAudioRetryInterval)
                {
                    Interlocked.Exchange(ref _lastSystemRetryTicks, now.Ticks);
                    TryRestoreSystemAudio(gen);
                    return;
                }
            }
        }

        CheckOtherSideHeard(gen);
        if (_outputRetry.IsDue(Clock()))
            CheckOutputAvailability();

        if (gen.MicSource == null)
        {
            if (MicrophoneUnavailable && !_paused && _microphoneRetry.IsDue(Clock()))
                TryRestoreMicrophone("periodic microphone recheck");
            return;
        }

        var sinceLastPacket = Clock() - gen.LastMicPacket;
        if (!PacketStallPolicy.IsStalled(StreamKind.Mic, sinceLastPacket, _paused)) return;

        // Once PacketStallPolicy refuses further restarts without audio, the microphone is
        // reported as silent instead of being restarted again.
        if (!PacketStallPolicy.ShouldRestart(Volatile.Read(ref _stallRestartsWithoutAudio)))
        {
            ReportMicrophoneSilent("no packets even after restarting it");
            return;
        }

        if (!_gate.TryEnter(out var epoch)) return;
        if (!ReferenceEquals(gen, Volatile.Read(ref _generation)) || _state != State.Recording || !gen.IsAccepting)
        {
            ReleaseRecoveryGate(epoch);
            return;
        }

        Log.Warning("The microphone delivered no audio for {Seconds:0.0} s — restarting it", sinceLastPacket.TotalSeconds);
        Interlocked.Increment(ref _stallRestartsWithoutAudio);
        // Stops accepting before recovery so late packets from the stalled stream are not written.
        gen.StopAccepting();
        LaunchRecovery(gen, StreamKind.Mic, new MicrophoneStalledException(sinceLastPacket), epoch);
    }

    /// <summary>
    /// A generation must be seen stopped on two ticks in a row before it is recovered: the first
    /// sighting stores its id and returns, and a second with the same id proceeds. Any tick that
    /// finds the gate held or the generation healthy resets the marker, so a brief gap between a
    /// stop and its recovery does not trigger this path.
    /// </summary>
    private void RecoverOrphanedGeneration(CaptureGeneration gen)
    {
        if (Interlocked.Exchange(ref _orphanedGenerationSeen, gen.Id) != gen.Id) return;
        if (!_gate.TryEnter(out var epoch)) return;
        if (!ReferenceEquals(gen, Volatile.Read(ref _generation)) || _state != State.Recording)
        {
            ReleaseRecoveryGate(epoch);
            return;
        }

        Volatile.Write(ref _orphanedGenerationSeen, 0);
        Log.Warning("Capture generation {Id} stopped and nothing is recovering it — recovering now", gen.Id);
        LaunchRecovery(gen, StreamKind.Mic,
            new InvalidOperationException($"Capture generation {gen.Id} stopped without a recovery"), epoch);
    }

    /// <summary>
    /// Compare-exchange makes the report happen once while the flag is set; the event is raised on
    /// the thread pool, off the capture or timer thread.
    /// </summary>
    private void ReportMicrophoneSilent(string why)
    {
        if (Interlocked.CompareExchange(ref _micSilenceReported, 1, 0) != 0) return;
        Log.Warning("The microphone looks silent ({Why}) — telling the user, the recording continues", why);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { MicrophoneSilent?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { Log.Warning(ex, "MicrophoneSilent handler threw"); }
        });
    }

    /// <summary>
    /// The same live-and-accepting filter as the microphone side; when not paused, the system level
    /// feeds the silence watch, while the packet is written in either case.
    /// </summary>
    private void OnSystemData(CaptureGeneration gen, WaveInEventArgs e)
    {
        if (!ReferenceEquals(gen, _generation) || !gen.IsAccepting) return;

        if (!_paused && e.BytesRecorded > 0 && gen.SystemSource is { } source)
        {
            var watch = Volatile.Read(ref _silenceWatch);
            if (watch != null)
            {
                var level = AudioLevel.Measure(e.Buffer.AsSpan(0, e.BytesRecorded), source.WaveFormat).Item2;
                watch.ObserveSystem(Clock(), level);
            }
        }

        WriteTrack(_systemSession, e);
    }

    public event EventHandler? SystemAudioSilentWhileTalking;

    /// <summary>
    /// Without a system source, or while paused, the watch's clock restarts, so those minutes never
    /// count toward the silence warning; the event is raised on the thread pool.
    /// </summary>
    private void CheckOtherSideHeard(CaptureGeneration gen)
    {
        var watch = Volatile.Read(ref _silenceWatch);
        if (watch == null) return;

        var now = Clock();
        if (gen.SystemSource == null || _paused)
        {
            watch.Restart(now);
            return;
        }
        if (!watch.ShouldWarn(now)) return;

        Log.Warning("The microphone hears speech, but nothing has played on the system track for {Minutes} min — telling the coordinator",
            SystemSilenceWatch.SilenceThreshold.TotalMinutes);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { SystemAudioSilentWhileTalking?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { Log.Warning(ex, "SystemAudioSilentWhileTalking handler threw"); }
        });
    }

    /// <summary>
    /// Only 32-bit IEEE float and 16-bit PCM pass; channel count and sample rate are not checked.
    /// </summary>
    private static void ValidateInputFormat(WaveFormat fmt, string streamName)
    {
        if (fmt.Encoding == WaveFormatEncoding.IeeeFloat && fmt.BitsPerSample == 32) return;
        if (fmt.Encoding == WaveFormatEncoding.Pcm && fmt.BitsPerSample == 16) return;
        throw new NotSupportedException(
            $"Unsupported {streamName} input format: {fmt.Encoding} {fmt.BitsPerSample}-bit, {fmt.Channels}ch @ {fmt.SampleRate}Hz. Only IEEE float 32-bit and PCM 16-bit are supported.");
    }

    public Task DisposalCompletion => _disposalCompletion.Task;

    /// <summary>
    /// Stops accepting packets, cancels background recovery and asks both sessions to flush their
    /// state for sleep. Both are tried even if the first fails, and only the first failure is
    /// logged; the native streams are not stopped here.
    /// </summary>
    public void QuiesceForSuspend()
    {
        lock (_generationLock)
        {
            _generation?.StopAccepting();
        }
        try { _lifetimeCts?.Cancel(); } catch (ObjectDisposedException) { }

        Exception? failure = null;
        try { _micSession?.QuiesceForSuspend(); }
        catch (Exception ex) { failure = ex; }
        try { _systemSession?.QuiesceForSuspend(); }
        catch (Exception ex) { failure ??= ex; }
        if (failure != null)
            Log.Warning(failure, "Sleep WAV header flush failed; recovery retains the files");
    }

    /// <summary>
    /// Starts disposal and awaits its background completion, so callers see the result of the whole
    /// teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Dispose();
        await DisposalCompletion.ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent through the _disposed flag. The synchronous part only stops accepting packets and
    /// cancels background work; the rest runs on the thread pool, and its outcome is reported
    /// through DisposalCompletion.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        lock (_generationLock)
        {
            _generation?.StopAccepting();
        }
        try { _lifetimeCts?.Cancel(); } catch (ObjectDisposedException) { }

        _ = Task.Run(async () =>
        {
            try
            {
                await DisposeCoreAsync().ConfigureAwait(false);
                _disposalCompletion.TrySetResult();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Background capture disposal failed");
                _disposalCompletion.TrySetException(ex);
            }
        });
    }

    /// <summary>
    /// Waits for a running startup, stops a live or failed recording, unsubscribes, stops the
    /// watchdog, and disposes the lifetime source, then releases whatever generation and sessions
    /// remain. The final loop snapshots the tracked tasks and waits again until none remain,
    /// because releases that finish during a wait can start and register more work.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        // A running startup is waited for, never cancelled from here.
        var startup = Volatile.Read(ref _startupCompletion);
        if (startup != null)
            await startup.Task.ConfigureAwait(false);

        if (_state is State.Recording or State.Failed)
        {
            try
            {
                await StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (AggregateException ex)
            {
                Log.Warning(ex.Flatten(), "Dispose-time StopAsync faulted");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Dispose-time StopAsync failed");
            }
        }

        StopWatchingRenderDevice();
        StopStreamWatchdog();

        var lifetimeCts = _lifetimeCts;
        _lifetimeCts = null;
        try { lifetimeCts?.Cancel(); } catch (ObjectDisposedException) { }
        lifetimeCts?.Dispose();

        var gen = Interlocked.Exchange(ref _generation, null);
        if (gen != null)
        {
            try { await DisposeBoundedAsync(gen).ConfigureAwait(false); }
            catch (Exception ex) { Log.Debug(ex, "Dispose-time generation release failed"); }
        }

        TryRelease(Interlocked.Exchange(ref _micSession, null), "the microphone WAV");
        TryRelease(Interlocked.Exchange(ref _systemSession, null), "the system WAV");

        while (!_ownedNativeTasks.IsEmpty)
        {
            var pending = _ownedNativeTasks.Keys.ToArray();
            try
            {
                await Task.WhenAll(pending).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Capture cleanup task failed after its actual completion");
            }
        }
    }

    /// <summary>
    /// Minimum spacing between attempts to bring back lost system audio.
    /// </summary>
    internal static readonly TimeSpan SystemAudioRetryInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The most StopAsync waits for a recovery run to unwind before it stops anyway.
    /// </summary>
    private static readonly TimeSpan RecoveryUnwindTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Only a live recording moves to Failed, under the lock, so a concurrent stop keeps its state;
    /// the flag makes the event fire once.
    /// </summary>
    private void RaiseFailedOnce(Exception ex)
    {
        // Only a live recording fails: one that is stopping or stopped already keeps its state.
        lock (_generationLock)
        {
            if (_state != State.Recording || Interlocked.CompareExchange(ref _failedRaised, 1, 0) != 0) return;
            _state = State.Failed;
        }
        Failed?.Invoke(this, new AudioCaptureFailedEventArgs(ex, ex));
    }

    /// <summary>
    /// Sets Failed and raises the event on the first call only, without checking the current state.
    /// </summary>
    private void ReportFailureOnce(Exception ex)
    {
        if (Interlocked.CompareExchange(ref _failedRaised, 1, 0) == 0)
        {
            _state = State.Failed;
            Failed?.Invoke(this, new AudioCaptureFailedEventArgs(ex, ex));
        }
    }

    /// <summary>
    /// One set of native sources plus the devices it owns, and the signals used to drain and
    /// release it. Dispose runs once: it stops acceptance, disposes both sources and every owned
    /// device, logging each failure, and DisposalCompletion completes once both sources report
    /// their own asynchronous release finished.
    /// </summary>
    internal sealed class CaptureGeneration : IDisposable
    {
        /// <summary>
        /// Ticks on the capture Clock of the last microphone packet, read and written with
        /// Interlocked because capture and timer threads share it.
        /// </summary>
        private long _lastMicPacketTicks;
        private int _disposed;
        /// <summary>
        /// True from creation until StopAccepting or Dispose; it never turns back on.
        /// </summary>
        private volatile bool _isAccepting = true;
        private readonly TaskCompletionSource _disposalCompletion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public int Id { get; init; }
        public required ICaptureSource? MicSource { get; init; }
        public ICaptureSource? SystemSource { get; init; }
        public string? RenderDeviceId { get; init; }
        public SystemCaptureMode SystemMode { get; init; }
        public string? CommunicationsDeviceId { get; init; }

        public bool IsAccepting => _isAccepting;

        public void StopAccepting() => _isAccepting = false;

        public bool IsSystemOnly => MicSource == null && SystemSource != null;

        public bool IsMicOnly => MicSource != null && SystemSource == null;

        public void NoteMicPacket(TimeSpan at) => Interlocked.Exchange(ref _lastMicPacketTicks, at.Ticks);

        public TimeSpan LastMicPacket => TimeSpan.FromTicks(Interlocked.Read(ref _lastMicPacketTicks));

        public Task DisposalCompletion => _disposalCompletion.Task;

        private async Task CompleteDisposalAsync()
        {
            try
            {
                await Task.WhenAll(
                    MicSource?.DisposalCompletion ?? Task.CompletedTask,
                    SystemSource?.DisposalCompletion ?? Task.CompletedTask).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Capture source asynchronous release failed");
            }
            finally
            {
                _disposalCompletion.TrySetResult();
            }
        }

        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _isAccepting = false;
            try { MicSource?.Dispose(); }
            catch (Exception ex) { Log.Debug(ex, "MicSource.Dispose threw during capture cleanup"); }
            try { SystemSource?.Dispose(); }
            catch (Exception ex) { Log.Debug(ex, "SystemSource.Dispose threw during capture cleanup"); }
            foreach (var device in OwnedDevices)
            {
                try { device.Dispose(); }
                catch (Exception ex) { Log.Debug(ex, "MMDevice.Dispose threw during capture cleanup"); }
            }
            _ = CompleteDisposalAsync();
        }

        public IReadOnlyList<IDisposable> OwnedDevices { get; init; } = Array.Empty<IDisposable>();

        /// <summary>
        /// The result is the stop exception, or null on a clean stop; it is completed by
        /// HandleStopped, by AttachHandlers for a missing side, or by RecoverAsync after a failed
        /// recovery.
        /// </summary>
        public TaskCompletionSource<Exception?> MicStoppedTcs { get; } = new();

        public TaskCompletionSource<Exception?> SystemStoppedTcs { get; } = new();

        /// <summary>
        /// One detector per generation, so each rebuilt microphone starts with a fresh zero-sample
        /// history.
        /// </summary>
        public DigitalSilenceDetector MicSilence { get; } = new();
    }

    /// <summary>
    /// Pairs a recovery task with the gate epoch it ran under, so StopAsync waits only for work of
    /// the current recording.
    /// </summary>
    private sealed record RecoveryRun(int Epoch, Task Task);

    /// <summary>
    /// Mutable holder the builders update step by step, so the caller can still read which side was
    /// in progress after an exception.
    /// </summary>
    private sealed class FailedSide
    {
        public StreamKind? Kind { get; set; }
    }

    /// <summary>
    /// Thrown when a rebuild finds that another generation replaced the one it meant to replace;
    /// callers treat it as nothing to do.
    /// </summary>
    private sealed class StaleGenerationException : Exception
    {
        public StaleGenerationException(int generationId)
            : base($"Capture generation {generationId} is no longer the live one")
        {
        }
    }

    private sealed record MicEndpoint(string? Id, string? Name);

    /// <summary>
    /// Routes default-device notifications by flow and role: the multimedia output, the
    /// communications output, and the console-role capture device. A device added or becoming
    /// active triggers the availability checks, while removals and property changes are ignored.
    /// Each call is wrapped so no exception returns to the COM caller.
    /// </summary>
    private sealed class DeviceChangeWatcher : IMMNotificationClient
    {
        private readonly WasapiAudioCapture _owner;

        public DeviceChangeWatcher(WasapiAudioCapture owner) => _owner = owner;

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            if (flow == DataFlow.Render && role == Role.Multimedia)
            {
                try { _owner.OnDefaultRenderDeviceChanged(defaultDeviceId); }
                catch (Exception ex) { Log.Debug(ex, "OnDefaultRenderDeviceChanged threw"); }
                return;
            }
            if (flow == DataFlow.Render && role == Role.Communications)
            {
                try { _owner.OnDefaultCommunicationsOutputChanged(defaultDeviceId); }
                catch (Exception ex) { Log.Debug(ex, "OnDefaultCommunicationsOutputChanged threw"); }
                return;
            }
            if (flow == DataFlow.Capture && role == Role.Console)
            {
                try { _owner.OnDefaultCaptureDeviceChanged(defaultDeviceId); }
                catch (Exception ex) { Log.Debug(ex, "OnDefaultCaptureDeviceChanged threw"); }
            }
        }

        public void OnDeviceAdded(string deviceId)
        {
            try { _owner.OnAudioDeviceBecameAvailable(); }
            catch (Exception ex) { Log.Debug(ex, "OnAudioDeviceBecameAvailable threw"); }
        }

        public void OnDeviceRemoved(string deviceId)
        {
        }

        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            if (newState != DeviceState.Active) return;
            try { _owner.OnAudioDeviceBecameAvailable(); }
            catch (Exception ex) { Log.Debug(ex, "OnAudioDeviceBecameAvailable threw"); }
        }

        public void OnPropertyValueChanged(string deviceId, PropertyKey key)
        {
        }
    }

    /// <summary>
    /// Failed is left only through StopAsync, which accepts it alongside Recording.
    /// </summary>
    private enum State
    {
        Idle,
        Starting,
        Recording,
        Stopping,
        Failed,
    }
}
