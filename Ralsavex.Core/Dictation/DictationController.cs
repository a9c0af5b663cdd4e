using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Channels;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Dictation;

/// <summary>
/// Owns one dictation pipeline: key hook events drive a mode machine under _modeLock, clips record
/// into files, a single drain task recognizes them in order, and the text is typed into the window
/// captured at the start of the session or kept in history.
/// </summary>
public sealed class DictationController : IDisposable
{
    // Clips older than this are removed on the next sweep - a day is far longer than any clip
    // waits for recognition, even across an engine update's restart gap.
    internal static readonly TimeSpan LeftoverClipMaxAge = TimeSpan.FromHours(24);

    // Another Ralsavex keeps a dictation running, so a clip that young may be that instance's
    // clip mid-transcription rather than one a dead process left behind. Such clips are set
    // aside for a sweep one window later instead of being claimed now.
    internal static readonly TimeSpan LeftoverClipMinAge = TimeSpan.FromMinutes(5);

    // Floor of the decode budget; DecodeBudget adds the clip's duration, capped at 10 minutes.
    internal static readonly TimeSpan DefaultClipTimeout = TimeSpan.FromSeconds(30);
    internal TimeSpan? ClipTimeout { get; set; }
    internal static TimeSpan GateWaitingNoticeDelay { get; set; } = TimeSpan.FromSeconds(2);
    private const double MinClipSeconds = 0.5;
    private const long RecoveredClip = -1L;
    private const string HookFailedReason = "Не удалось перехватить клавишу диктовки — выключите и включите диктовку или перезапустите Ralsavex";

    // The start cue waits this long and then plays only once the microphone has delivered sound
    // within StartCueMaxWait - a tap let go before that makes no noise.
    internal static readonly TimeSpan StartCueDelay = TimeSpan.FromMilliseconds(150);
    internal static readonly TimeSpan StartCueMaxWait = TimeSpan.FromSeconds(3);
    private readonly DictationRecorder _recorder;
    private readonly IWhisperTranscriber _transcriber;
    private readonly ISettingsStore _settings;
    private readonly Notifications.IToastNotificationService? _toast;
    private readonly IDictationCues _cues;
    private CancellationTokenSource? _warmUpCancellation;
    private volatile string? _unavailableReason;
    private int _disposed;

    // Whichever microphone the hint was last shown for - a hint is shown again only when the
    // answer changes, not on every start of the microphone.
    private string? _shownMicrophoneHint;

    // Update-maintenance lease held while a clip, or a chain of rolled-over clips, records.
    // Released when the last chunk finishes, when the clip is discarded or when the start fails.
    private IDisposable? _clipActivity;

    public DictationKey Key => _hook.Key;
    public bool IsRunning => _enabled && _hook.IsRunning;
    public bool IsBusy
    {
        get
        {
            if (_recorder.IsCaptureActive || !_pending.IsEmpty || Volatile.Read(ref _draining) != 0 || _sessions.Count != 0)
                return true;
            lock (_warmUpLock) return _warmUpCancellation != null;
        }
    }
    public string? UnavailableReason => _unavailableReason;
    public event EventHandler? StateChanged;

    public DictationController(
        IWhisperTranscriber transcriber, ISettingsStore settings,
        Audio.IMicDeviceResolver? micDeviceResolver = null,
        Notifications.IToastNotificationService? toast = null,
        IDictationCues? cues = null,
        Audio.IMicrophoneConsent? microphoneConsent = null,
        IDictationTargetProbe? targetProbe = null,
        IDictationTextDelivery? delivery = null)
        : this(transcriber, settings, new DictationKeyboardHook(), new DictationRecorder(micDeviceResolver),
            toast, cues, microphoneConsent, targetProbe, delivery)
    {
    }

