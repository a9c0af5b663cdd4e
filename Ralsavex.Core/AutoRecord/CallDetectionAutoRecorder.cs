/*
 * Acts on call-detector events: depending on settings, it auto-starts a recording for a detected
 * call, shows a prompt toast, or does nothing. When the call ends, it stops only the recording it
 * marked as the call's own. Detector events and the wake-from-sleep continuation all run one at a
 * time through a single semaphore. Coordinator state changes are watched to tell which recording
 * belongs to the call and whether the user stopped one mid-call. Two shared markers, the prompted
 * call and the call recording's start instant, sit under one lock and are cleared when the tracked
 * call ends. SleepWakeDecision holds the wake rules as a pure table, and SleepWakeContinuation
 * passes the wake to whichever handler is attached.
 */
using System.ComponentModel;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace Ralsavex.Core.AutoRecord;

using Ralsavex.Core.Audio;
using Ralsavex.Core.App;
using Ralsavex.Core.Detection;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;

/// <summary>
/// Watches the <see cref="ICallDetector"/>. When auto-record is on, it starts a recording
/// for a detected call and stops that recording when the call ends. When auto-record is
/// off, it shows a prompt toast for the call instead.
/// </summary>
/// <remarks>
/// <para>
/// A recording stopped by the user while a call is running pauses the automatic
/// behaviour until that call ends. The end of the call clears this again.
/// </para>
/// <para>
/// A recording this object did not start is never stopped when the call ends; a toast
/// tells the user that it keeps going.
/// </para>
/// <para>
/// After the computer wakes from sleep, <see cref="SleepWakeContinuation"/> lets this object
/// decide how to continue with a call that is still running.
/// </para>
/// </remarks>
public sealed class CallDetectionAutoRecorder : IHostedService
{
    private readonly ICallDetector _detector;
    private readonly IMeetingCoordinator _meeting;
    private readonly ISettingsStore _settings;
    private readonly IDeviceTokenStore _tokens;
    private readonly IToastNotificationService _toast;
    /// <summary>
    /// Optional; null is passed straight on to RecordingStartFailure.ReportAsync.
    /// </summary>
    private readonly ILastFailureStore? _failures;
    private readonly IRecordingActionGate _gate;
    private readonly ILogger<CallDetectionAutoRecorder> _log;
    /// <summary>
    /// Optional; without it StartAsync and StopAsync skip attaching, so wakes never reach this
    /// recorder.
    /// </summary>
    private readonly SleepWakeContinuation? _sleepWake;
    /// <summary>
    /// One delegate instance kept for both Attach and Detach, because Detach only clears the
    /// handler if it is this exact reference.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>> _continueAfterSleep;
    private readonly IClock _clock;

    /// <summary>
    /// Serializes the handlers of detector events and the wake continuation, so one
    /// handler body runs to its end before the next one starts.
    /// </summary>
    private readonly SemaphoreSlim _transitions = new(1, 1);

    /// <summary>
    /// Cancels the waits inside the transition handlers when the hosted service stops.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Guards _promptedCall and _callRecordingStartedAt, which are read and written both from
    /// detector handlers and from coordinator PropertyChanged callbacks.
    /// </summary>
    private readonly object _sessionLock = new();

    /// <summary>
    /// The call the current session belongs to; <c>null</c> when no call is being tracked.
    /// </summary>
    private DetectedCall? _sessionCall;

    /// <summary>
    /// Set to 1 when the user stopped a recording while a call was running; cleared when
    /// that call ends. Accessed with <see cref="Interlocked"/> / <see cref="Volatile"/>.
    /// </summary>
    private int _userStoppedThisSession;

    /// <summary>
    /// Set while this recorder stops the call's recording itself (the
    /// <see cref="RecordingStopReason.CallEnded"/> path), so that stop is not taken for a
    /// by-hand stop.
    /// </summary>
    private volatile bool _autoStopInProgress;

    /// <summary>
    /// The coordinator's last seen mode, used to recognise when a recording starts or ends.
    /// </summary>
    private volatile CoordinatorMode _lastMode;

    /// <summary>
    /// The call a prompt toast was shown for; guarded by <see cref="_sessionLock"/>.
    /// </summary>
    private DetectedCall? _promptedCall;

