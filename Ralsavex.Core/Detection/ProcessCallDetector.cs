/*
 * Polls watched processes and their visible windows on a timer, turns a matching window into a
 * DetectedCall, and drives a state machine of Idle, InCall and Grace. Each Tick takes one process
 * snapshot and tries native clients before browsers. It asks the microphone probe only when no
 * call window is found. UpdateStateMachine decides under _stateLock and queues
 * CallStarted/CallEnded actions, which DispatchPendingEvents runs afterwards. A grace countdown on
 * a separate task ends the call unless a window or the microphone brings it back in time.
 */
using System.Runtime.InteropServices;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Detection {
    /// <summary>
    /// Poller of call windows and processes.
    /// CurrentCall is mutated only inside the state-machine lock; CallStarted / CallEnded
    /// are raised outside it, one after another, in the order they were queued.
    /// </summary>
    public sealed class ProcessCallDetector : ICallDetector, IHostedService, IDisposable {
        private readonly IWindowEnumerator _windows;
        private readonly IProcessSnapshotProvider _processes;
        private readonly ISettingsStore _settings;
        private readonly IClock _clock;
        private readonly CallDetectorOptions _options;
        private readonly ILogger<ProcessCallDetector> _log;
        private readonly IMicSessionProbe? _micProbe;

        /// <summary>
        /// Linked to the host token in StartAsync; Dispose detaches, cancels and disposes it.
        /// </summary>
        private CancellationTokenSource? _runCts;
        private Task? _runTask;
        /// <summary>
        /// Set only while a grace countdown runs; CancelGrace cancels, disposes and nulls it.
        /// </summary>
        private CancellationTokenSource? _graceCts;
        private readonly object _stateLock = new();
        /// <summary>
        /// Guarded by _stateLock; filled by the state machine and by the grace task, and drained
        /// only by DispatchPendingEvents.
        /// </summary>
        private readonly Queue<Action> _pendingEvents = new();
        /// <summary>
        /// Held for a whole drain, so handlers queued from the tick thread and from the grace task
        /// never run at the same time.
        /// </summary>
        private readonly object _dispatchLock = new();
        private CallDetectionState _state = CallDetectionState.Idle;
        /// <summary>
        /// Two detections are one call only when app name, PID and meeting key all match; record
        /// structs compare field by field.
        /// </summary>
        private record struct CallIdentity(string AppName, int Pid, string? Meeting);
        /// <summary>
        /// Identity of the call the countdown belongs to, used to spot a different app appearing
        /// during grace.
        /// </summary>
        private CallIdentity _graceIdentity;
        /// <summary>
        /// Set while a call stays InCall only because of the microphone, so the keep-alive message
        /// is logged once per such stretch.
        /// </summary>
        private bool _keptAliveByMicrophone;

        /// <summary>
        /// A missing meeting key becomes "", so two keyless detections with the same app and PID
        /// count as one call.
        /// </summary>
        private static CallIdentity IdentityOf(DetectedCall call)
            => new(call.AppName, call.Pid, call.MeetingKey ?? "");

        /// <summary>
        /// Null while Idle; in InCall and Grace it holds the latest detection, replaced on each
        /// tick by the fresh DetectedCall of the same call.
        /// </summary>
        public DetectedCall? CurrentCall { get; private set; } = null;

        public event EventHandler<DetectedCall>? CallStarted;
        public event EventHandler<DetectedCall>? CallEnded;

        public ProcessCallDetector(
            IWindowEnumerator windows,
            IProcessSnapshotProvider processes,
            ISettingsStore settings,
            IClock clock,
            CallDetectorOptions options,
            ILogger<ProcessCallDetector> log,
            IMicSessionProbe? micProbe = null) {
            _windows = windows;
            _processes = processes;
            _settings = settings;
            _clock = clock;
            _options = options;
            _log = log;
            _micProbe = micProbe; // null → детекция без проверки микрофона
        }

        public Task StartAsync(CancellationToken ct) {
            _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // CancellationToken.None lets the loop always start and handle cancellation itself.
            _runTask = Task.Run(() => RunLoopAsync(_runCts.Token), CancellationToken.None);
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken ct) {
            _runCts?.Cancel();
            if (_runTask is not null) {
                // Waits at most two seconds for the loop; a cancelled host token ends the wait at
                // once, and the loop is not awaited after that.
                await Task.WhenAny(_runTask, Task.Delay(2_000, ct)).ConfigureAwait(false);
            }
            // State is cleared without raising CallEnded, and any grace countdown is cancelled so
            // it cannot end a call later.
            lock (_stateLock) {
                CancelGrace();
                _state = CallDetectionState.Idle;
                CurrentCall = null;
            }
        }

        private async Task RunLoopAsync(CancellationToken ct) {
            // Cancellation during the startup delay exits before the first tick.
            try { await Task.Delay(_options.StartupDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            using var timer = new PeriodicTimer(_options.TickInterval);
            while (!ct.IsCancellationRequested) {
                // A failing tick is logged and the loop goes on to the next one.
                try { Tick(); }
                catch (Exception ex) { _log.LogWarning(ex, "Call detector tick failed"); }

                try {
                    // False means the timer was disposed; cancellation throws instead, and both
                    // end the loop.
                    if (!await timer.WaitForNextTickAsync(ct).ConfigureAwait(false)) break;
                }
                catch (OperationCanceledException) { break; }
            }
        }

        internal void Tick() {
            DetectedCall? call;
            IReadOnlyList<ProcessSnapshot> procs;

            var s = _settings.Current;
            // Авто-детекция выключена или ни одно приложение не наблюдается — окна не сканируем,
            // а идущий созвон завершаем.
            if (!s.AutoDetectMeetings || !CallWindowPrivacy.AnyWatched(s)) {
                lock (_stateLock) {
                    CancelGrace();
                    _state = CallDetectionState.Idle;
                    var ended = CurrentCall;
                    if (ended is not null) {
                        CurrentCall = null;
                        _pendingEvents.Enqueue(() => FireCallEnded(ended));
                    }
                }
                DispatchPendingEvents();
                return;
            }

            // Снимок процессов один раз; окна перечисляем только у наблюдаемых процессов.
            procs = _processes.Snapshot();
            var watchedPids = CallWindowPrivacy.WatchedPids(s, procs);

            IReadOnlyList<WindowInfo> wins;
            // With no watched process, window enumeration is skipped and both probes find nothing.
            if (watchedPids.Count == 0) {
                wins = [];
            }
            else {
                wins = _windows.EnumerateVisibleWindows(watchedPids);
            }

            // Native clients win over browsers when both show a call window in the same tick.
            call = ProbeNative(s, procs, wins) ?? ProbeBrowsers(s, procs, wins);
            // The probe is queried only when no window matched, so ticks with a visible call never
            // list audio sessions.
            var callHoldsMicrophone = call is null && CurrentCallHoldsMicrophone(procs);
            UpdateStateMachine(call, callHoldsMicrophone);
        }

        /// <summary>
        /// Держит ли программа текущего созвона микрофон. Окно созвона может пропасть, например
        /// при рестарте браузера, пока встреча продолжается; пока микрофон у программы созвона,
        /// созвон считается идущим. Без проверки или при ошибке — <c>false</c>, дальше обычный
        /// grace по заголовку окна.
        /// </summary>
        private bool CurrentCallHoldsMicrophone(IReadOnlyList<ProcessSnapshot> processes) {
            if (_micProbe is null) return false;

            DetectedCall? inCall;
            lock (_stateLock) {
                // Only a call in InCall or Grace can be kept alive; CurrentCall is read under the
                // lock and then checked outside it.
                inCall = _state is CallDetectionState.InCall or CallDetectionState.Grace ? CurrentCall : null;
            }
            if (inCall is null) return false;

            try {
                return CallMicrophone.IsHeldBy(inCall, processes, _micProbe.ProcessesCapturingMicrophone());
            }
            catch (Exception error) {
                // Не получилось определить наверняка — дальше обычный grace по заголовку окна.
                _log.LogDebug(error, "CallDetector: the microphone check failed");
                return false;
            }
        }

        /// <summary>
        /// Идёт ли захват микрофона в принципе, у какой угодно программы. Не известно наверняка —
        /// считаем, что идёт.
        /// </summary>
        private bool AnyProgramHoldsMicrophone() {
            // With no probe, or a failed probe, the answer is true, so the Teams check in
            // ProbeNative falls back to the title alone.
            if (_micProbe is null) return true;
            try {
                return _micProbe.ProcessesCapturingMicrophone().Count > 0;
            }
            catch (Exception error) {
                _log.LogDebug(error, "CallDetector: the microphone check failed");
                return true;
            }
        }

        internal DetectedCall? ProbeNative(RalsavexSettings s, IReadOnlyList<ProcessSnapshot> procs, IReadOnlyList<WindowInfo> wins) {
            // Catalog order decides which app wins; the first matching window of the first watched
            // app is returned.
            foreach (var app in CallKeywordCatalog.Native) {
                if (!IsWatched(app.Kind, s)) continue;

                var pids = procs.Where(p => app.ProcessNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                                .Select(p => p.Pid).ToHashSet();
                if (pids.Count == 0) continue;

                foreach (var w in wins) {
                    if (!pids.Contains(w.Pid)) continue;
                    if (IsPrejoin(w.Title)) continue;
                    // An app's own MatchesTitle delegate, when present, replaces the keyword
                    // search.
                    var matches = app.MatchesTitle?.Invoke(w.Title) ?? ContainsAny(w.Title, app.ActiveKeywords);
                    if (matches) {
                        if (app.Kind == CallAppKind.MicrosoftTeams && !AnyProgramHoldsMicrophone()) {
                            // У Teams в одном процессе лежат и чаты, и созвоны, заголовок окна у
                            // чата почти как у созвона: без микрофона такое окно — не созвон.
                            _log.LogDebug("CallDetector: a Teams window looks like a meeting, but no program holds a microphone — not a call");
                            continue;
                        }
                        return new DetectedCall(
                            Kind: app.Kind,
                            AppName: app.DisplayName,
                            Title: w.Title,
                            Pid: w.Pid,
                            DetectedAtUtc: _clock.UtcNow,
                            ViaBrowser: false,
                            MeetingKey: MeetingTitleIdentity.Extract(app.Kind, w.Title));
                    }
                }
            }
            return null;
        }

        internal DetectedCall? ProbeBrowsers(RalsavexSettings s, IReadOnlyList<ProcessSnapshot> procs, IReadOnlyList<WindowInfo> wins) {
            // Only windows whose PID belongs to a process with a known browser name are
            // considered.
            var browserPids = procs
                .Where(p => CallKeywordCatalog.BrowserProcessNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                .Select(p => p.Pid).ToHashSet();
            if (browserPids.Count == 0) return null;

            foreach (var w in wins) {
                if (!browserPids.Contains(w.Pid)) continue;
                if (IsPrejoin(w.Title)) continue;

                // For each browser window the first watched browser app whose Matches accepts the
                // title wins, so catalog order settles titles that fit two apps.
                foreach (var app in CallKeywordCatalog.BrowserApps) {
                    if (!IsWatched(app.Kind, s)) continue;
                    if (!app.Matches(w.Title)) continue;
                    return new DetectedCall(
                        Kind: app.Kind,
                        AppName: app.DisplayName,
                        Title: w.Title,
                        Pid: w.Pid,
                        DetectedAtUtc: _clock.UtcNow,
                        ViaBrowser: true,
                        MeetingKey: app.ExtractMeetingKey(w.Title));
                }
            }
            return null;
        }

        /// <summary>
        /// Overload without the microphone flag; it behaves as if the call does not hold the
        /// microphone.
        /// </summary>
        internal void UpdateStateMachine(DetectedCall? current) => UpdateStateMachine(current, callHoldsMicrophone: false);

        internal void UpdateStateMachine(DetectedCall? current, bool callHoldsMicrophone) {
            lock (_stateLock) {
                // Decisions and queuing happen together under one lock, so the queued events
                // follow the order of state changes.
                UpdateStateMachineLocked(current, callHoldsMicrophone, _pendingEvents);
            }

            // Invocation and event completion stay serialized; the state lock is not
            // held while a consumer reacts, so handlers may call back into the detector.
            DispatchPendingEvents();
        }

        private void DispatchPendingEvents() {
            lock (_dispatchLock) {
                while (true) {
                    Action action;
                    lock (_stateLock) {
                        // The state lock is taken only to dequeue, so a handler can read the
                        // detector or drive a new update; lock re-entry on the same thread lets
                        // such an update drain the queue from inside the handler.
                        if (_pendingEvents.Count == 0) return;
                        action = _pendingEvents.Dequeue();
                    }

                    // The action runs outside _stateLock but inside _dispatchLock, so events keep
                    // their queued order.
                    action();
                }
            }
        }

        /// <summary>
        /// A visible window starts or refreshes a call. No window while the microphone is held
        /// keeps the call InCall. No window otherwise moves InCall to Grace and starts a countdown,
        /// while Idle and an already running Grace are left as they are.
        /// </summary>
        private void UpdateStateMachineLocked(DetectedCall? current, bool callHoldsMicrophone, Queue<Action> events) { // требует взятия _stateLock
            if (current is not null) {
                // A visible window always ends a microphone keep-alive stretch.
                _keptAliveByMicrophone = false;
                var currentIdentity = IdentityOf(current);
                // Mid-grace cross-app transition: end the in-flight call, then start the new one,
                // so that neither the old call's end nor the new call's start is lost.
                if (_state == CallDetectionState.Grace && currentIdentity.AppName != _graceIdentity.AppName) {
                    var endedDuringTransition = CurrentCall;
                    CancelGrace();
                    _state = CallDetectionState.Idle;
                    CurrentCall = null;
                    _log.LogInformation(
                        "CallDetector: call ended (cross-app transition during grace)");
                    var ended = endedDuringTransition;
                    events.Enqueue(() => FireCallEnded(ended));
                    CurrentCall = current;
                    _state = CallDetectionState.InCall;
                    _log.LogInformation(
                        "CallDetector: detected {App} (pid {Pid}, viaBrowser={Browser})",
                        current.AppName, current.Pid, current.ViaBrowser);
                    var started = current;
                    events.Enqueue(() => FireCallStarted(started));
                    return;
                }

                CancelGrace();
                // An identical identity is a continuation: no event fires, only the stored
                // detection and state are refreshed, which also ends a Grace for the same call. A
                // changed PID or meeting key of the same app counts as a new call and queues only
                // CallStarted.
                var isNewCall = CurrentCall is null || IdentityOf(CurrentCall) != currentIdentity;
                if (isNewCall) {
                    var previous = CurrentCall;
                    if (previous is not null && previous.AppName != current.AppName) {
                        events.Enqueue(() => FireCallEnded(previous));
                    }
                    CurrentCall = current;
                    _state = CallDetectionState.InCall;
                    _log.LogInformation(
                        "CallDetector: detected {App} (pid {Pid}, viaBrowser={Browser})",
                        current.AppName, current.Pid, current.ViaBrowser);
                    var started = current;
                    events.Enqueue(() => FireCallStarted(started));
                }
                else {
                    CurrentCall = current;
                    _state = CallDetectionState.InCall;
                }
                return;
            }

            if (callHoldsMicrophone && CurrentCall is not null
                && _state is CallDetectionState.InCall or CallDetectionState.Grace) {
                // Микрофон всё ещё у созвона — пропало только окно: так ведёт себя
                // перезагрузка браузера. Состояние «созвон идёт» продолжается,
                // новый обратный отсчёт не запускается.
                if (_state == CallDetectionState.Grace) CancelGrace();
                _state = CallDetectionState.InCall;
                if (!_keptAliveByMicrophone) {
                    _keptAliveByMicrophone = true;
                    _log.LogInformation(
                        "CallDetector: {App} has no call window now but holds the microphone — the call goes on",
                        CurrentCall.AppName);
                }
                return;
            }
            _keptAliveByMicrophone = false;

            // Only InCall starts a countdown; a running Grace keeps its own timer, and Idle with
            // nothing found stays Idle.
            if (_state == CallDetectionState.InCall) {
                _state = CallDetectionState.Grace;
                _graceIdentity = CurrentCall is null ? default : IdentityOf(CurrentCall);
                _graceCts = new CancellationTokenSource();
                // The token, delay function and period are copied into locals, so the task uses
                // this countdown's values even after a new one replaces _graceCts.
                var token = _graceCts.Token;
                var graceDelay = _options.GraceDelayFactory;
                var gracePeriod = CurrentCall?.ViaBrowser == true ? _options.BrowserGracePeriod : _options.GracePeriod;
                // Detached fire-and-forget — grace timer cannot block downstream consumers.
                _ = Task.Run(async () => {
                    try {
                        await graceDelay(gracePeriod, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) {
                        // Cancellation by CancelGrace ends the countdown silently.
                        return;
                    }

                    lock (_stateLock) {
                        // Checked again under the lock, because a window may return and cancel
                        // grace after the wait finished but before the lock was taken.
                        if (token.IsCancellationRequested) return;
                        if (_state != CallDetectionState.Grace) return;
                        _state = CallDetectionState.Idle;
                        DetectedCall? ended = CurrentCall;
                        CurrentCall = null;

                        // CallEnded is queued and dispatched from this task, so these handlers run
                        // on a thread-pool thread rather than the tick thread.
                        _pendingEvents.Enqueue(() => FireCallEnded(ended));
                    }

                    _log.LogInformation("CallDetector: call ended after grace");
                    DispatchPendingEvents();
                }, token);
            }
        }

        /// <summary>
        /// One subscriber's failure must neither block the others nor corrupt the state machine.
        /// </summary>
        private void FireCallStarted(DetectedCall call) {
            // GetInvocationList takes a snapshot, so subscribing or unsubscribing during dispatch
            // does not change this round.
            foreach (var handler in CallStarted?.GetInvocationList().OfType<EventHandler<DetectedCall>>()
                     ?? Array.Empty<EventHandler<DetectedCall>>()) {
                try { handler(this, call); }
                catch (Exception ex) { _log.LogError(ex, "CallStarted subscriber threw"); }
            }
        }

        private void FireCallEnded(DetectedCall call) {
            foreach (var handler in CallEnded?.GetInvocationList().OfType<EventHandler<DetectedCall>>()
                     ?? Array.Empty<EventHandler<DetectedCall>>()) {
                try { handler(this, call); }
                catch (Exception ex) { _log.LogError(ex, "CallEnded subscriber threw"); }
            }
        }

        /// <summary>
        /// Callers hold _stateLock, except Dispose; exceptions from cancelling or disposing are
        /// swallowed, and the field is always cleared.
        /// </summary>
        private void CancelGrace() { try { _graceCts?.Cancel(); _graceCts?.Dispose(); } catch { /* host shutdown */ } _graceCts = null; }

        /// <summary>
        /// Unknown kinds count as not watched, so they are never reported.
        /// </summary>
        internal static bool IsWatched(CallAppKind kind, RalsavexSettings s) => kind switch {
            CallAppKind.Zoom => s.WatchZoom,
            CallAppKind.MicrosoftTeams => s.WatchTeams,
            CallAppKind.Telemost => s.WatchTelemost,
            CallAppKind.GoogleMeet => s.WatchMeet,
            CallAppKind.Discord => s.WatchDiscord,
            _ => false
        };

        /// <summary>
        /// A prejoin keyword anywhere in a window title, in any letter case, makes both probes skip
        /// that window.
        /// </summary>
        private static bool IsPrejoin(string title) => CallKeywordCatalog.PrejoinKeywords.Any(k => title.Contains(k, StringComparison.OrdinalIgnoreCase));
        private static bool ContainsAny(string title, IReadOnlyList<string> kws) => kws.Any(k => title.Contains(k, StringComparison.OrdinalIgnoreCase));

        public void Dispose() {
            // Detach first so a callback cannot resurrect a run-loop torn down mid-flight,
            // and tolerate Dispose racing StopAsync / a still-running tick.
            var cts = _runCts;
            _runCts = null;
            try { cts?.Cancel(); }
            catch (ObjectDisposedException) { }
            // Disposed after Cancel; a loop still waiting sees the cancellation and exits.
            cts?.Dispose();
            CancelGrace();
        }
    }
}
