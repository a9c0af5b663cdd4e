/*
 * Records microphone audio into WAV clips and keeps a rolling pre-roll of the last half second
 * heard before each clip starts. TryArm builds a capture, either WASAPI or an injected builder,
 * without starting it. Start starts it if needed, rebuilding it when it is stale, writes the
 * pre-roll into a new file and sets a no-audio timer. Stop closes the file and schedules an idle
 * stop that releases the microphone after a hold. Capture callbacks, timers and device
 * notifications run on other threads and coordinate through one lock. Clip ids and capture
 * generations let them ignore stale work, and replaced captures are collected in a retired list
 * and disposed after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.Core.Audio;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using Serilog;

namespace Ralsavex.Core.Dictation;

/// <summary>
/// Records microphone clips to WAV files in the dictation folder
/// (clip-&lt;guid&gt;.wav), keeping a short pre-roll so the first words are not lost.
///
/// Windows-only in practice: the capture is a WasapiCapture on the microphone
/// Settings chooses, with the system default as the fallback.
/// Between clips the microphone is kept open for a short hold and then released.
/// </summary>
public sealed class DictationRecorder : IDisposable
{
    /// <summary>
    /// Checked in OnData only, so the cap is noticed on the first buffer that arrives past 300
    /// seconds. The recorder itself does not stop then; it raises AutoStopped once per clip.
    /// </summary>
    public const double MaxClipSeconds = 300.0;
    /// <summary>
    /// AttachLocked multiplies this by the capture's average bytes per second. For 16 kHz 16-bit
    /// mono (32000 B/s) the pre-roll holds about 16000 bytes.
    /// </summary>
    public const double PreRollSeconds = 0.5;
    public const int KeepAliveSeconds = 1;
    /// <summary>
    /// Debounce for device changes: each notification pushes the device check 500 ms further out,
    /// so a burst of notifications leads to a single check.
    /// </summary>
    internal static readonly TimeSpan DeviceCheckDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// First silence deadline after Start. If the current capture has sent no bytes by then, the
    /// capture is rebuilt once for the clip.
    /// </summary>
    internal TimeSpan NoAudioRetryAfter { get; set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Deadline after that one rebuild. If the new capture is still silent, the clip fails with
    /// NoAudio, about three seconds after Start with the defaults.
    /// </summary>
    internal TimeSpan NoAudioGiveUpAfter { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Baseline hold passed to IdleHold for a plain, non-follow-up microphone.
    /// </summary>
    internal TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Guards all mutable state below. _deviceTouched and the reads in OnDeviceNotification are the
    /// only accesses made outside it.
    /// </summary>
    private readonly object _lock = new object();

    private readonly IMicDeviceResolver? _micDeviceResolver;
    /// <summary>
    /// Produces a capture with its device and metadata. When one is injected, device watching is
    /// off.
    /// </summary>
    private readonly Func<DictationCaptureParts> _build;
    /// <summary>
    /// Yields the endpoint id the recorder ought to use. When null, DeviceCheck never compares ids
    /// and CanRouteCurrentClipLocked is false, so a running clip never moves to another device.
    /// </summary>
    private readonly Func<string?>? _desiredDeviceId;
    private readonly bool _watchDevices;
    private readonly string? _clipsDirectoryOverride;

    private NAudio.Wave.IWaveIn? _capture;
    private IDisposable? _device;
    /// <summary>
    /// Endpoint id of the open capture, matched against device notifications and the desired id.
    /// </summary>
    private string? _builtDeviceId;
    /// <summary>
    /// Settings selection read when the capture was built; null means the build followed the system
    /// default.
    /// </summary>
    private string? _builtForSelection;
    /// <summary>
    /// Any non-null value forces a rebuild at the next Start or device check. AttachLocked clears
    /// it.
    /// </summary>
    private string? _staleReason;
    /// <summary>
    /// Volatile because OnDeviceNotification sets it from notification threads without taking the
    /// lock.
    /// </summary>
    private volatile bool _deviceTouched;

    private NAudio.Wave.WaveFileWriter? _writer;
    /// <summary>
    /// Format the open clip file was created with, compared with a replacement capture's format.
    /// </summary>
    private NAudio.Wave.WaveFormat? _writerFormat;
    private string? _clipPath;
    private DateTime _startedAt;
    private bool _armed;
    private bool _recording;

    /// <summary>
    /// Whether StartRecording succeeded and no stop has been seen since. An armed capture may exist
    /// while this is false, with the microphone closed.
    /// </summary>
    private bool _captureRunning;
    /// <summary>
    /// One-shot timer that calls IdleStop after the between-clip hold.
    /// </summary>
    private Timer? _keepAliveStop;

    private bool _bluetooth;

    private string? _selectionHint;

    /// <summary>
    /// Stays default until the first clip ends, so the first Start is never a follow-up.
    /// </summary>
    private DateTime _lastClipStopUtc;

    /// <summary>
    /// Set by Start when the previous clip ended at most 8 seconds earlier. It stretches the hold
    /// after this clip to 8 seconds.
    /// </summary>
    private bool _followUpClip;

    /// <summary>
    /// Incremented by each Start. Timers and failures carry it so callbacks for an older clip can
    /// be recognised.
    /// </summary>
    private int _clipId;
    /// <summary>
    /// Bytes from capture buffers during the clip, not counting pre-roll. It decides HadAudio and
    /// whether a replacement capture may change format.
    /// </summary>
    private long _clipLiveBytes;
    /// <summary>
    /// Reset by Start and by every AttachLocked, so the no-audio check counts only sound from the
    /// capture now in use.
    /// </summary>
    private long _captureLiveBytes;

    /// <summary>
    /// Bumped on every attach. A no-audio timer whose stored generation differs then does nothing.
    /// </summary>
    private int _captureGeneration;

    /// <summary>
    /// Allows one rebuild per clip for a failed start or silence. DeviceCheck clears it after
    /// moving a clip to a new device.
    /// </summary>
    private bool _clipRetried;

    private long _firstAudioMs = -1;

    /// <summary>
    /// After one failed write the rest of the clip is not written, but the byte counts keep
    /// growing.
    /// </summary>
    private bool _clipWriteFailed;

    /// <summary>
    /// Ensures AutoStopped fires at most once per clip.
    /// </summary>
    private bool _capReported;

    /// <summary>
    /// Completed with true on the first live buffer and with false when the clip stops;
    /// TrySetResult makes the later completion a no-op.
    /// </summary>
    private TaskCompletionSource<bool>? _clipAudio;

    private Timer? _noAudioTimer;

    /// <summary>
    /// Kept alive while device notifications are registered, so Disarm can unregister them and
    /// dispose it.
    /// </summary>
    private NAudio.CoreAudioApi.MMDeviceEnumerator? _notificationEnumerator;
    private DeviceWatcher? _watcher;
    /// <summary>
    /// Debounce timer for DeviceCheck. It is created idle and only armed by Change calls.
    /// </summary>
    private Timer? _deviceCheck;

    // Pre-roll buffers, oldest → newest.
    private readonly Queue<byte[]> _preRoll = new Queue<byte[]>();
    /// <summary>
    /// Running total of the queued pre-roll bytes, kept so trimming needs no recount.
    /// </summary>
    private long _preRollBytes;
    private long _preRollCapacityBytes;

    /// <summary>
    /// Uses the WASAPI builder, so device watching and the desired-id check are both on.
    /// </summary>
    public DictationRecorder(IMicDeviceResolver? micDeviceResolver = null)
        : this(micDeviceResolver, null, null, null)
    {
    }

    /// <summary>
    /// Lets a caller inject the capture builder, the clip folder and the desired-id source.
    /// </summary>
    internal DictationRecorder(
        IMicDeviceResolver? micDeviceResolver,
        Func<DictationCaptureParts>? build,
        string? clipsDirectory = null,
        Func<string?>? desiredDeviceId = null)
    {
        _micDeviceResolver = micDeviceResolver;
        // Watching is tied to the WASAPI builder; an injected builder gets no endpoint
        // notifications.
        _watchDevices = build == null;
        _build = build ?? BuildWasapi;
        // An explicit source wins. Otherwise only the WASAPI builder gets the default-endpoint
        // lookup, and an injected builder without one gets null.
        _desiredDeviceId = desiredDeviceId ?? (build == null ? DesiredWasapiDeviceId : null);
        _clipsDirectoryOverride = clipsDirectory;
    }

    /// <summary>
    /// Between-clip grace the keep-alive timer uses: the baseline for a plain
    /// microphone, 1.5 seconds for Bluetooth, and eight seconds after a follow-up clip.
    /// </summary>
    internal static TimeSpan IdleHold(bool bluetooth, bool followUp, TimeSpan baseline) =>
        !followUp
            ? (bluetooth ? TimeSpan.FromMilliseconds(1500) : baseline)
            : TimeSpan.FromSeconds(8);

    /// <summary>
    /// True while a clip is being recorded.
    /// </summary>
    public bool IsRecording { get { lock (_lock) return _recording; } }

    /// <summary>
    /// Tests only: whether the microphone is currently running.
    /// </summary>
    internal bool IsCaptureActive { get { lock (_lock) return _captureRunning; } }

    /// <summary>Seconds the current clip has recorded so far (wall-clock since start).</summary>
    public double CurrentClipSeconds
    {
        get
        {
            // Wall-clock time since Start, not bytes written, so it keeps growing while the
            // microphone is silent.
            lock (_lock)
                return _recording ? (DateTime.UtcNow - _startedAt).TotalSeconds : 0.0;
        }
    }

    /// <summary>Resolves true on the current clip's first captured audio, false when it ends without any.</summary>
    public Task<bool> CurrentClipAudio
    {
        get
        {
            // Before a Start or after Stop this is an already-completed false task. A task taken
            // during the clip resolves to false at Stop if no audio came.
            lock (_lock)
                return _clipAudio?.Task ?? Task.FromResult(false);
        }
    }

    /// <summary>
    /// True only while recording and when the id matches the latest Start, so an id from an earlier
    /// clip reports false.
    /// </summary>
    public bool IsCurrentClip(int clipId)
    {
        lock (_lock) return _recording && _clipId == clipId;
    }

    /// <summary>
    /// Hint from the parts of the most recent build.
    /// </summary>
    internal string? SelectionHint { get { lock (_lock) return _selectionHint; } }

    /// <summary>Fired when a clip hits <see cref="MaxClipSeconds"/> and auto-stops.
    /// Invoked on the capture thread with no lock held.
    /// </summary>
    public event Action? AutoStopped;

    /// <summary>Raised when a clip fails because its microphone died or sent no sound.
    /// Raised on a thread-pool thread with no lock held.
    /// </summary>
    public event Action<DictationCaptureFailure>? CaptureFailed;

    /// <summary>
    /// Raised once the microphone has been opened afresh in the background.
    /// </summary>
    public event Action? MicrophoneReady;

    /// <summary>
    /// Shared default folder; an internal constructor can point clips elsewhere.
    /// </summary>
    public static string ClipsDir => Path.Combine(Storage.RalsavexPaths.AppDataDir, "dictation");

    private string ClipsDirectory
    {
        get
        {
            var dir = _clipsDirectoryOverride ?? ClipsDir;
            // Runs on every access: it creates the folder when it is missing and does nothing when
            // it exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Arms the recorder and builds its capture without starting it.</summary>
    public bool TryArm(out Exception? error)
    {
        error = null;
        lock (_lock)
        {
            // A second call does not retry the build. It succeeds only if a capture already
            // exists; otherwise Start rebuilds later.
            if (_armed)
            {
                if (_capture != null) return true;
                error = new NoMicrophoneException();
                return false;
            }
            // Set before building, so a failed build still leaves the recorder armed. Start then
            // rebuilds because RebuildReasonLocked finds no capture.
            _armed = true;
            _staleReason = null;
            // Subscribing before the build lets a device arriving later reopen the microphone in
            // the background even when this build fails.
            if (_watchDevices) StartWatchingDevicesLocked();
            try
            {
                // Builds without StartRecording; the microphone stays closed until the first
                // Start.
                BuildLocked();
                Log.Information("DictationRecorder: armed (mic closed until first press)");
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                Log.Warning(ex, "DictationRecorder: armed without a microphone — it is opened at the next press or when Windows reports a device");
                return false;
            }
        }
    }

    /// <summary>Closes the microphone and leaves dictation without a microphone. </summary>
    public void Disarm()
    {
        List<IDisposable>? retired = null;
        MMDeviceEnumerator? enumerator;
        DeviceWatcher? watcher;
        lock (_lock)
        {
            if (!_armed) return;
            // StopLocked closes the writer and schedules a keep-alive timer, which the next line
            // disposes again.
            if (_recording) StopLocked();
            _keepAliveStop?.Dispose(); _keepAliveStop = null;
            _deviceCheck?.Dispose(); _deviceCheck = null;
            DetachLocked(ref retired);
            // Taken under the lock, but unregistered and disposed only after the lock is released.
            enumerator = _notificationEnumerator;
            watcher = _watcher;
            _notificationEnumerator = null;
            _watcher = null;
            _staleReason = null;
            _armed = false;
        }
        // StartWatchingDevicesLocked sets both together, so either both are present or neither is.
        if (enumerator != null && watcher != null)
        {
            try
            {
                enumerator.UnregisterEndpointNotificationCallback(watcher);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "DictationRecorder: UnregisterEndpointNotificationCallback threw");
            }
        }
        try { enumerator?.Dispose(); } catch { }
        // Disposal here is synchronous, on the caller's thread.
        DisposeAll(retired);
        Log.Information("DictationRecorder: disarmed");
    }

    /// <summary>
    /// Installs an already-running capture and its device (tests).
    /// </summary>
    internal void ArmWith(NAudio.Wave.IWaveIn capture, IDisposable device)
    {
        lock (_lock)
        {
            // The null device id means no notification can mark this capture as touched.
            AttachLocked(new DictationCaptureParts(capture, device, null, false, null));
            // Set after AttachLocked, which resets running to false, because this capture is
            // already recording.
            _captureRunning = true;
            _armed = true;
        }
    }

    /// <summary>Tells this recorder it should rebuild its capture on the next start.</summary>
    public void Invalidate(string? reason)
    {
        lock (_lock)
        {
            // Ignored while disarmed, since Disarm would clear it anyway.
            if (!_armed) return;
            // The first reason is kept until a rebuild clears it.
            if (_staleReason == null) _staleReason = reason;
        }
    }

    /// <summary>
    /// Opens one clip and returns the path of the WAV that is being written.
    /// </summary>
    public string Start()
    {
        List<IDisposable>? retired = null;
        try
        {
            lock (_lock)
            {
                if (!_armed) throw new InvalidOperationException("dictation recorder not armed");
                if (_recording) throw new InvalidOperationException("already recording");
                // Example: a Start 5 seconds after the last Stop is a follow-up; one 9 seconds
                // after is not.
                _followUpClip = _lastClipStopUtc != default
                    && DateTime.UtcNow - _lastClipStopUtc <= TimeSpan.FromSeconds(8);
                // Cancels a pending idle stop so a microphone still running from the last clip is
                // reused along with its pre-roll.
                _keepAliveStop?.Dispose(); _keepAliveStop = null;

                // A capture is replaced when it is missing, touched by a device change, marked
                // stale or built for another Settings choice.
                var reason = RebuildReasonLocked();
                if (reason != null)
                {
                    Log.Information("DictationRecorder: opening the microphone afresh ({Reason})", reason);
                    DetachLocked(ref retired);
                    BuildLocked();
                }
                var wave = _capture ?? throw new NoMicrophoneException();
                // Cold start after an idle stop or a fresh build. StartCaptureLocked may return a
                // replacement capture, so wave is reassigned.
                if (!_captureRunning)
                    wave = StartCaptureLocked(wave, ref retired);

                // The clip format comes from whichever capture is actually running.
                var format = wave.WaveFormat;
                string path;
                WaveFileWriter writer;
                try
                {
                    path = Path.Combine(ClipsDirectory, $"clip-{Guid.NewGuid():N}.wav");
                    writer = new WaveFileWriter(path, format);
                }
                catch
                {
                    // The microphone is running by now, so the keep-alive is re-armed to release
                    // it later before the error propagates.
                    _keepAliveStop = new Timer(_ => IdleStop(), null,
                        IdleHold(_bluetooth, _followUpClip, KeepAlive), Timeout.InfiniteTimeSpan);
                    throw;
                }
                try
                {
                    // The pre-roll goes first, so the file opens with up to about half a second of
                    // sound from before Start.
                    foreach (var chunk in _preRoll)
                        writer.Write(chunk, 0, chunk.Length);
                }
                catch
                {
                    // A half-written file is closed and deleted before rethrowing.
                    try { writer.Dispose(); } catch { }
                    try { File.Delete(path); } catch { }
                    _keepAliveStop = new Timer(_ => IdleStop(), null,
                        IdleHold(_bluetooth, _followUpClip, KeepAlive), Timeout.InfiniteTimeSpan);
                    throw;
                }
                // Cleared only after a successful write, so a failed Start keeps the pre-roll.
                _preRoll.Clear();
                _preRollBytes = 0;
                _writer = writer;
                _writerFormat = format;
                _clipPath = path;
                _startedAt = DateTime.UtcNow;
                _recording = true;
                var clipId = ++_clipId;
                _clipLiveBytes = 0;
                _captureLiveBytes = 0;
                _firstAudioMs = -1;
                _clipRetried = false;
                _clipWriteFailed = false;
                _capReported = false;
                // Continuations run asynchronously, so nothing awaiting this task runs while the
                // lock is held in OnData or StopLocked.
                _clipAudio = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _noAudioTimer?.Dispose();
                // The state pairs the clip id with the capture generation, which OnNoAudioCheck
                // compares to detect a stale timer.
                _noAudioTimer = new Timer(OnNoAudioCheck, (clipId, _captureGeneration),
                    NoAudioRetryAfter, Timeout.InfiniteTimeSpan);
                return path;
            }
        }
        finally
        {
            // Captures retired by a rebuild are disposed on the thread pool even when Start
            // throws.
            DisposeInBackground(retired);
        }
    }

    /// <summary>Ends the current clip; returns its path, length and whether any audio arrived.</summary>
    public (string? Path, double Seconds, bool HadAudio) Stop()
    {
        lock (_lock)
        {
            // With no clip open this returns (null, 0, false) and changes nothing.
            if (!_recording) return (null, 0.0, false);
            return StopLocked();
        }
    }

    private (string? Path, double Seconds, bool HadAudio) StopLocked()
    {
        // Cleared first, so OnData buffers after this point go to the pre-roll instead of the
        // writer.
        _recording = false;
        _lastClipStopUtc = DateTime.UtcNow;
        // Wall-clock length, matching CurrentClipSeconds.
        var seconds = (DateTime.UtcNow - _startedAt).TotalSeconds;
        var path = _clipPath;
        // Counts only live buffers, so a clip whose file holds only pre-roll still reports no
        // audio.
        var hadAudio = _clipLiveBytes > 0;
        try
        {
            // Disposing the NAudio writer completes the WAV header; a failure here is only logged,
            // and the path is still returned.
            _writer?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DictationRecorder: closing the clip failed");
        }
        _writer = null;
        _writerFormat = null;
        _clipPath = null;
        _noAudioTimer?.Dispose(); _noAudioTimer = null;
        // Resolves a pending CurrentClipAudio with false; it has no effect when audio already
        // arrived.
        _clipAudio?.TrySetResult(false);
        _clipAudio = null;
        // Dropped so the next clip's pre-roll holds only sound heard after this stop.
        _preRoll.Clear();
        _preRollBytes = 0;
        _keepAliveStop?.Dispose();
        // Example: a plain microphone stays open 1 s with the default baseline, Bluetooth 1.5 s,
        // and 8 s after a follow-up clip.
        _keepAliveStop = new Timer(_ => IdleStop(), null,
            IdleHold(_bluetooth, _followUpClip, KeepAlive), Timeout.InfiniteTimeSpan);
        Log.Information(
            "DictationRecorder: clip stopped ({Seconds:F1}s, first sound after {FirstAudioMs} ms; -1 = none)",
            seconds, _firstAudioMs);
        return (path, seconds, hadAudio);
    }

    private void IdleStop()
    {
        try
        {
            lock (_lock)
            {
                // The timer can fire after a new Start or a rebuild; these checks make it a no-op
                // then.
                if (!_armed || _recording || !_captureRunning || _capture == null) return;
                try { _capture.StopRecording(); } catch { }
                _captureRunning = false;
                // With the stream stopped, the next clip starts cold and carries no pre-roll.
                _preRoll.Clear();
                _preRollBytes = 0;
                Log.Information("DictationRecorder: idle-stopped (mic released)");
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "DictationRecorder: idle stop failed");
        }
    }

    /// <summary>
    /// Checks run in priority order, and the first reason found is returned and logged.
    /// </summary>
    private string? RebuildReasonLocked()
    {
        if (_capture == null) return "no microphone open yet";
        if (_deviceTouched) return "the microphone was unplugged, plugged in or changed";
        var stale = _staleReason;
        if (stale != null) return stale;
        // Case-insensitive; two nulls compare equal when both the build and Settings follow the
        // default.
        if (!string.Equals(CurrentSelection(), _builtForSelection, StringComparison.OrdinalIgnoreCase))
            return "another microphone chosen in Settings";
        return null;
    }

    private string? CurrentSelection()
    {
        try
        {
            var selected = _micDeviceResolver?.SelectedDeviceId;
            // A blank selection counts as following the default.
            return string.IsNullOrWhiteSpace(selected) ? null : selected;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "DictationRecorder: reading the selected microphone threw");
            // On failure the built selection is returned, so a throwing resolver alone never
            // forces a rebuild.
            return _builtForSelection;
        }
    }

    private NAudio.Wave.IWaveIn BuildLocked()
    {
        // Read before building, so _builtForSelection records what the build was based on.
        var selection = CurrentSelection();
        // If the builder throws, nothing is attached and the recorder's state is left as it was.
        var parts = _build();
        AttachLocked(parts);
        _builtForSelection = selection;
        // Retries a device subscription that failed earlier.
        if (_watchDevices && _watcher == null) StartWatchingDevicesLocked();
        return parts.Capture;
    }

    private void AttachLocked(DictationCaptureParts parts)
    {
        var capture = parts.Capture;
        var bytesPerSecond = capture.WaveFormat.AverageBytesPerSecond;
        // Example: 32000 B/s times 0.5 gives 16000 bytes.
        _preRollCapacityBytes = (long)(bytesPerSecond * PreRollSeconds);
        // Both handlers check the sender against _capture, so events from a detached capture are
        // dropped.
        capture.DataAvailable += OnData;
        capture.RecordingStopped += OnStopped;
        _capture = capture;
        _device = parts.Device;
        _builtDeviceId = parts.DeviceId;
        _bluetooth = parts.IsBluetooth;
        _selectionHint = parts.SelectionHint;
        // New captures start closed; callers that start them set running afterwards.
        _captureRunning = false;
        _captureLiveBytes = 0;
        // Invalidates no-audio timers that were keyed to the previous capture.
        _captureGeneration++;
        _staleReason = null;
        _deviceTouched = false;
        _preRoll.Clear();
        _preRollBytes = 0;
    }

    private void DetachLocked(ref List<IDisposable>? retired)
    {
        var capture = _capture;
        if (capture == null) return;
        // Unsubscribing before the stop keeps the stopped event from this capture away from
        // OnStopped.
        capture.DataAvailable -= OnData;
        capture.RecordingStopped -= OnStopped;
        if (_captureRunning)
        {
            try { capture.StopRecording(); } catch { }
        }
        // The list is created on demand; its owner disposes it later, outside the lock.
        retired ??= new List<IDisposable>();
        retired.Add(capture);
        if (_device != null) retired.Add(_device);
        _capture = null;
        _device = null;
        _builtDeviceId = null;
        _captureRunning = false;
        _preRoll.Clear();
        _preRollBytes = 0;
    }

    private NAudio.Wave.IWaveIn StartCaptureLocked(NAudio.Wave.IWaveIn capture, ref List<IDisposable>? retired)
    {
        try
        {
            // On success the same capture is returned and kept.
            capture.StartRecording();
            _captureRunning = true;
            Log.Information("DictationRecorder: capture cold-started");
            return capture;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DictationRecorder: the microphone did not start — opening it afresh once");
            // The failed capture is retired, and exactly one fresh build is tried.
            DetachLocked(ref retired);
        }
        // If building throws, the exception reaches Start with no capture attached.
        var fresh = BuildLocked();
        try
        {
            fresh.StartRecording();
        }
        catch
        {
            // A second failure leaves no capture; the next Start rebuilds because none is open.
            _staleReason = "the microphone did not start";
            DetachLocked(ref retired);
            throw;
        }
        _captureRunning = true;
        Log.Information("DictationRecorder: capture cold-started (opened afresh)");
        return fresh;
    }

    private void RestartForClipLocked(ref List<IDisposable>? retired)
    {
        // Moves the open clip to a fresh capture on the same file and writer.
        DetachLocked(ref retired);
        var fresh = BuildLocked();
        // Once the file holds live audio, a new capture must match its format; otherwise the
        // capture is dropped and the clip fails.
        if (_clipLiveBytes > 0 && !fresh.WaveFormat.Equals(_writerFormat))
        {
            _staleReason = "the replacement microphone has another format";
            DetachLocked(ref retired);
            throw new InvalidOperationException("The replacement microphone must keep the clip format");
        }
        try
        {
            fresh.StartRecording();
        }
        catch
        {
            _staleReason = "the microphone did not start";
            DetachLocked(ref retired);
            throw;
        }
        _captureRunning = true;
        var format = fresh.WaveFormat;
        // Reached only while no live audio has been written. Recreating the writer at the same
        // path starts the file afresh in the new format, so its earlier pre-roll is not kept.
        if (_clipPath != null && !format.Equals(_writerFormat))
        {
            try { _writer?.Dispose(); } catch { }
            _writer = null;
            try
            {
                _writer = new WaveFileWriter(_clipPath, format);
            }
            catch
            {
                _staleReason = "the clip file could not be written";
                // If the file cannot be reopened, the new capture is retired as well.
                DetachLocked(ref retired);
                throw;
            }
            _writerFormat = format;
        }
        Log.Information("DictationRecorder: the clip continues on a microphone opened afresh");
    }

    private DictationCaptureParts BuildWasapi()
    {
        using var enumerator = new MMDeviceEnumerator();
        // The resolver may name a device; otherwise the default console capture endpoint is used.
        var requested = _micDeviceResolver?.Resolve(enumerator)
            ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        MMDevice device;
        string? hint;
        try
        {
            // The selection helper settles the final device and its hint. If it throws, the
            // requested device is disposed.
            device = DictationMicrophoneSelection.Resolve(enumerator, requested, out hint);
        }
        catch
        {
            requested.Dispose();
            throw;
        }
        try
        {
            var deviceId = device.ID;
            // WasapiCapture must not capture the caller's synchronization context.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                var capture = new WasapiCapture(device);
                // Only when following the default is the format forced to 16 kHz mono; a chosen
                // microphone keeps the capture's own format.
                if (CurrentSelection() == null)
                    capture.WaveFormat = DefaultCaptureFormat();
                return new DictationCaptureParts(capture, device, deviceId, IsBluetooth(device), hint);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }
        catch
        {
            // If creating the capture throws, the device is disposed and the error propagates; the
            // context was already restored in the finally.
            device.Dispose();
            throw;
        }
    }

    private static bool IsBluetooth(MMDevice device)
    {
        try
        {
            // The device is counted as Bluetooth when this property's text starts with "BTH". Any
            // failure, such as a missing property, counts as not Bluetooth.
            var key = new PropertyKey(new Guid("A45C254E-DF1C-4EFD-8020-67D146A850E0"), 24);
            var value = device.Properties[key].Value?.ToString();
            return value != null && value.StartsWith("BTH", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 16000 Hz, 16 bits, one channel: 32000 bytes per second.
    /// </summary>
    internal static WaveFormat DefaultCaptureFormat() => new WaveFormat(16000, 16, 1);

    /// <summary>
    /// A clip may move to another device only when a desired-id source exists and both the build
    /// and the current Settings follow the default; a clip on a chosen microphone is never moved.
    /// </summary>
    private bool CanRouteCurrentClipLocked() =>
        _desiredDeviceId != null && _builtForSelection == null && CurrentSelection() == null;

    /// <summary>
    /// Resolves like BuildWasapi but only returns the endpoint id, disposing the device and
    /// enumerator.
    /// </summary>
    private string? DesiredWasapiDeviceId()
    {
        using var enumerator = new MMDeviceEnumerator();
        var requested = _micDeviceResolver?.Resolve(enumerator)
            ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        try
        {
            var device = DictationMicrophoneSelection.Resolve(enumerator, requested, out _);
            using (device)
                return device.ID;
        }
        catch
        {
            requested.Dispose();
            throw;
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        bool capHit = false;
        Exception? writeError = null;
        try
        {
            lock (_lock)
            {
                // Buffers from a replaced capture and empty buffers are ignored.
                if (!ReferenceEquals(sender, _capture) || e.BytesRecorded <= 0) return;
                if (_recording && _writer != null)
                {
                    // After a write error the file stops growing, but counting goes on so HadAudio
                    // and the no-audio check still reflect the microphone.
                    if (!_clipWriteFailed)
                    {
                        try
                        {
                            _writer.Write(e.Buffer, 0, e.BytesRecorded);
                        }
                        catch (Exception ex)
                        {
                            _clipWriteFailed = true;
                            writeError = ex;
                        }
                    }
                    // The first live buffer records the delay since Start and completes
                    // CurrentClipAudio with true.
                    if (_clipLiveBytes == 0)
                    {
                        _firstAudioMs = (long)(DateTime.UtcNow - _startedAt).TotalMilliseconds;
                        _clipAudio?.TrySetResult(true);
                    }
                    _clipLiveBytes += e.BytesRecorded;
                    _captureLiveBytes += e.BytesRecorded;
                    // Checked per buffer, so the cap triggers on the first buffer past 300
                    // seconds, and only once.
                    if (!_capReported && (DateTime.UtcNow - _startedAt).TotalSeconds > MaxClipSeconds)
                    {
                        _capReported = true;
                        capHit = true;
                    }
                }
                else if (_captureRunning)
                {
                    // Copied because only BytesRecorded bytes are valid and the buffer belongs to
                    // the capture.
                    var chunk = new byte[e.BytesRecorded];
                    Buffer.BlockCopy(e.Buffer, 0, chunk, 0, e.BytesRecorded);
                    _preRoll.Enqueue(chunk);
                    _preRollBytes += chunk.Length;
                    // Trims the oldest chunks but always keeps the newest. With a 16000-byte cap
                    // and 3200-byte chunks, a sixth chunk makes 19200 bytes and one is dropped,
                    // leaving 16000.
                    while (_preRollBytes > _preRollCapacityBytes && _preRoll.Count > 1)
                        _preRollBytes -= _preRoll.Dequeue().Length;
                }
            }
        }
        catch (Exception ex)
        {
            // Caught so an error here does not escape into the capture thread.
            Log.Warning(ex, "DictationRecorder: a buffer could not be handled");
            return;
        }
        // Logging and AutoStopped happen after the lock is released, so a handler may call Stop.
        if (writeError != null)
            Log.Warning(writeError, "DictationRecorder: the clip could not be written (disk full?) — the rest of it is lost");
        if (capHit)
        {
            Log.Information("DictationRecorder: max clip duration hit — auto-stopping");
            try
            {
                AutoStopped?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "DictationRecorder: the clip-cap handler threw");
            }
        }
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        List<IDisposable>? retired = null;
        DictationCaptureFailure? failure = null;
        try
        {
            lock (_lock)
            {
                // A stop from a capture that is no longer current is ignored.
                if (!ReferenceEquals(sender, _capture)) return;
                // For a WasapiCapture, the handler acts only once its state reads Stopped.
                if (sender is WasapiCapture wasapi && wasapi.CaptureState != CaptureState.Stopped) return;
                _captureRunning = false;
                // A clean stop, such as IdleStop's, only marks the microphone closed.
                if (e.Exception == null) return;
                // Any error marks the capture stale, so the next Start or device check rebuilds
                // it.
                _staleReason = "the microphone stopped with an error";
                if (!_recording)
                {
                    Log.Warning(e.Exception, "DictationRecorder: the microphone stopped with an error while idle — opened afresh at the next press");
                    return;
                }
                // A clip that already has audio and follows the default is handed to a device
                // check in 500 ms, which may move it to the new default instead of failing.
                if (_clipLiveBytes > 0 && CanRouteCurrentClipLocked() && _deviceCheck != null)
                {
                    _deviceCheck.Change(DeviceCheckDelay, Timeout.InfiniteTimeSpan);
                    return;
                }
                // A failure before any sound gets one rebuild, then a fresh give-up timer for the
                // new generation.
                if (_clipLiveBytes == 0 && !_clipRetried)
                {
                    _clipRetried = true;
                    Log.Warning(e.Exception, "DictationRecorder: the microphone failed as the clip started — opening it afresh");
                    try
                    {
                        RestartForClipLocked(ref retired);
                        _noAudioTimer?.Dispose();
                        _noAudioTimer = new Timer(OnNoAudioCheck, (_clipId, _captureGeneration),
                            NoAudioGiveUpAfter, Timeout.InfiniteTimeSpan);
                        return;
                    }
                    catch (Exception ex)
                    {
                        failure = new DictationCaptureFailure(_clipId, DictationCaptureFailureKind.DeviceLost, ex);
                    }
                }
                else
                {
                    // Otherwise the clip fails as DeviceLost: it already had sound and cannot
                    // move, or its one retry is spent.
                    failure = new DictationCaptureFailure(_clipId, DictationCaptureFailureKind.DeviceLost, e.Exception);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DictationRecorder: handling the end of the stream failed");
        }
        finally
        {
            DisposeInBackground(retired);
        }
        // Raised outside the lock on the thread pool.
        if (failure != null) RaiseCaptureFailed(failure);
    }

    private void OnNoAudioCheck(object? state)
    {
        List<IDisposable>? retired = null;
        DictationCaptureFailure? failure = null;
        try
        {
            lock (_lock)
            {
                // The timer acts only for the current clip and capture, and only while that
                // capture has sent nothing.
                if (state is not ValueTuple<int, int> check
                    || !(_recording && check.Item1 == _clipId && check.Item2 == _captureGeneration && _captureLiveBytes <= 0))
                    return;
                var clipId = check.Item1;
                // The first silence gets one rebuild and a give-up timer.
                if (!_clipRetried)
                {
                    _clipRetried = true;
                    Log.Warning("DictationRecorder: no sound {Ms:F0} ms into the clip — opening the microphone afresh",
                        NoAudioRetryAfter.TotalMilliseconds);
                    try
                    {
                        RestartForClipLocked(ref retired);
                        _noAudioTimer?.Dispose();
                        _noAudioTimer = new Timer(OnNoAudioCheck, (_clipId, _captureGeneration),
                            NoAudioGiveUpAfter, Timeout.InfiniteTimeSpan);
                    }
                    catch (Exception ex)
                    {
                        failure = new DictationCaptureFailure(clipId, DictationCaptureFailureKind.NoAudio, ex);
                    }
                }
                else
                {
                    // The second silence marks the capture stale and fails the clip with no
                    // exception.
                    _staleReason = "the microphone sent no sound";
                    failure = new DictationCaptureFailure(clipId, DictationCaptureFailureKind.NoAudio, null);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DictationRecorder: the no-sound check failed");
        }
        finally
        {
            DisposeInBackground(retired);
        }
        if (failure != null) RaiseCaptureFailed(failure);
    }

    private void RaiseCaptureFailed(DictationCaptureFailure failure)
    {
        // The delegate is read once, and the handler runs on the thread pool with a catch around
        // it.
        var handler = CaptureFailed;
        if (handler == null) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                handler(failure);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "DictationRecorder: CaptureFailed handler threw");
            }
        });
    }

    private void StartWatchingDevicesLocked()
    {
        // At most one subscription exists at a time.
        if (_watcher != null) return;
        try
        {
            // Created once and left idle; OnDeviceNotification and other callers arm it with
            // Change.
            _deviceCheck ??= new Timer(_ => DeviceCheck(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            var enumerator = new MMDeviceEnumerator();
            var watcher = new DeviceWatcher(this);
            try
            {
                // If registration throws, the enumerator is disposed and the watcher is not kept.
                enumerator.RegisterEndpointNotificationCallback(watcher);
            }
            catch
            {
                enumerator.Dispose();
                throw;
            }
            _notificationEnumerator = enumerator;
            _watcher = watcher;
        }
        catch (Exception ex)
        {
            // Failure leaves _watcher null, so the next BuildLocked tries again.
            Log.Warning(ex, "DictationRecorder: could not subscribe to audio device changes — a new default microphone is noticed at the next press only");
        }
    }

    /// <summary>
    /// Runs on notification threads without the lock.
    /// </summary>
    internal void OnDeviceNotification(string? deviceId)
    {
        try
        {
            // Marks the capture touched only when the notice names the open device; default-device
            // changes pass null and only schedule a check.
            if (deviceId != null
                && string.Equals(deviceId, Volatile.Read(ref _builtDeviceId), StringComparison.OrdinalIgnoreCase))
                _deviceTouched = true;
            // Restarts the debounce, so the check runs 500 ms after the last notice.
            Volatile.Read(ref _deviceCheck)?.Change(DeviceCheckDelay, Timeout.InfiniteTimeSpan);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "DictationRecorder: device notification not handled");
        }
    }

    /// <summary>
    /// Works in two phases: it snapshots state under the lock, looks up the desired id outside it,
    /// then rechecks under the lock before rebuilding.
    /// </summary>
    internal void DeviceCheck()
    {
        List<IDisposable>? retired = null;
        bool reopened = false;
        DictationCaptureFailure? failure = null;
        try
        {
            string? reason;
            string? builtId;
            int clipId;
            int generation;
            bool wasRecording;
            lock (_lock)
            {
                if (!_armed) return;
                wasRecording = _recording;
                // A clip that cannot move postpones the check, which repeats every 500 ms until
                // the clip ends or can move.
                if (wasRecording && !CanRouteCurrentClipLocked())
                {
                    _deviceCheck?.Change(DeviceCheckDelay, Timeout.InfiniteTimeSpan);
                    return;
                }
                reason = RebuildReasonLocked();
                builtId = _builtDeviceId;
                clipId = _clipId;
                generation = _captureGeneration;
            }

            // The desired id is looked up only when no other reason applies.
            if (reason == null && _desiredDeviceId != null)
            {
                string? desired = null;
                try
                {
                    desired = _desiredDeviceId();
                }
                catch (Exception ex)
                {
                    // A failed lookup is treated as no change.
                    Log.Debug(ex, "DictationRecorder: could not tell which microphone to use");
                }
                if (desired != null && !string.Equals(desired, builtId, StringComparison.OrdinalIgnoreCase))
                    reason = "the microphone to use changed";
            }
            if (reason == null) return;

            lock (_lock)
            {
                if (!_armed) return;
                // If anything changed between the two locks, the check is rescheduled instead of
                // acting on old data.
                if (_recording != wasRecording || _clipId != clipId || _captureGeneration != generation
                    || !string.Equals(_builtDeviceId, builtId, StringComparison.OrdinalIgnoreCase)
                    || (_recording && !CanRouteCurrentClipLocked()))
                {
                    _deviceCheck?.Change(DeviceCheckDelay, Timeout.InfiniteTimeSpan);
                    return;
                }
                try
                {
                    if (_recording)
                    {
                        RestartForClipLocked(ref retired);
                        // The new device gets its own one retry, and a fresh no-audio timer uses
                        // the first deadline.
                        _clipRetried = false;
                        _noAudioTimer?.Dispose();
                        _noAudioTimer = new Timer(OnNoAudioCheck, (_clipId, _captureGeneration),
                            NoAudioRetryAfter, Timeout.InfiniteTimeSpan);
                        Log.Information("DictationRecorder: the clip follows the new default microphone ({Reason})", reason);
                    }
                    else
                    {
                        DetachLocked(ref retired);
                        // An idle capture is rebuilt but not started; the microphone opens at the
                        // next Start.
                        BuildLocked();
                        reopened = true;
                        Log.Information("DictationRecorder: microphone opened afresh in the background ({Reason})", reason);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "DictationRecorder: could not open the microphone ({Reason}) — tried again at the next press", reason);
                    // Only a clip in progress reports failure; when idle the next Start tries
                    // again.
                    if (_recording)
                        failure = new DictationCaptureFailure(_clipId, DictationCaptureFailureKind.DeviceLost, ex);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DictationRecorder: device check failed");
        }
        finally
        {
            // Retired captures are disposed synchronously on the timer thread, outside the lock.
            DisposeAll(retired);
        }
        if (failure != null) RaiseCaptureFailed(failure);
        // MicrophoneReady is raised only after an idle reopen succeeded.
        if (!reopened) return;
        try
        {
            MicrophoneReady?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DictationRecorder: MicrophoneReady handler threw");
        }
    }

    private static void DisposeInBackground(List<IDisposable>? retired)
    {
        if (retired == null || retired.Count == 0) return;
        // Disposal is queued so callers return without waiting on device release.
        ThreadPool.QueueUserWorkItem(_ => DisposeAll(retired));
    }

    private static void DisposeAll(List<IDisposable>? retired)
    {
        if (retired == null) return;
        // Each resource is disposed on its own, so one failure does not skip the rest.
        foreach (var resource in retired)
        {
            try
            {
                resource.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "DictationRecorder: releasing a capture threw");
            }
        }
    }

    public void Dispose()
    {
        // After the first call this does nothing, since Disarm returns early when not armed.
        Disarm();
    }

    /// <summary>
    /// Forwards endpoint notifications to the recorder.
    /// </summary>
    private sealed class DeviceWatcher : IMMNotificationClient
    {
        private readonly DictationRecorder _owner;

        public DeviceWatcher(DictationRecorder owner)
        {
            _owner = owner;
        }

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Only default changes for console capture count, and they pass no id, so they only
            // schedule a check.
            if (flow == DataFlow.Capture && role == Role.Console)
                _owner.OnDeviceNotification(null);
        }

        /// <summary>
        /// Additions, removals and state changes pass the device id, which may mark the open
        /// capture as touched.
        /// </summary>
        public void OnDeviceAdded(string pwstrDeviceId) => _owner.OnDeviceNotification(pwstrDeviceId);

        public void OnDeviceRemoved(string deviceId) => _owner.OnDeviceNotification(deviceId);

        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => _owner.OnDeviceNotification(deviceId);

        /// <summary>
        /// Property changes are ignored.
        /// </summary>
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
        }
    }
}