    /// <summary>
    /// The start instant of the recording that belongs to the call (started automatically
    /// or from the call prompt); guarded by <see cref="_sessionLock"/>.
    /// </summary>
    private DateTime? _callRecordingStartedAt;

    public CallDetectionAutoRecorder(
        ICallDetector detector,
        IMeetingCoordinator meeting,
        ISettingsStore settings,
        IDeviceTokenStore tokens,
        IToastNotificationService toast,
        ISetupWizardTrigger wizard,
        IRecordingActionGate gate,
        ILogger<CallDetectionAutoRecorder> log,
        SleepWakeContinuation? sleepWake = null,
        IClock? clock = null,
        ILastFailureStore? failures = null)
    {
        _detector = detector;
        _meeting = meeting;
        _settings = settings;
        _tokens = tokens;
        _toast = toast;
        _failures = failures;
        _gate = gate;
        _log = log;
        _sleepWake = sleepWake;
        // Injecting a clock only changes the timestamp put in the after-sleep prompt toast.
        _clock = clock ?? SystemClock.Instance;
        // A method-group conversion here, done once, gives the single instance that Detach later
        // compares against.
        _continueAfterSleep = TryContinueAfterSleepAsync;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Only an instance allowed to capture in the background watches for calls.
        if (!InteractiveInstancePolicy.AllowBackgroundCapture)
        {
            return;
        }
        // Subscriptions come before the CurrentCall check, so a call that starts between the two
        // steps is still seen as an event.
        _detector.CallStarted += OnCallStarted;
        _detector.CallEnded += OnCallEnded;
        _meeting.PropertyChanged += OnCoordinatorPropertyChanged;
        _sleepWake?.Attach(_continueAfterSleep);

        // The detector can already be mid-call by the time this service starts, so no
        // CallStarted will come for that call. HandleStartedAsync filters on settings,
        // the missing token and an already running recording, so deferring to it here
        // behaves like a genuine event.
        if (_detector.CurrentCall is { } current)
        {
            await SerializeAsync(() => HandleStartedAsync(current)).ConfigureAwait(false);
        }
    }

    public Task StopAsync(CancellationToken ct)
    {
        _detector.CallStarted -= OnCallStarted;
        _detector.CallEnded -= OnCallEnded;
        _meeting.PropertyChanged -= OnCoordinatorPropertyChanged;
        _sleepWake?.Detach(_continueAfterSleep);
        // Cancelling after unsubscribing makes handlers queued on the semaphore or polling the
        // gate throw OperationCanceledException, which the async void handlers swallow.
        _stopping.Cancel();
        return Task.CompletedTask;
    }

    // ---- detector events (main thread) ------------------------------------

    private async void OnCallStarted(object? sender, DetectedCall call)
    {
        // An async void handler has no caller to observe exceptions, so every failure must be
        // caught here rather than escape onto the event thread.
        try
        {
            await SerializeAsync(() => HandleStartedAsync(call)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            // The service stopped mid-transition — nothing left to report.
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "OnCallStarted handler failed");
        }
    }

    private async void OnCallEnded(object? sender, DetectedCall call)
    {
        // Same handling as OnCallStarted: cancellation during shutdown is silent, and any other
        // failure is only logged.
        try
        {
            await SerializeAsync(() => HandleEndedAsync(call)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            // The service stopped mid-transition — nothing left to report.
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "OnCallEnded handler failed");
        }
    }

    /// <summary>
    /// Runs one handler under the transition gate, unless the service is stopping.
    /// </summary>
    private async Task SerializeAsync(Func<Task> action)
    {
        // Throws OperationCanceledException once stopping is requested, so no handler starts after
        // StopAsync.
        await _transitions.WaitAsync(_stopping.Token).ConfigureAwait(false);
        try
        {
            // Cancellation can arrive between getting the semaphore and this point; this check
            // keeps the action from running then, and finally still releases.
            if (_stopping.IsCancellationRequested)
            {
                return;
            }
            await action().ConfigureAwait(false);
        }
        finally
        {
            _transitions.Release();
        }
    }

    /// <summary>True while <paramref name="call"/> is still the detector's current one.</summary>
    private bool IsCurrentCall(DetectedCall call) =>
        _detector.CurrentCall is { } current && SameCall(call, current);