    // Test seam: the hook and the recorder come from the caller.
    internal DictationController(
        IWhisperTranscriber transcriber, ISettingsStore settings,
        DictationKeyboardHook hook, DictationRecorder recorder,
        Notifications.IToastNotificationService? toast = null,
        IDictationCues? cues = null,
        Audio.IMicrophoneConsent? microphoneConsent = null,
        IDictationTargetProbe? targetProbe = null,
        IDictationTextDelivery? delivery = null)
    {
        _hook = hook;
        _toast = toast;
        _cues = cues ?? NoDictationCues.Instance;
        _transcriber = transcriber;
        _settings = settings;
        _microphoneConsent = microphoneConsent ?? Audio.PermissiveMicrophoneConsent.Instance;
        _targetProbe = targetProbe ?? new Win32DictationTargetProbe();
        _delivery = delivery ?? new WindowsDictationTextDelivery();
        // Set here, before the clip recorder allocates its buffers and before anything can be
        // dictated - a flag read late would make every clip of the session auto-save or
        // auto-discard according to what the start of the app happened to compute.
        History.SetEnabled(settings.Current.DictationHistoryEnabled);
        _recorder = recorder;
        _recorder.CaptureFailed += OnCaptureFailed;
        _recorder.MicrophoneReady += OnMicrophoneReady;

        _hook.HoldBegan += () => Step(m => m.RightAltDown());
        _hook.HoldEnded += () => Step(m => m.RightAltUp());
        _hook.HoldCancelled += () => Step(m => m.Cancel());
        _hook.ComboPressed += () => Step(m => m.Combo(DateTime.UtcNow));
        _hook.EscapePressed += OnEscape;
        _hook.EscapeFallback += OnEscape;
        _hook.ProbeHit += () => FinishProbe(DictationProbeResult.Received);
        _hook.KeyWhilePaused += (vk, down) => KeyRecorded?.Invoke(vk, down);

        // Runs when the recorder reaches its length cap. If the key is still held the chain rolls
        // over into a new clip of the same session, keeping the lease; otherwise the hold is
        // released so the key's later release does not end a clip that is already gone.
        _recorder.AutoStopped += () =>
        {
            lock (_modeLock)
            {
                var stillHeld = _hook.IsKeyHeld;
                var rollover = _mode.ShouldRollOver(DateTime.UtcNow, stillHeld);
                FinishClip(moreChunks: rollover);
                _hook.ConsumeEscape = _mode.ConsumesEscape;
                if (!stillHeld) _hook.ReleaseHoldAtCap();
                if (rollover) StartClip(rollover: true);
            }
        };
    }
    // Walks the machine under the shared lock and acts on its answer - clip start, clip end
    // (last chunk), or clip drop.
    private void Step(Func<DictationModeMachine, DictationAction> step, bool byEscape = false)
    {
        lock (_modeLock)
        {
            if (!_hook.IsEventCurrent)
            {
                // A hook event already queued when the hook was stopped - the keyboard state it
                // carries no longer exists on this machine.
                Serilog.Log.Information("Dictation: key event from before the hook was stopped — ignored");
                return;
            }
            var wasLong = _mode.IsLong;
            var action = step(_mode);
            // Escape is swallowed only while the machine says a clip can be thrown away; otherwise
            // Esc reaches the foreground window.
            _hook.ConsumeEscape = _mode.ConsumesEscape;
            if (action == DictationAction.StartClip) StartClip();
            else if (action == DictationAction.StopClip) FinishClip();
            else if (action == DictationAction.DiscardClip) DiscardClip(byEscape);
            // The long-session cue plays once, on the transition, not on every step while the
            // session is long.
            if (!wasLong && _mode.IsLong)
            {
                Serilog.Log.Information("Dictation: long session started ({Combo})", _hook.Key.ComboTitle);
                _cues.Play(DictationCue.LongSessionStarted);
            }
        }
    }
    // Thread: UI or startup - never the keyboard hook thread.
    public void ApplyEnabled(bool enabled)
    {
        AssertNotOnHookEventThread();
        // One interactive copy per logon session owns the background capture, a sibling run is
        // simply not enabled.
        enabled &= App.InteractiveInstancePolicy.AllowBackgroundCapture;
        if (enabled == _enabled)
        {
            // Repeating a disable still clears a stale unavailability notice left from a failed
            // start.
            if (!enabled) ClearUnavailable();
            return;
        }
        _enabled = enabled;

        if (enabled)
        {
            // The result is not the end of the story: a microphone that appears later clears the
            // notice through OnMicrophoneReady.
            var micArmed = _recorder.TryArm(out var micError);
            // The machine is reset before the hook starts, so no hold from an earlier run survives
            // into the new one.
            lock (_modeLock) _mode.Reset();
            _hook.SetKey(DictationKey.Parse(_settings.Current.DictationKey));
            // On a failed hook install the microphone is released and the flag reverted, so
            // IsRunning stays false and a later ApplyKey retries.
            if (!_hook.Start())
            {
                _recorder.Disarm();
                _enabled = false;
                ReportUnavailable(HookFailedReason);
                return;
            }
            Serilog.Log.Information("Dictation: armed (hold {Key}; {Combo} for a long session)", _hook.Key.RawValue, _hook.Key.ComboTitle);
            StartConsistencyWatch();
            BeginWarmUp();
            ShowMicrophoneHint();
            if (micArmed) ClearUnavailable();
            else ReportUnavailable("Не удалось подключить микрофон: " + Errors.UserFacing.Describe(micError ?? new Audio.NoMicrophoneException()));
        }
        else
        {
            // Order matters: the hook is stopped before the reset, so no new key event can start a
            // clip after the in-flight one ends, and the recorder is disarmed last.
            CancelWarmUp();
            FinishProbe(DictationProbeResult.DictationOff);
            StopConsistencyWatch();
            _hook.Stop();
            // End the clip in flight too before the microphone is released.
            Step(m => m.Reset());
            _recorder.Disarm();
            Serilog.Log.Information("Dictation: disabled");
            ClearUnavailable();
        }
    }
    private void BeginWarmUp()
    {
        // Invariant: a background warm-up is native activity. The pair stays with the task
        // whether it completes, fails or is cancelled by a stop/restart.
        var activity = Updates.UpdateMaintenanceGate.TryEnterActivity();
        if (activity == null) return;
        var cancellation = new CancellationTokenSource();
        lock (_warmUpLock)
        {
            // A restart cancels the previous warm-up; the finally below clears the field only if
            // it still points at its own token source.
            _warmUpCancellation?.Cancel();
            _warmUpCancellation = cancellation;
        }
        _ = Task.Run(async () =>
        {
            try { await _transcriber.WarmUpAsync(cancellation.Token).ConfigureAwait(false); }
            // A warm-up cancelled on purpose is not a failure; anything else lands in the log.
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Dictation: background engine warm-up failed");
            }
            finally
            {
                lock (_warmUpLock)
                {
                    if (ReferenceEquals(_warmUpCancellation, cancellation)) _warmUpCancellation = null;
                    cancellation.Dispose();
                }
                activity.Dispose();
            }
        });
    }
    private void CancelWarmUp()
    {
        lock (_warmUpLock) _warmUpCancellation?.Cancel();
    }
    private void ShowMicrophoneHint()
    {
        var hint = _recorder.SelectionHint;
        // A hint is shown once per distinct answer; a null hint never clears the remembered one.
        if (hint == null || hint == _shownMicrophoneHint) return;
        _shownMicrophoneHint = hint;
        if (_toast != null) _ = Task.Run(() => _toast.ShowAsync(Notifications.ToastTemplates.DictationBluetoothMicrophone(hint)));
    }
    // Thread: UI. Key change from the settings.
    public void ApplyKey(DictationKey key)
    {
        AssertNotOnHookEventThread();
        // Reinstalling is needed when dictation is on but its hook is not running, even if the key
        // is unchanged.
        var reinstall = _enabled && !_hook.IsRunning;
        if (key == _hook.Key && !reinstall) return;
        FinishProbe(DictationProbeResult.NotReceived);
        if (!_enabled)
        {
            _hook.SetKey(key);
            // Publish the new key; if dictation is meant to be on but failed to start, try again
            // with it.
            RaiseStateChanged();
            // Retries enabling only when the user wants dictation on and the last start failed.
            if (_unavailableReason != null && _settings.Current.DictationEnabled) ApplyEnabled(true);
            return;
        }
        if (_hook.IsRunning)
        {
            // Changed keys - the hold-open recording is not allowed to roll over to the old one.
            _hook.Stop();
            Step(m => m.Reset());
        }
        _hook.SetKey(key);
        if (!_hook.Start())
        {
            Serilog.Log.Error("Dictation: hook could not be reinstalled for {Key}", key.RawValue);
            StopConsistencyWatch();
            _enabled = false;
            _recorder.Disarm();
            ReportUnavailable(HookFailedReason);
        }
        else ClearUnavailable();
    }
    // Both public entry points run on the UI thread. ApplyEnabled's stale-event detection is
    // unreliable when something stops the hook from its own event handler.
    private void AssertNotOnHookEventThread()
    {
        if (_hook.IsOnEventThread)
            Serilog.Log.Error("Dictation: ApplyEnabled/ApplyKey called from a hook event — stale-event detection is unreliable");
    }
    // A key event handler running longer than this is reported once in the log.
    private static readonly TimeSpan StuckEventAfter = TimeSpan.FromSeconds(5);
    private void StartConsistencyWatch()
    {
        _consistencyWatch?.Dispose();
        _consistencyWatch = new Timer(_ => CheckConsistency(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }
    private void StopConsistencyWatch()
    {
        _consistencyWatch?.Dispose();
        _consistencyWatch = null;
    }
    private void CheckConsistency()
    {
        // Runs on a timer thread - an exception must not escape it.
        try { CheckConsistencyCore(); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Dictation: consistency check failed"); }
    }
    private void CheckConsistencyCore()
    {
        // The stuck warning is logged once per stuck stretch and rearmed as soon as the handler
        // finishes.
        if (_hook.EventRunningFor is { } running && running > StuckEventAfter)
        {
            if (!_stuckReported)
            {
                _stuckReported = true;
                Serilog.Log.Warning("Dictation: a key event handler has been running for {Secs:F0}s — later key events wait behind it", running.TotalSeconds);
            }
        }
        else _stuckReported = false;
        // TryEnter: never park the watch on a key event the hook thread still waits for.
        if (!Monitor.TryEnter(_modeLock)) return;
        try
        {
            // Reset only when the machine still thinks a key is held that the hook no longer sees;
            // ShouldReset decides how long the mismatch must last.
            if (!_consistency.ShouldReset(_mode.IsHolding, _hook.IsCurrentlyHolding, Environment.TickCount64)) return;
            Serilog.Log.Warning("Dictation: the machine held a clip the hook no longer holds — ending it");
            Step(m => m.Reset());
        }
        finally { Monitor.Exit(_modeLock); }
    }
    public IDisposable BeginKeyRecording()
    {
        lock (_muteLock)
        {
            // Key recordings nest: only the first one pauses the hook and mutes shortcuts, and
            // only the last EndKeyRecording undoes that.
            if (++_keyRecordings == 1)
            {
                _keyRecordingMute = GlobalShortcutMute.Begin();
                // Reinstall first: a hook that stopped receiving events would record nothing.
                _hook.Reinstall("key recording");
                _hook.SetPaused(true);
                Serilog.Log.Information("Dictation: key recording on (hook callbacks so far: {Callbacks})", _hook.GetDiagnostics().Callbacks);
            }
        }
        var handle = new KeyRecordingHandle(this);
        // A handle nobody disposes is closed after KeyRecordingLimit, so the hook cannot stay
        // paused for good.
        _ = Task.Delay(KeyRecordingLimit).ContinueWith(_ =>
        {
            // Recording left open after the sheet was dismissed without a completed capture.
            if (handle.IsOpen)
                Serilog.Log.Information("Dictation: key recording ended by timeout (hook callbacks so far: {Callbacks})", _hook.GetDiagnostics().Callbacks);
            handle.Dispose();
        }, TaskScheduler.Default);
        return handle;
    }
    public static readonly TimeSpan KeyRecordingLimit = TimeSpan.FromSeconds(30);
    private sealed class KeyRecordingHandle : IDisposable
    {
        private DictationController? _owner;
        public KeyRecordingHandle(DictationController owner) => _owner = owner;
        public bool IsOpen => Volatile.Read(ref _owner) is not null;
        /// <summary>
        /// Exchange makes Dispose idempotent: the timeout and the caller may both dispose, and only
        /// the first ends the recording.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.EndKeyRecording();
    }
    private void EndKeyRecording()
    {
        lock (_muteLock)
        {
            // Extra Dispose calls after the count reached zero are ignored rather than driving it
            // negative.
            if (_keyRecordings == 0 || --_keyRecordings > 0) return;
            _keyRecordingMute?.Dispose();
            _keyRecordingMute = null;
            _hook.SetPaused(false);
            Serilog.Log.Information("Dictation: key recording off");
        }
    }
    private int _keyRecordings;
    private IDisposable? _keyRecordingMute;
    public bool IsKeyRecording => _hook.IsPaused;
    public HookDiagnosticsSnapshot GetHookDiagnostics() => _hook.GetDiagnostics();
    public event Action<int, bool>? KeyRecorded;
    public bool RecordsKeysThroughHook => IsRunning;
    public async Task<DictationProbeResult> ProbeKeyAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        if (!IsRunning) return DictationProbeResult.DictationOff;
        // Like key recording, the probe needs a working install: a broken one hears nothing and
        // reports NotReceived for a key that works.
        _hook.Reinstall("key probe");
        var probe = new TaskCompletionSource<DictationProbeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_muteLock)
        {
            // A newer probe supersedes the older one, which completes as NotReceived; the mute is
            // shared and kept.
            _probe?.TrySetResult(DictationProbeResult.NotReceived);
            _probe = probe;
            _probeMute ??= GlobalShortcutMute.Begin();
        }
        _hook.ArmProbe();
        try
        {
            var result = await Task.WhenAny(probe.Task, Task.Delay(timeout, ct)).ConfigureAwait(false) == probe.Task
                ? await probe.Task.ConfigureAwait(false)
                : DictationProbeResult.NotReceived;
            Serilog.Log.Information("Dictation: key probe {Key} → {Result}", _hook.Key.RawValue, result);
            if (result == DictationProbeResult.NotReceived) _hook.Reinstall("key probe: nothing arrived");
            return result;
        }
        catch (OperationCanceledException) { return DictationProbeResult.NotReceived; }
        finally
        {
            lock (_muteLock)
            {
                // Only the probe that is still current tears down the mute and disarms the hook; a
                // superseded one leaves them to its successor.
                if (ReferenceEquals(_probe, probe))
                {
                    _hook.DisarmProbe();
                    _probe = null;
                    _probeMute?.Dispose();
                    _probeMute = null;
                }
            }
        }
    }
    private void FinishProbe(DictationProbeResult result)
    {
        TaskCompletionSource<DictationProbeResult>? probe;
        lock (_muteLock) probe = _probe;
        probe?.TrySetResult(result);
    }
    // Sleep, wake and session changes end the dictation in flight and refresh the microphone
    // and the keyboard hook.
    public void OnEnvironmentChanged(DictationEnvironmentChange change)
    {
        if (!_enabled) return;
        lock (_modeLock)
        {
            // The release after a wake or an unlock may never arrive - the key waits for the next real press.
            var hadHold = _hook.DropHold();
            var action = _mode.Reset();
            _hook.ConsumeEscape = _mode.ConsumesEscape;
            if (action == DictationAction.StopClip || hadHold)
                Serilog.Log.Information("Dictation: {Change} — the dictation in flight is finished", change);
            if (action == DictationAction.StopClip) FinishClip();
        }
        switch (change)
        {
            case DictationEnvironmentChange.Suspending:
                _recorder.Invalidate("sleep");
                break;
            case DictationEnvironmentChange.Resumed:
                _recorder.Invalidate("resume");
                _hook.Reinstall("resume");
                break;
            // The hook installed before the lock may no longer receive events afterwards.
            case DictationEnvironmentChange.SessionUnlocked:
                _hook.Reinstall("unlock");
                break;
            case DictationEnvironmentChange.SessionConnected:
                // A connect may change the console the audio and input belong to: the microphone
                // is opened afresh and the keyboard hook is reinstalled.
                _recorder.Invalidate("session connected");
                _hook.Reinstall("session connected");
                break;
        }
    }
    private void OnCaptureFailed(DictationCaptureFailure failure)
    {
        try
        {
            lock (_modeLock)
            {
                // A failure from an older clip, or after dictation was turned off, is ignored.
                if (!_enabled || !_recorder.IsCurrentClip(failure.ClipId)) return;
                Serilog.Log.Warning(failure.Error, "Dictation: the microphone failed during a clip ({Kind}) — ending it", failure.Kind);
                _mode.Reset();
                _hook.ConsumeEscape = false;
                // failureReported stops FinishClip from also playing the empty cue and reopening
                // the microphone for the same clip.
                FinishClip(failureReported: true);
                _cues.Play(DictationCue.Error);
                string reason, message;
                if (failure.Kind != DictationCaptureFailureKind.Disconnected)
                {
                    reason = "Микрофон не присылает звук";
                    message = "Микрофон не присылает звук. Нажмите клавишу ещё раз; если не поможет — выберите другой микрофон в Настройках → Общие.";
                }
                else
                {
                    reason = "Микрофон отключился во время диктовки";
                    message = "Микрофон отключился во время диктовки. Нажмите клавишу ещё раз — Ralsavex подключит его заново.";
                }
                ReportUnavailable(reason, Notifications.ToastTemplates.DictationMicrophoneFailed(message));
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Dictation: handling a microphone failure threw");
        }
    }
    private void OnMicrophoneReady()
    {
        if (!IsRunning || _unavailableReason == null) return;
        Serilog.Log.Information("Dictation: a microphone is available again");
        ClearUnavailable();
    }
    private void ReportUnavailable(string reason, Notifications.ToastMessage? message = null)
    {
        _unavailableReason = reason;
        RaiseStateChanged();
        var toast = _toast;
        var shown = message ?? Notifications.ToastTemplates.DictationUnavailable(reason);
        if (toast != null) _ = Task.Run(() => toast.ShowAsync(shown));
    }
    private void ClearUnavailable()
    {
        var wasUnavailable = _unavailableReason != null;
        _unavailableReason = null;
        RaiseStateChanged();
        var toast = _toast;
        if (wasUnavailable && toast != null)
            _ = Task.Run(() => toast.WithdrawAsync("dictation-unavailable", "dictation-works", null));
    }
    private void RaiseStateChanged()
    {
        try { StateChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Dictation: StateChanged subscriber threw"); }
    }
    private void StartClip(bool rollover = false)
    {
        // Checked on every start, including rollover chunks, so a sibling instance never records.
        if (!App.InteractiveInstancePolicy.AllowBackgroundCapture)
        {
            _sessions.Abort(_sessionId, true);
            _mode.Reset();
            _hook.ConsumeEscape = false;
            return;
        }
        var consent = CheckMicrophoneConsent();
        if (!consent.IsAllowed)
        {
            Diagnostics.DiagnosticsEvents.RecordError("permission_missing", null);
            _sessions.Abort(_sessionId, true);
            ReleaseClipActivity();
            _mode.Reset();
            _hook.ConsumeEscape = false;
            _cues.Play(DictationCue.Error);
            ReportUnavailable(consent.Reason ?? "Нет доступа к микрофону. Разрешите доступ в Параметрах Windows → Конфиденциальность → Микрофон.");
            return;
        }
        // Target and session id are captured only at the start of a session; rollover chunks keep
        // them so the whole chain goes to one window.
        if (!rollover)
        {
            _sessionTarget = _targetProbe.CaptureTarget();
            _sessionId = Guid.NewGuid();
            // Only a definite password answer blocks; an unknown one (null) records.
            if (_sessionTarget.IsPassword == true)
            {
                _mode.Reset();
                _hook.ConsumeEscape = false;
                if (_toast != null) _ = _toast.ShowAsync(Notifications.ToastTemplates.DictationPasswordBlocked());
                return;
            }
        }
        // A rollover reuses the lease already held; the first chunk of a session takes a new one,
        // or the clip is not started while an update runs.
        _clipActivity ??= Updates.UpdateMaintenanceGate.TryEnterActivity();
        if (_clipActivity == null)
        {
            _mode.Reset();
            _hook.ConsumeEscape = false;
            return;
        }
        Task<bool> audio;
        try
        {
            _recorder.Start();
            if (!rollover) Diagnostics.DiagnosticsEvents.Increment("dictations", 1);
            ShowMicrophoneHint();
            audio = _recorder.CurrentClipAudio;
        }
        catch (Exception ex)
        {
            _sessions.Abort(_sessionId, true);
            ReleaseClipActivity();
            Serilog.Log.Error(ex, "Dictation: start failed");
            Diagnostics.DiagnosticsEvents.RecordError("dictation_start_failed", ex);
            _mode.Reset();
            _hook.ConsumeEscape = false;
            _cues.Play(DictationCue.Error);
            ReportUnavailable("Не удалось начать запись: " + Errors.UserFacing.Describe(ex));
            return;
        }
        _clipChained = rollover;
        // Each start, stop or discard bumps the generation, so a start cue for an ended clip is
        // not played.
        var generation = Interlocked.Increment(ref _clipGeneration);
        _ = OnClipStartedAsync(generation, audio, playCue: !rollover);
    }
    private async Task OnClipStartedAsync(int generation, Task<bool> audio, bool playCue)
    {
        try
        {
            await Task.Delay(StartCueDelay).ConfigureAwait(false);
            var first = await Task.WhenAny(audio, Task.Delay(StartCueMaxWait)).ConfigureAwait(false);
            var timely = first == audio;
            // A false result means the microphone never delivered sound; no cue and no clearing of
            // the notice.
            if (!await audio.ConfigureAwait(false)) return;
            if (Volatile.Read(ref _clipGeneration) != generation || !_recorder.IsRecording) return;
            if (_unavailableReason != null && IsRunning) ClearUnavailable();
            if (playCue && timely) _cues.Play(DictationCue.ClipStarted);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Dictation: start cue failed");
        }
    }
    internal void AbortSession(Guid sessionId)
    {
        foreach (var clip in _sessions.Discard(sessionId)) TryDeleteClip(clip);
    }
    internal void OnEscape() => Step(m => m.Escape(), byEscape: true);
    private void DiscardClip(bool byEscape = false)
    {
        try
        {
            AbortSession(_sessionId);
            // The generation bump keeps a pending start cue from playing after the clip was thrown
            // away.
            Interlocked.Increment(ref _clipGeneration);
            if (byEscape) _cues.Play(DictationCue.Cancelled);
            var (clip, _, _) = _recorder.Stop();
            _clipChained = false;
            if (byEscape)
                Serilog.Log.Information("Dictation: thrown away by Esc{Clip}", clip == null ? "" : " — clip deleted");
            if (clip == null) return;
            try { File.Delete(clip); } catch { }
            if (!byEscape) Serilog.Log.Information("Dictation: clip dropped — the key was part of a shortcut");
        }
        finally
        {
            ReleaseClipActivity();
        }
    }
    internal void BeginDictationForTesting(Guid sessionId, bool longSession)
    {
        lock (_modeLock)
        {
            _sessionId = sessionId;
            _mode.RightAltDown();
            if (!longSession) return;
            _mode.Combo(DateTime.UtcNow);
            _mode.RightAltUp();
        }
    }
    internal void ReleaseKeyForTesting() => Step(m => m.RightAltUp());
    internal bool IsDictatingForTesting
    {
        get
        {
            lock (_modeLock) return _mode.IsHolding || _mode.IsLong;
        }
    }
    private void FinishClip(bool failureReported = false, bool moreChunks = false)
    {
        try
        {
            Interlocked.Increment(ref _clipGeneration);
            var (clip, seconds, heardSound) = _recorder.Stop();
            if (clip == null)
            {
                // A chained session still needs its sealing entry even when this last chunk was
                // empty or too short.
                SealSessionIfNeeded(moreChunks);
                return;
            }
            if (seconds < MinClipSeconds)
            {
                try { File.Delete(clip); } catch { }
                SealSessionIfNeeded(moreChunks);
                return;
            }
            if (!heardSound)
            {
                try { File.Delete(clip); } catch { }
                if (!failureReported)
                {
                    // The microphone is reopened only after a silent clip long enough to rule out
                    // a short tap.
                    var reopen = seconds >= _recorder.NoAudioRetryAfter.TotalSeconds;
                    Serilog.Log.Warning("Dictation: no sound arrived during a {Secs:F1}s clip{Then}", seconds,
                        reopen ? " — the microphone is opened afresh at the next press" : "");
                    if (reopen) _recorder.Invalidate("a clip without sound");
                    _cues.Play(DictationCue.Empty);
                }
                SealSessionIfNeeded(moreChunks);
                return;
            }
            EnqueueClip(clip, _sessionTarget, _clipChained, moreChunks, _sessionId);
        }
        finally
        {
            // A rollover keeps the lease for the next chunk; the last chunk releases it.
            if (!moreChunks) ReleaseClipActivity();
        }
    }
    private readonly DictationKeyboardHook _hook;
    private readonly object _warmUpLock = new();
    public DictationHistory History { get; } = new();
    private readonly ConcurrentQueue<PendingClip> _pending = new();
    private readonly DictationSessionBuffer _sessions = new();
    private volatile Task _drainTask = Task.CompletedTask;
    private readonly DictationInsertMemory _inserts = new();
    private readonly DictationModeMachine _mode = new();
    private readonly object _modeLock = new();
    private readonly HoldConsistency _consistency = new();
    private readonly IDictationTargetProbe _targetProbe;
    private readonly IDictationTextDelivery _delivery;
    private readonly Audio.IMicrophoneConsent _microphoneConsent;
    private DictationTarget _sessionTarget = DictationTarget.Unknown;
    private Guid _sessionId;
    private int _clipGeneration;
    private bool _clipChained;
    private int _recoveryNoticeShown;
    private readonly object _muteLock = new();
    private int _draining; // 1 while DrainQueue is running - a second one would double-insert
    private bool _enabled;
    private Timer? _consistencyWatch;
    private bool _stuckReported;
    private TaskCompletionSource<DictationProbeResult>? _probe;
    private IDisposable? _probeMute;
    private readonly object _deferredLock = new();
    private readonly List<string> _deferredClips = new();
    private Timer? _deferredTimer;
    private static readonly Task NeverDiscarded = new TaskCompletionSource().Task;
    internal int BufferedSessions => _sessions.Count;
    internal Func<bool> OtherDictationClientRunning { get; set; } = AnotherDictationClientRuns;
    // Whether another dictating process of this app is running right now. Decides whether a
    // young clip belongs to that one or is a leftover to claim.
    private static bool AnotherDictationClientRuns()
    {
        var own = Environment.ProcessId;
        foreach (var name in new[] { "Ralsavex", "PelbeRel" })
        {
            Process[] processes;
            // A failed process listing counts as another instance running, so a clip is never
            // claimed twice.
            try { processes = Process.GetProcessesByName(name); }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Dictation: could not list processes");
                return true;
            }
            var found = false;
            foreach (var p in processes)
            {
                // Every process object is disposed; one that exited between the enumeration and
                // the query counts as running.
                try { found |= p.Id != own; }
                catch { found = true; }
                finally { p.Dispose(); }
            }
            if (found) return true;
        }
        return false;
    }
    public async Task<bool> WaitForPendingDictationsAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // Waits until the drain is idle and the queue is empty, or until the timeout passes.
        var deadline = DateTime.UtcNow + timeout;
        // A drain may end while clips remain, so after it completes the loop waits in 50 ms steps
        // for the queue to empty or for another drain.
        while (true)
        {
            var drain = _drainTask;
            if (drain.IsCompleted)
            {
                if (_pending.IsEmpty) return true;
                if (DateTime.UtcNow >= deadline) return false;
                try { await Task.Delay(50, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return false; }
                continue;
            }

            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return false;
            Task delay;
            try { delay = Task.Delay(remaining, ct); }
            catch (OperationCanceledException) { return false; }
            if (await Task.WhenAny(drain, delay).ConfigureAwait(false) != drain) return false;
        }
    }
    private sealed record PendingClip(
        string Path,
        DictationTarget Target,
        bool Chained,
        bool MoreChunks,
        Guid SessionId,
        DictationSessionCancellation? Cancellation = null);
    private async Task DrainQueueAsync()
    {
        try
        {
            while (_pending.TryDequeue(out var clip))
                await TranscribeAndInsertAsync(clip.Path, clip.Target, clip.MoreChunks, clip.SessionId, clip.Cancellation).ConfigureAwait(false);
        }
        finally
        {
            // The flag is cleared before the emptiness check, so a clip queued in between is
            // drained either here or by its own KickDrain, never by none.
            Interlocked.Exchange(ref _draining, 0);
            // A clip queued between the last dequeue and the flag reset may have found the flag
            // still set - start another drain for it.
            if (!_pending.IsEmpty) KickDrain();
        }
    }
    private async Task TranscribeAndInsertAsync(
        string path,
        DictationTarget target,
        bool moreChunks,
        Guid sessionId,
        DictationSessionCancellation? cancellation = null)
    {
        var startedAt = DateTime.UtcNow;
        var completionTransferred = false;
        IDisposable? nativeActivity = null;
        var gateWait = 0;
        var gateNotice = new object();
        try
        {
            // A discarded session's clip is not recognized.
            if (cancellation?.DiscardAudio == true)
            {
                TryDeleteClip(path);
                return;
            }
            // Native work waits while an update holds the maintenance gate. The lease taken here is
            // released when the decode completes or is handed to the late observer.
            nativeActivity = await WaitForNativeActivityAsync(cancellation).ConfigureAwait(false);
            // Null means the controller was disposed or the session discarded while waiting for
            // the gate.
            if (nativeActivity == null) return;
            if (target.IsPassword == true)
            {
                // Nothing is typed into a password field: the session's clips are deleted and the
                // user is told why.
                foreach (var rawClip in _sessions.Abort(sessionId, !moreChunks)) TryDeleteClip(rawClip);
                TryDeleteClip(path);
                if (_toast != null) _ = _toast.ShowAsync(Notifications.ToastTemplates.DictationPasswordBlocked());
                return;
            }
            // An empty path seals a chained session - there is nothing to recognize.
            var text = string.Empty;
            // An empty path is the sealing entry of a chained session: it adds empty text so the
            // buffered chunks are delivered.
            if (path.Length > 0)
            {
                var contour = App.AppConstants.Profile.Name == "contour";
                var language = contour ? "ru" : _settings.Current.TranscriptionLanguage;
                // Without a chosen language recognition falls back to Russian, and the contour
                // profile always uses it.
                if (string.IsNullOrWhiteSpace(language) || language == "auto") language = "ru";
                // Contour is Russian-only device dictation on the GigaAM engine; other profiles
                // keep the user-chosen language and engine.
                long decodeTimestamp = 0;
                var decodeStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                var cts = new CancellationTokenSource();
                // A weak reference keeps delayed notices and the late observer from keeping a
                // disposed controller alive.
                var owner = new WeakReference<DictationController>(this);
                var context = new TranscriptionRequestContext(
                    TranscriptionPriority.Interactive,
                    () =>
                    {
                        int ticket;
                        // Each gate wait takes a ticket; any later increment of gateWait (decode
                        // start or clip end) makes the ticket stale, so a delayed notice for a
                        // clip that moved on is never shown.
                        lock (gateNotice) { ticket = ++gateWait; }
                        _ = Task.Delay(GateWaitingNoticeDelay).ContinueWith(_ =>
                        {
                            lock (gateNotice)
                            {
                                if (owner.TryGetTarget(out var controller))
                                    controller.ShowGateWaiting(() => gateWait == ticket);
                            }
                        }, TaskScheduler.Default);
                    },
                    () =>
                    {
                        // Only the first decode start is recorded; a later callback leaves the
                        // timestamp unchanged.
                        Interlocked.CompareExchange(ref decodeTimestamp, Stopwatch.GetTimestamp(), 0);
                        decodeStarted.TrySetResult();
                        lock (gateNotice)
                        {
                            gateWait++;
                            if (owner.TryGetTarget(out var controller))
                                controller.WithdrawGateWaiting();
                        }
                    },
                    contour ? LocalEngine.GigaAm : (LocalEngine?)null);
                Task<TranscriptionRunResult> transcribe;
                try
                {
                    transcribe = _transcriber.TranscribeObservedAsync(path, language, string.Empty, null, context, cts.Token);
                }
                catch
                {
                    cts.Dispose();
                    throw;
                }
                var discarded = cancellation?.WhenDiscarded ?? NeverDiscarded;
                // The first wait ends on decode start as well, so the budget below is measured
                // from the moment the engine actually began rather than from queueing.
                await Task.WhenAny(transcribe, decodeStarted.Task, discarded).ConfigureAwait(false);
                if (discarded.IsCompleted)
                {
                    completionTransferred = true;
                    try { cts.Cancel(); }
                    catch (Exception ex) { Serilog.Log.Debug(ex, "Dictation: discarded clip cancellation callback failed"); }
                    _ = ObserveLateAsync(transcribe, cts, owner, path, sessionId, cancellation, nativeActivity);
                    return;
                }
                var budget = ClipTimeout ?? DecodeBudget(ReadClipDuration(path));
                var timestamp = Interlocked.Read(ref decodeTimestamp);
                var elapsed = timestamp == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(timestamp);
                // Example: a 30 s budget with 8 s already spent decoding leaves 22 s; an already
                // exceeded budget leaves zero, so the wait below returns at once unless the decode
                // has finished.
                var remainingBudget = budget > elapsed ? budget - elapsed : TimeSpan.Zero;
                var completed = transcribe.IsCompleted ? transcribe
                    : await Task.WhenAny(transcribe, Task.Delay(remainingBudget), discarded).ConfigureAwait(false);
                if (discarded.IsCompleted)
                {
                    completionTransferred = true;
                    try { cts.Cancel(); }
                    catch (Exception ex) { Serilog.Log.Debug(ex, "Dictation: discarded clip cancellation callback failed"); }
                    _ = ObserveLateAsync(transcribe, cts, owner, path, sessionId, cancellation, nativeActivity);
                    return;
                }
                // The wall budget is checked against the decode start, not the call start, so time
                // spent waiting for the engine or the update gate does not count against the clip;
                // a 12 s clip gets 42 s of decoding.
                var wallBudgetExpired = timestamp != 0 && Stopwatch.GetElapsedTime(timestamp) > budget;
                // A late result is never typed into the window: by then focus may have moved, so
                // the observer only files it into history.
                if (completed != transcribe || wallBudgetExpired)
                {
                    // The native inference cannot be aborted safely through this wrapper. Keep
                    // the clip for a later diagnostic run and let the background observer release
                    // engine/model/worker ownership exactly when the backend eventually completes.
                    _sessions.MarkTimedOut(sessionId);
                    Interlocked.Increment(ref _timedOutClips);
                    // From here the observer owns the token source, the session completion and the
                    // native lease; the finally block below must not release them a second time.
                    completionTransferred = true;
                    try { cts.Cancel(); }
                    catch (Exception callbackEx) { Serilog.Log.Debug(callbackEx, "Dictation: decode cancellation callback failed"); }
                    _ = ObserveLateAsync(transcribe, cts, owner, path, sessionId, cancellation, nativeActivity);
                    Serilog.Log.Error("Dictation: dictationClipTimedOut — decode exceeded {Secs:F0}s, clip kept at {Clip}",
                        budget.TotalSeconds, Path.GetFileName(path));
                    if (cancellation?.DiscardAudio != true)
                        ReportRecognitionFailed(path, timeout: true);
                    return;
                }
                TranscriptionRunResult run;
                try { run = await transcribe.ConfigureAwait(false); }
                finally { cts.Dispose(); }
                text = CleanResult(run);
                Serilog.Log.Information("Dictation: recognized {Chars} chars in {Secs:F1}s", text.Length, (DateTime.UtcNow - startedAt).TotalSeconds);
            }
            // Chunks of one session are buffered until the last chunk arrives; null means more
            // chunks are still to come and nothing is delivered yet.
            var completedSession = _sessions.Add(sessionId, text, path, moreChunks);
            if (completedSession == null) return;
            text = completedSession.Text;
            // A history-only result has nowhere else to go, so it is dropped when history is off.
            if (completedSession.HistoryOnly && !_settings.Current.DictationHistoryEnabled) return;

            var inserted = completedSession.HistoryOnly
                ? new DictationInsertResult(DictationDeliveryMode.CopyOnly, _settings.Current.DictationHistoryEnabled, DictationDeliveryReason.None)
                : text.Length == 0
                    ? new DictationInsertResult(DictationDeliveryMode.Insert, true, DictationDeliveryReason.None)
                    : TryDeliver(text, target);
            // Blocked delivery means the target turned out to be a password field at insert time;
            // the audio of the whole session is deleted.
            if (inserted.Mode == DictationDeliveryMode.Blocked)
            {
                foreach (var clipToDelete in completedSession.Clips) TryDeleteClip(clipToDelete);
                if (_toast != null) _ = _toast.ShowAsync(Notifications.ToastTemplates.DictationPasswordBlocked());
                return;
            }
            // History follows the current setting before the result is added.
            History.SetEnabled(_settings.Current.DictationHistoryEnabled);
            var savedToHistory = History.TryAdd(text);
            // When history refused the text, a history-only result has been lost, so no
            // late-result notice is shown.
            if (completedSession.HistoryOnly && text.Length != 0 && !savedToHistory) return;
            if (completedSession.HistoryOnly && text.Length != 0 && _settings.Current.DictationHistoryEnabled) ShowLateResult();
            if (inserted.Delivered)
            {
                foreach (var clipToDelete in completedSession.Clips) TryDeleteClip(clipToDelete);
                // Recovered clips and history-only results play no cue.
                if (!completedSession.HistoryOnly && target.Window != RecoveredClip)
                    _cues.Play(text.Length == 0 ? DictationCue.Empty : DictationCue.Inserted);
            }
            else if (target.Window != RecoveredClip)
            {
                // Quiet notice, audio kept - the user may paste it from history later.
                Serilog.Log.Warning("Dictation: text not delivered — source clips kept for the next start");
                _cues.Play(DictationCue.Error);
                if (_toast != null)
                    _ = _toast.ShowAsync(DictationNotificationTemplates.Delivery(
                        false, inserted.Reason, savedToHistory, completedSession.Clips.Any(File.Exists)));
            }
        }
        catch (Exception ex)
        {
            // A discarded session ends quietly; its audio is removed below.
            if (cancellation?.DiscardAudio == true) return;
            // Ends the session buffer; only the last chunk closes it, so earlier chunks of a still
            // recording chain keep their slot.
            _sessions.Abort(sessionId, !moreChunks);
            // The file name only - the expanded path belongs to the user name (PII).
            Serilog.Log.Error(ex, "Dictation: transcription failed after {Secs:F0}s — clip kept at {Clip}", (DateTime.UtcNow - startedAt).TotalSeconds, Path.GetFileName(path));
            ReportRecognitionFailed(path, error: ex, timeout: false);
        }
        finally
        {
            // Skipped when ownership went to ObserveLateAsync, which completes the session and
            // releases the lease itself once the backend ends.
            if (!completionTransferred)
            {
                // A discarded session's clip is not kept.
                if (cancellation?.DiscardAudio == true) TryDeleteClip(path);
                _sessions.Complete(sessionId);
                nativeActivity?.Dispose();
            }
            // A clip that finished before its notice was shown must never raise it afterwards.
            lock (gateNotice)
            {
                gateWait++;
                WithdrawGateWaiting();
            }
            // Every finished clip also sweeps clips past retention from its directory.
            try { if (path.Length > 0) CleanupExpiredClips(Path.GetDirectoryName(path)!, DateTime.UtcNow); }
            catch (Exception ex) { Serilog.Log.Debug(ex, "Dictation clip cleanup failed"); }
        }
    }
    private async Task<IDisposable?> WaitForNativeActivityAsync(DictationSessionCancellation? cancellation)
    {
        while (Volatile.Read(ref _disposed) == 0 && cancellation?.DiscardAudio != true)
        {
            var activity = Updates.UpdateMaintenanceGate.TryEnterActivity();
            if (activity != null) return activity;
            // Check again every 200 ms, or at once when the session is discarded.
            await Task.WhenAny(Task.Delay(200), cancellation?.WhenDiscarded ?? NeverDiscarded)
                .ConfigureAwait(false);
        }
        return null;
    }
    /// <summary>
    /// Budget is 30 s plus the clip length, capped at 600 s: a 90 s clip gets 120 s, a 20 minute
    /// clip gets 600 s.
    /// </summary>
    internal static TimeSpan DecodeBudget(TimeSpan duration) =>
        TimeSpan.FromSeconds(Math.Min(600, 30 + Math.Max(0, duration.TotalSeconds)));
    // Clip length from the WAV header. Zero on any read failure, which leaves the budget at its
    // 30 s floor.
    private static TimeSpan ReadClipDuration(string path)
    {
        try
        {
            using var reader = new NAudio.Wave.WaveFileReader(path);
            return reader.TotalTime;
        }
        catch
        {
            return TimeSpan.Zero;
        }
    }
    private static string CleanResult(TranscriptionRunResult run) =>
        DictationTextCleaner.Clean(string.Join(" ", run.Segments.Select(s => s.Text)), run.Engine == LocalEngine.Whisper);
    // Shown only while this clip still waits for the engine.
    private void ShowGateWaiting(Func<bool> stillWaiting)
    {
        try
        {
            if (_toast != null &&
                Volatile.Read(ref _disposed) == 0 &&
                stillWaiting.Invoke())
                _toast.ShowAsync(Notifications.ToastTemplates.DictationWaitingForEngine());
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "Dictation: engine wait notice failed"); }
    }
    // Withdraws the engine-wait notice, if one is shown.
    private void WithdrawGateWaiting()
    {
        try { _toast?.WithdrawAsync("dictation-engine-wait", "dictation-decode-ended", null); }
        catch (Exception ex) { Serilog.Log.Debug(ex, "Dictation: engine wait notice withdrawal failed"); }
    }
    private void ShowLateResult()
    {
        if (_toast != null)
            _ = _toast.ShowAsync(Notifications.ToastTemplates.DictationLateResult());
    }
    private static async Task ObserveLateAsync(
        Task<TranscriptionRunResult> pending,
        CancellationTokenSource cancellation,
        WeakReference<DictationController> owner,
        string path,
        Guid sessionId,
        DictationSessionCancellation? sessionCancellation,
        IDisposable? nativeActivity)
    {
        try
        {
            // Awaited to the end even after a timeout, because the native decode keeps the engine
            // busy until it returns and the lease must be held until then.
            var run = await pending.ConfigureAwait(false);
            if (!owner.TryGetTarget(out var controller)) return;
            // TryUse runs the callback only while the session may still use the result; a
            // discarded session gets nothing added.
            controller._sessions.TryUse(sessionId, () =>
            {
                if (Volatile.Read(ref controller._disposed) != 0 || !controller._settings.Current.DictationHistoryEnabled) return;
                var text = CleanResult(run);
                // History is re-enabled only because the setting was just checked to be on.
                controller.History.SetEnabled(true);
                if (controller.History.TryAdd(text))
                {
                    controller.ShowLateResult();
                    TryDeleteClip(path);
                }
                else if (text.Length == 0) TryDeleteClip(path);
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Dictation: timed-out clip failed later"); }
        finally
        {
            cancellation.Dispose();
            nativeActivity?.Dispose();
            // A discarded session's audio is deleted even when the late result came back.
            if (sessionCancellation?.DiscardAudio == true) TryDeleteClip(path);
            if (owner.TryGetTarget(out var ownerController))
            {
                ownerController._sessions.Complete(sessionId);
                Interlocked.Increment(ref ownerController._lateResultsObserved);
            }
        }
    }
    // Error cue plus an interactive notice that points at the kept clip.
    private void ReportRecognitionFailed(string clipPath, Exception? error = null, bool timeout = false)
    {
        _cues.Play(DictationCue.Error);
        if (_toast != null) _ = _toast.ShowInteractiveAsync(
            DictationNotificationTemplates.RecognitionFailed(clipPath, error, timeout));
    }
    internal void EnqueueClip(string path, long targetWindow, bool chained = false) =>
        EnqueueClip(path,
            targetWindow == RecoveredClip ? DictationTarget.Recovered : new DictationTarget(targetWindow, 0, null, null),
            chained, moreChunks: false, Guid.NewGuid());
    internal void EnqueueClip(string path, DictationTarget target, bool chained, bool moreChunks, Guid sessionId)
    {
        // False when the session no longer accepts clips, such as after a discard; the clip is
        // then not queued.
        if (!_sessions.Queue(sessionId, moreChunks, out var cancellation, path)) return;
        _pending.Enqueue(new PendingClip(path, target, chained, moreChunks, sessionId, cancellation));
        KickDrain();
    }
    internal Audio.MicrophoneConsentStatus CheckMicrophoneConsent()
    {
        try { return _microphoneConsent.Query(); }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Dictation microphone consent could not be read");
            // An unreadable consent setting does not block dictation; the microphone open itself
            // reports a real denial.
            return Audio.MicrophoneConsentStatus.Allowed;
        }
    }
    public void ApplyHistoryEnabled(bool enabled) => History.SetEnabled(enabled);
    private void KickDrain()
    {
        // Only one drain runs at a time so clips are recognized and typed in order.
        if (Interlocked.Exchange(ref _draining, 1) == 1) return;
        _drainTask = Task.Run(DrainQueueAsync);
    }
    // A chained session whose last chunk held nothing still needs an empty closing entry so the
    // buffered text is delivered.
    private void SealSessionIfNeeded(bool moreChunks)
    {
        if (!_clipChained || moreChunks) return;
        EnqueueClip(string.Empty, _sessionTarget, chained: true, moreChunks: false, _sessionId);
    }
    // Recovered clips go to history only; everything else is inserted into the captured target.
    private DictationInsertResult TryDeliver(string text, DictationTarget target)
    {
        try
        {
            if (target.Window == RecoveredClip)
            {
                // The recovery notice is shown once per controller, however many recovered clips
                // arrive.
                if (Interlocked.Exchange(ref _recoveryNoticeShown, 1) == 0 && _toast != null)
                    _ = _toast.ShowAsync(Notifications.ToastTemplates.DictationRecovered(_settings.Current.DictationHistoryEnabled));
                return new DictationInsertResult(
                    DictationDeliveryMode.CopyOnly,
                    _settings.Current.DictationHistoryEnabled,
                    DictationDeliveryReason.None);
            }
            if (Volatile.Read(ref _disposed) != 0)
                return new DictationInsertResult(DictationDeliveryMode.CopyOnly, false, DictationDeliveryReason.None);

            var continuation = DictationFollowUp.Applies(manuallyFocused: false,
                _inserts.LastInsertInto(target.Window), DateTime.UtcNow);
            var textToDeliver = DictationFollowUp.Join(text, continuation);
            var delivery = _delivery.Insert(textToDeliver, target, _targetProbe, _settings.Current.DictationKeepsClipboard);
            if (delivery.Mode == DictationDeliveryMode.Insert && delivery.Delivered)
                _inserts.Remember(target.Window, DateTime.UtcNow);
            if (delivery.Mode == DictationDeliveryMode.CopyOnly && delivery.Delivered && _toast != null)
                _ = _toast.ShowAsync(DictationNotificationTemplates.Delivery(true, delivery.Reason, false, true));
            return delivery;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Dictation: delivery threw");
            return new DictationInsertResult(DictationDeliveryMode.CopyOnly, false, DictationDeliveryReason.None);
        }
    }
    private static void TryDeleteClip(string path)
    {
        try { File.Delete(path); } catch { }
    }
    // Queues clips a previous run left behind; young ones are deferred while another instance may
    // still own them.
    internal int RecoverLeftoverClips(string directory, DateTime nowUtc, bool recognise)
    {
        if (!Directory.Exists(directory)) return 0;
        var queued = 0;
        bool? othersRun = null;
        // The process listing runs at most once per sweep, and only when a clip actually needs the
        // answer.
        bool OthersRun() => othersRun ??= SafeOtherDictationClientRunning();
        var deferred = new List<string>();
        foreach (var file in Directory.EnumerateFiles(directory, "*.wav"))
        {
            try
            {
                var age = nowUtc - File.GetLastWriteTimeUtc(file);
                var prepared = Audio.PcmAudioPreparer.IsPreparedCopyPath(file);
                var young = age < LeftoverClipMinAge;
                // Expired clips go, and so do prepared copies no other instance can still be
                // using - a young one may still be the sibling process's.
                if (age > LeftoverClipMaxAge || (prepared && (!young || !OthersRun())))
                {
                    File.Delete(file);
                    continue;
                }
                // Prepared copies are an internal backend input, never a user's leftover to
                // recognize afresh in a later session.
                if (prepared) continue;
                if (!recognise) continue;
                if (young && OthersRun())
                {
                    // The clip may be the other instance's on its way through its pipeline, and
                    // claiming it would recognise the user's dictation twice. Look at it again
                    // once it is old enough to be a leftover.
                    deferred.Add(file);
                    continue;
                }
                _pending.Enqueue(new PendingClip(file, DictationTarget.Recovered, false, false, Guid.NewGuid()));
                queued++;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Dictation: could not handle leftover clip {Clip}", Path.GetFileName(file));
            }
        }
        if (queued > 0)
        {
            Serilog.Log.Information("Dictation: {Count} clip(s) from the previous run queued for recognition", queued);
            KickDrain();
        }
        if (deferred.Count > 0) DeferYoungClips(deferred);
        return queued;
    }
    private bool SafeOtherDictationClientRunning()
    {
        try { return OtherDictationClientRunning(); }
        // A failed enumeration is not a reason to risk a double recognition.
        catch (Exception ex) { Serilog.Log.Debug(ex, "Dictation: could not tell whether another Ralsavex dictates"); return true; }
    }
    private void DeferYoungClips(List<string> paths)
    {
        lock (_deferredLock)
        {
            _deferredClips.AddRange(paths);
            // A new batch replaces the pending timer; the clips already deferred stay in the list
            // and are looked at with the new ones.
            _deferredTimer?.Dispose();
            _deferredTimer = new Timer(_ =>
            {
                try { if (_settings.Current.DictationEnabled) RecoverDeferredClips(DateTime.UtcNow); }
                catch (Exception ex) { Serilog.Log.Warning(ex, "Dictation: the second look at young leftover clips failed"); }
            }, null, LeftoverClipMinAge, Timeout.InfiniteTimeSpan);
        }
        Serilog.Log.Information("Dictation: {Count} fresh clip(s) left alone while another Ralsavex dictates — looked at again in {Minutes:F0} min", paths.Count, LeftoverClipMinAge.TotalMinutes);
    }
    internal int RecoverDeferredClips(DateTime nowUtc)
    {
        string[] paths;
        lock (_deferredLock)
        {
            paths = _deferredClips.ToArray();
            _deferredClips.Clear();
        }
        var queued = 0;
        foreach (var file in paths)
        {
            try
            {
                if (!File.Exists(file)) continue;
                // A clip still younger than the window is dropped from the list rather than
                // deferred again.
                if (nowUtc - File.GetLastWriteTimeUtc(file) < LeftoverClipMinAge) continue;
                _pending.Enqueue(new PendingClip(file, DictationTarget.Recovered, false, false, Guid.NewGuid()));
                queued++;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Dictation: could not handle leftover clip {Clip}", Path.GetFileName(file));
            }
        }
        if (queued > 0)
        {
            Serilog.Log.Information("Dictation: {Count} clip(s) left from before queued for recognition", queued);
            KickDrain();
        }
        return queued;
    }
    internal static int CleanupExpiredClips(string directory, DateTime nowUtc)
    {
        if (!Directory.Exists(directory)) return 0;
        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*.wav"))
        {
            try
            {
                // Clips exactly at the retention age are kept; only older ones are removed.
                if (nowUtc - File.GetLastWriteTimeUtc(file) <= LeftoverClipMaxAge) continue;
                File.Delete(file);
                removed++;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Dictation: expired clip could not be removed");
            }
        }
        return removed;
    }
    public void Dispose()
    {
        // Dispose runs once; sessions are cleared first so late observers find nothing to fill
        // into history.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _sessions.Clear();
        CancelWarmUp();
        FinishProbe(DictationProbeResult.DictationOff);
        lock (_muteLock)
        {
            _keyRecordingMute?.Dispose();
            _keyRecordingMute = null;
            _keyRecordings = 0;
            _probeMute?.Dispose();
            _probeMute = null;
        }
        // Turning dictation off ends the clip in flight before the hook and recorder are disposed.
        ApplyEnabled(false);
        StopConsistencyWatch();
        lock (_deferredLock) { _deferredTimer?.Dispose(); _deferredTimer = null; }
        _hook.Dispose();
        _recorder.Dispose();
        // A clip lease still held - a chain cut short - is released last.
        ReleaseClipActivity();
    }
    private void ReleaseClipActivity()
    {
        var activity = Interlocked.Exchange(ref _clipActivity, null);
        activity?.Dispose();
    }
    private int _timedOutClips;
    private int _lateResultsObserved;
    internal int TimedOutClips => Volatile.Read(ref _timedOutClips);
    internal int LateResultsObserved => Volatile.Read(ref _lateResultsObserved);
}