    /// <summary>
    /// Waits for the recording gate while <paramref name="stillRelevant"/> keeps holding.
    /// <see langword="true"/> means the gate was claimed; <see langword="false"/> means the
    /// wait stopped being relevant or the service is stopping.
    /// </summary>
    private async Task<bool> ClaimGateAsync(Func<bool> stillRelevant)
    {
        // Polls every 250 ms; for example, if another action holds the gate for 1 s, about four
        // tries pass, and the loop quits as soon as the call disappears.
        while (!_stopping.IsCancellationRequested && stillRelevant())
        {
            if (_gate.TryClaim())
            {
                return true;
            }
            // Throws on stop instead of returning false, so callers see
            // OperationCanceledException.
            await Task.Delay(250, _stopping.Token).ConfigureAwait(false);
        }
        return false;
    }

    // A user stop while a call is running pauses the automatic behaviour until that call ends.
    private void OnCoordinatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every other property change is ignored, so _lastMode only follows State updates.
        if (e.PropertyName != nameof(IMeetingCoordinator.State))
        {
            return;
        }
        CoordinatorState state = _meeting.State;
        // Reading and swapping _lastMode at once gives the previous mode needed to spot an edge
        // (Idle to Recording, Recording or Stopping to Idle).
        CoordinatorMode previous = _lastMode;
        _lastMode = state.Mode;
        if (state.Mode == CoordinatorMode.Recording)
        {
            if (previous != CoordinatorMode.Recording)
            {
                // Runs only on the edge into Recording, so repeated Recording notifications do not
                // re-mark the start instant.
                NoteRecordingStarted(state);
            }
            return;
        }
        // Only the end of a recording counts, not any other transition to Idle.
        bool recordingEnded = state.Mode == CoordinatorMode.Idle
            && previous is CoordinatorMode.Recording or CoordinatorMode.Stopping;
        // A recording that ends with no call running, or the recorder's own CallEnded stop, never
        // sets the pause flag.
        if (recordingEnded && _detector.CurrentCall is not null
            && !_autoStopInProgress && IsUsersStop(state.StopReason))
        {
            // Read in HandleStartedAsync and the wake path, and cleared by HandleEndedAsync for
            // the same call.
            Interlocked.Exchange(ref _userStoppedThisSession, 1);
            _log.LogInformation("CallDetectionAutoRecorder: user stopped recording mid-call; "
                + "auto-record paused for this session");
        }
    }

    /// <summary>
    /// Whether a stop reason counts as the user's own stop (or the app's shutdown).
    /// A missing reason counts too.
    /// </summary>
    internal static bool IsUsersStop(RecordingStopReason? reason) =>
        reason is null
            or RecordingStopReason.UserRequested
            or RecordingStopReason.PromptAccepted
            or RecordingStopReason.AppExit;

    /// <summary>
    /// Marks a recording that just started as the call's own when it was started
    /// automatically or from the prompt toast of the current call; any other start clears
    /// the mark.
    /// </summary>
    private void NoteRecordingStarted(CoordinatorState state)
    {
        lock (_sessionLock)
        {
            // Automatic starts are always taken as the call's own, with no check of which call is
            // current.
            if (state.StartSource == RecordingStartSource.Automatic)
            {
                _callRecordingStartedAt = state.StartedAt;
                return;
            }
            var currentCall = _detector.CurrentCall;
            // A prompt-started recording counts only when the prompt was for the call that is
            // still current; a start from an old prompt clears the mark.
            if (state.StartSource == RecordingStartSource.CallPrompt
                && _promptedCall is { } prompted && currentCall is not null
                && SameCall(prompted, currentCall))
            {
                _callRecordingStartedAt = state.StartedAt;
                _log.LogInformation("CallDetectionAutoRecorder: recording of {App} started from the prompt "
                    + "— auto-stop applies", currentCall.AppName);
                return;
            }
            // Started by hand: not the call's own recording.
            _callRecordingStartedAt = null;
        }
    }

    /// <summary>
    /// A call is identified by kind, process id, app name and meeting key, where a null key and an
    /// empty one match.
    /// </summary>
    private static bool SameCall(DetectedCall a, DetectedCall b) =>
        a.Kind == b.Kind && a.Pid == b.Pid
        && string.Equals(a.AppName, b.AppName, StringComparison.Ordinal)
        && string.Equals(a.MeetingKey ?? "", b.MeetingKey ?? "", StringComparison.Ordinal);

    /// <summary>
    /// Whether the running recording is the one marked as the call's own — only that one
    /// is stopped when the call ends.
    /// </summary>
    private bool RecordingBelongsToCall()
    {
        // Returns false as soon as nothing is recording, so a stale start instant never counts on
        // its own.
        CoordinatorState state = _meeting.State;
        if (state.Mode != CoordinatorMode.Recording)
        {
            return false;
        }
        lock (_sessionLock)
        {
            // The start instant works as the recording's identity; a later recording has a
            // different StartedAt and therefore does not match.
            return _callRecordingStartedAt is { } startedAt && startedAt == state.StartedAt;
        }
    }

    /// <summary>
    /// Starts a recording under the recording gate if auto-record is on; otherwise shows
    /// the prompt toast for the call.
    /// </summary>
    private async Task HandleStartedAsync(DetectedCall call)
    {
        // Handlers are serialized, so by the time this runs the call may already have ended or
        // been replaced.
        if (!IsCurrentCall(call))
        {
            // The call vanished while this handler waited at the gate.
            return;
        }

        if (!_settings.Current.AutoDetectMeetings)
        {
            _log.LogDebug("CallDetectionAutoRecorder: auto-detect disabled, ignoring CallStarted");
            return;
        }

        if (Volatile.Read(ref _userStoppedThisSession) == 1)
        {
            _log.LogDebug("CallDetectionAutoRecorder: auto-record skipped (user stopped this session)");
            return;
        }

        // A recording already running, whatever started it, suppresses both auto-start and the
        // prompt.
        if (_meeting.State.Mode == CoordinatorMode.Recording)
        {
            _log.LogDebug("CallDetectionAutoRecorder: already recording, ignoring CallStarted");
            return;
        }

        // Tracked before the token await, so a CallEnded for this call arriving later matches it
        // in HandleEndedAsync.
        _sessionCall = call;

        string? token;
        try
        {
            // Cancelled by the service stopping; the resulting exception reaches the outer handler
            // and is swallowed there.
            token = await _tokens.GetDeviceTokenAsync(_stopping.Token).ConfigureAwait(false);
        }
        catch (CredentialStoreUnavailableException ex)
        {
            _log.LogWarning(ex, "CallDetectionAutoRecorder: credentials are temporarily unreadable");
            await RecordingStartFailure.ReportAsync(_meeting, _toast, ex, _failures).ConfigureAwait(false);
            return;
        }
        // The token fetch is an await, so the call is checked again before acting on it.
        if (!IsCurrentCall(call))
        {
            return;
        }
        if (string.IsNullOrEmpty(token))
        {
            await _toast.ShowInteractiveAsync(ToastTemplates.SetupRequired()).ConfigureAwait(false);
            return;
        }

        // Auto-record on: claim the gate, start, and toast. Off: prompt once per call.
        if (_settings.Current.AutoRecordEnabled)
        {
            if (!await ClaimGateAsync(() => IsCurrentCall(call)).ConfigureAwait(false))
            {
                return;
            }
            if (!await StartCallRecordingAsync(call).ConfigureAwait(false))
            {
                return; // StartRecordingAsync reports failure itself
            }
            await _toast.ShowAsync(ToastTemplates.RecordingStarted(call.AppName)).ConfigureAwait(false);
            _log.LogInformation("CallDetectionAutoRecorder: auto-record triggered for {App}", call.AppName);
        }
        else
        {
            // No toast when the call already ended by the time this toast would show.
            if (_detector.CurrentCall is null)
            {
                _log.LogInformation(
                    "CallDetectionAutoRecorder: call already ended, no prompt for {App}", call.AppName);
                return;
            }
            // One prompt per call — a second CallStarted for the same call does not pop a
            // second toast.
            lock (_sessionLock)
            {
                // The check and the assignment share one lock acquisition, so two handlers cannot
                // both pass the check and show two prompts.
                if (_promptedCall is { } prompted && SameCall(prompted, call))
                {
                    return;
                }
                _promptedCall = call;
            }
            await _toast.ShowInteractiveAsync(ToastTemplates.SpontaneousCall(
                call.AppName, call.Kind.ToString(), call.Pid, call.DetectedAt)).ConfigureAwait(false);
            _log.LogInformation("CallDetectionAutoRecorder: spontaneous call toast for {App}", call.AppName);
        }
    }

    /// <summary>
    /// Starts the call's own recording, gated on the detector still showing the call.
    /// </summary>
    /// <returns>
    /// Whether the call's own recording is running. <see langword="false"/> means the call
    /// went away, or the start failed (the failure is reported here).
    /// </returns>
    private async Task<bool> StartCallRecordingAsync(DetectedCall call)
    {
        // Covers callers that reach this point with no wait loop in between, such as the wake
        // path.
        if (!IsCurrentCall(call) || _stopping.IsCancellationRequested)
        {
            return false;
        }
        try
        {
            // CancellationToken.None on purpose: the start is not cancelled with the service stopping.
            await _meeting.StartRecordingAsync(RecordingStartSource.Automatic, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "CallDetectionAutoRecorder: auto-record failed for {App}", call.AppName);
            await RecordingStartFailure.ReportAsync(_meeting, _toast, ex, _failures).ConfigureAwait(false);
            return false;
        }
        // A start that returned without a running recording counts as a failure.
        CoordinatorState result = _meeting.State;
        // Reads the coordinator state again after the await, because the start call returning does
        // not by itself prove a recording is running.
        if (result.Mode != CoordinatorMode.Recording)
        {
            _log.LogWarning("CallDetectionAutoRecorder: start returned but no recording is running, "
                            + "no toast for {App}", call.AppName);
            await RecordingStartFailure.ReportAsync(_meeting, _toast, null, _failures).ConfigureAwait(false);
            return false;
        }
        // Marks exactly the recording of this start as the call's own.
        lock (_sessionLock)
        {
            // Also set by NoteRecordingStarted via PropertyChanged; both take the same StartedAt,
            // so the mark agrees either way.
            _callRecordingStartedAt = result.StartedAt;
        }
        return true;
    }

    /// <summary>
    /// A null endedCall is treated as the end of whatever call is tracked.
    /// </summary>
    private async Task HandleEndedAsync(DetectedCall? endedCall)
    {
        // An end reported for a call other than the tracked one changes nothing.
        if (endedCall is not null && _sessionCall is { } trackedForReset
            && !SameCall(endedCall, trackedForReset))
        {
            return;
        }
        // Cleared before the settings check, so the markers reset even with detection turned off.
        _sessionCall = null;

        // The by-hand-stop marker lasts exactly one call: the call's end clears it.
        bool userStopped = Interlocked.Exchange(ref _userStoppedThisSession, 0) == 1;
        // Clearing the prompt marker lets the next call with the same identity be prompted again.
        lock (_sessionLock)
        {
            _promptedCall = null;
        }

        if (!_settings.Current.AutoDetectMeetings)
        {
            _log.LogDebug("CallDetectionAutoRecorder: auto-detect disabled, ignoring CallEnded");
            return;
        }

        // After a user stop the recording has already ended by hand, so there is nothing to
        // auto-stop.
        if (userStopped)
        {
            return;
        }

        // Auto-stop off, or nothing recording: the call end only resets the markers above.
        if (!_settings.Current.AutoStopEnabled || _meeting.State.Mode != CoordinatorMode.Recording)
        {
            return;
        }
        // A by-hand recording keeps running; the toast tells the user it was deliberately left on.
        if (!RecordingBelongsToCall())
        {
            _log.LogInformation("CallDetectionAutoRecorder: call ended, the recording was started by hand "
                + "— not stopped");
            await _toast.ShowAsync(ToastTemplates.CallEndedRecordingContinues()).ConfigureAwait(false);
            return;
        }
        // Keeps waiting only while this same recording is still running; if the user stops it
        // first, the wait ends with nothing to do.
        if (!await ClaimGateAsync(() => _meeting.State.Mode == CoordinatorMode.Recording
                && RecordingBelongsToCall()).ConfigureAwait(false))
        {
            return;
        }
        // Set before the stop so OnCoordinatorPropertyChanged, which fires during the stop, does
        // not count it as a user stop; finally clears it even if the stop throws.
        _autoStopInProgress = true;
        try
        {
            // CancellationToken.None on purpose — an automatic stop runs to completion even
            // as the service stops.
            await _meeting.StopRecordingAsync(RecordingStopReason.CallEnded, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _autoStopInProgress = false;
        }
        // The recording is gone — the session marking dies with it.
        lock (_sessionLock)
        {
            // Cleared only after the stop returns normally; if the stop throws, the mark stays,
            // but RecordingBelongsToCall returns false once nothing is recording.
            _callRecordingStartedAt = null;
        }
        _log.LogInformation("CallDetectionAutoRecorder: auto-stop triggered after call ended");
        await _toast.ShowAsync(ToastTemplates.RecordingStoppedAfterCall()).ConfigureAwait(false);
    }

    /// <summary>
    /// The wake continuation entry: decides how to go on with a call that is still running
    /// after a sleep. Runs under the transition gate, with its own cancellation linked in.
    /// <see langword="true"/> means this object handled the wake; <see langword="false"/>
    /// means the plain sleep notice should go out instead.
    /// </summary>
    internal async Task<bool> TryContinueAfterSleepAsync(CancellationToken cancellationToken)
    {
        // Linking the caller's token with _stopping lets either a wake-side cancel or the service
        // stopping abort the wait and the token fetch.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _stopping.Token);
        // Waits behind any detector handler already running, so the wake sees settled state.
        await _transitions.WaitAsync(linkedCts.Token).ConfigureAwait(false);
        try
        {
            return await ContinueAfterSleepCoreAsync(linkedCts.Token).ConfigureAwait(false);
        }
        finally
        {
            _transitions.Release();
        }
    }

    private async Task<bool> ContinueAfterSleepCoreAsync(CancellationToken cancellationToken)
    {
        // Same gate as StartAsync; returning false hands the wake to the plain notice.
        if (!InteractiveInstancePolicy.AllowBackgroundCapture)
        {
            return false;
        }
        RalsavexSettings settings = _settings.Current;
        if (!settings.AutoDetectMeetings)
        {
            return false; // the plain notice fits the setting that is off
        }
        DetectedCall? call = _detector.CurrentCall;
        bool recording = _meeting.State.Mode == CoordinatorMode.Recording;
        string? token;
        try
        {
            // The token is only needed when a recording could start; otherwise it stays null, and
            // Decide never reaches canRecord because it returns Nothing or Inform first.
            token = (call is not null && !recording)
                ? await _tokens.GetDeviceTokenAsync(cancellationToken).ConfigureAwait(false)
                : null;
        }
        catch (CredentialStoreUnavailableException ex)
        {
            await RecordingStartFailure.ReportAsync(_meeting, _toast, ex, _failures).ConfigureAwait(false);
            // Returning true here suppresses the plain notice, because the failure toast already
            // informs the user.
            return true; // the failure toast is the one the wake owed
        }
        if (call is not null && !IsCurrentCall(call))
        {
            // The call ended while the recorder waited behind the gate.
            return false;
        }

        // Tracks the post-wake call, or clears tracking when there is none, so the next CallEnded
        // is matched against it.
        _sessionCall = call;
        // Folding the user-stop flag into autoRecordEnabled turns a would-be resume into an offer
        // while the pause lasts.
        SleepWakeAction action = SleepWakeDecision.Decide(
            call is not null,
            settings.AutoRecordEnabled && Volatile.Read(ref _userStoppedThisSession) == 0,
            recording,
            !string.IsNullOrEmpty(token));
        _log.LogInformation(
            "CallDetectionAutoRecorder: wake after a sleep stop — {Action} (call: {App})",
            action, call?.AppName ?? "none");

        // A running recording needs no notice, so the wake counts as handled.
        if (action == SleepWakeAction.Nothing)
        {
            return true;
        }
        // Inform and Blocked fall back to the plain notice; the null check also lets the compiler
        // treat call as non-null below.
        if (call is null || action is SleepWakeAction.Inform or SleepWakeAction.Blocked)
        {
            return false;
        }

        if (action == SleepWakeAction.ResumeRecording)
        {
            // A single TryClaim with no wait; if the gate is busy, the wake falls back to the
            // plain notice.
            if (_gate.TryClaim()
                && await StartCallRecordingAsync(call).ConfigureAwait(false))
            {
                await _toast.ShowAsync(ToastTemplates.RecordingResumedAfterSleep(call.AppName)).ConfigureAwait(false);
                return true;
            }
            return false;
        }

        // Auto-record off: ask whether to record the call that continues after the sleep.
        // The prompt marker is set under the same lock its reads are taken under.
        lock (_sessionLock)
        {
            // Set so that a recording started from this toast counts as the call's own in
            // NoteRecordingStarted.
            _promptedCall = call;
        }
        // Uses the current time rather than call.DetectedAt, since this prompt is about the call
        // continuing after the wake.
        await _toast.ShowInteractiveAsync(ToastTemplates.CallContinuesAfterSleep(
            call.AppName, call.Kind.ToString(), call.Pid, _clock.UtcNow)).ConfigureAwait(false);
        return true;
    }
}

/// <summary>Outcomes of the decision taken after a wake from sleep.</summary>
public enum SleepWakeAction
{
    /// <summary>
    /// The order of checks in Decide gives this case top priority.
    /// </summary>
    Nothing,           // a recording is already running
    Inform,            // no call — the plain information notice
    OfferRecord,       // call still there, auto-record off — ask whether to record
    Blocked,           // call there, token unreadable or missing
    ResumeRecording,   // call there, auto-record on — start the call's own recording
}

/// <summary>
/// The wake's decision table — its own type so it can be tested on its own.
/// </summary>
public static class SleepWakeDecision
{
    /// <summary>
    /// How long the system is given to settle after a wake.
    /// </summary>
    public static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Checks run in priority order. For example, no recording, call active, token present,
    /// auto-record off gives OfferRecord; the same inputs with no token give Blocked before
    /// auto-record is checked.
    /// </summary>
    public static SleepWakeAction Decide(
        bool callActive, bool autoRecordEnabled, bool alreadyRecording, bool canRecord)
    {
        if (alreadyRecording)
        {
            return SleepWakeAction.Nothing;
        }
        if (!callActive)
        {
            return SleepWakeAction.Inform;
        }
        if (!canRecord)
        {
            return SleepWakeAction.Blocked;
        }
        if (!autoRecordEnabled)
        {
            return SleepWakeAction.OfferRecord;
        }
        return SleepWakeAction.ResumeRecording;
    }
}

/// <summary>
/// Hands the wake from sleep over to an attached handler
/// (<see cref="CallDetectionAutoRecorder"/>): <see langword="true"/> when the handler
/// took care of the wake, <see langword="false"/> when the plain notice should go out.
/// </summary>
/// <remarks>
/// Without an attached handler, or when the handler throws, the answer is
/// <see langword="false"/>.
/// </remarks>
public sealed class SleepWakeContinuation
{
    /// <summary>
    /// Read and written with Volatile and Interlocked; there is no lock, so attach and detach may
    /// race with TryContinueAsync.
    /// </summary>
    private Func<CancellationToken, Task<bool>>? _handler;

    /// <summary>Attaches the handler.</summary>
    public void Attach(Func<CancellationToken, Task<bool>> handler) => Volatile.Write(ref _handler, handler);

    /// <summary>Detaches the handler, but only if it is still the attached one.</summary>
    public void Detach(Func<CancellationToken, Task<bool>> handler) =>
        Interlocked.CompareExchange(ref _handler, null, handler);

    /// <summary>Runs the attached handler.</summary>
    /// <returns>
    /// <see langword="true"/> when the handler took care of the wake;
    /// <see langword="false"/> when no handler is attached, it declined, or it failed.
    /// </returns>
    public async Task<bool> TryContinueAsync(CancellationToken cancellationToken)
    {
        // One snapshot of the handler, so a concurrent Detach cannot null it between the check and
        // the call.
        Func<CancellationToken, Task<bool>>? handler = Volatile.Read(ref _handler);
        if (handler is null)
        {
            return false;
        }
        try
        {
            // Cancellation also lands in the catch below, so a cancelled continuation yields false
            // as well.
            return await handler(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logged through Serilog's static logger, because this class has no injected logger.
            Serilog.Log.Warning(ex, "Continuing a call after the wake failed — the plain sleep notice instead");
            return false;
        }
    }
}
