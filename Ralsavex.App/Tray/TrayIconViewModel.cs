/*
 * Keeps the tray icon's state in step with the meeting coordinator, the processing queue, the
 * stored pairing token, server status, hotkeys and local model availability. Each source raises an
 * event. Its handler moves onto the UI dispatcher and calls Refresh, which snapshots every source
 * and builds a TrayIconState through TrayIconStatusFormatter. Refresh then layers overrides on top
 * and raises StateChanged only when the result differs from the last one. Pairing and
 * model-availability reads run asynchronously and carry generation counters, so only the newest
 * result is applied. While recording, a one-second timer keeps re-running Refresh so the elapsed
 * time advances.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.App.HotKey;
using Ralsavex.App.Onboarding;
using Ralsavex.Core.App;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Onboarding;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Transcription;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Tray;

public sealed class TrayIconViewModel : IDisposable
{
    private readonly IMeetingCoordinator _coordinator;
    private readonly IProcessingQueue _queue;
    private readonly IDeviceTokenStore _tokens;
    private readonly IUiDispatcher _dispatcher;
    private readonly IPairingStateNotifier? _pairedNotifier;
    private readonly IServerEndpointProvider? _endpoint;
    /// <summary>
    /// Bumped by every pairing event, every hydration and Dispose. A queued pairing result is
    /// applied only if it still holds the latest value, so an older read never overwrites a newer
    /// one.
    /// </summary>
    private long _pairingGeneration;
    /// <summary>
    /// 0 while live and 1 after Dispose. It is set once through Interlocked.Exchange and checked
    /// before any state is written.
    /// </summary>
    private int _disposed;
    private readonly ILogger<TrayIconViewModel> _log;
    private readonly IServerStatusFeed? _serverStatus;
    private readonly IHotKeyRebinder? _hotkeys;
    private readonly Func<bool> _otherBuildHoldsInteraction;
    private readonly IPairingMethodSource? _pairingMethod;
    private readonly IRecognitionRouter? _router;
    private TrayIconState _current;
    /// <summary>
    /// Written on the dispatcher but read through IsPaired from any thread, hence volatile.
    /// </summary>
    private volatile bool _isPaired;
    /// <summary>
    /// True when the last token read failed. Refresh then shows the credential-store warning in
    /// place of the normal pairing status.
    /// </summary>
    private volatile bool _credentialUnavailable;
    /// <summary>
    /// Same latest-wins counter as _pairingGeneration, used for model-availability snapshots.
    /// </summary>
    private int _modelGeneration;
    private bool _nothingToRecognise;
    private PeriodicTimer? _recordingTimer;
    private CancellationTokenSource? _timerCts;
    /// <summary>
    /// Guards _recordingTimer and _timerCts. The timer starts on the dispatcher, but
    /// StopRecordingTimer can also run from Dispose on another thread.
    /// </summary>
    private readonly object _timerLock = new();

    private void OnServerStatusChanged(object? sender, EventArgs e)
    {
        _ = RefreshModelAvailabilityAsync();
    }

    private void OnHotkeysChanged(object? sender, object? e)
    {
        // Копия хоткея могла измениться (переназначен / снова занят) —
        // пересобираем меню, чтобы жест в строке дела был актуальным.
        _ = _dispatcher.InvokeAsync(Refresh);
    }

    public TrayIconState Current => _current;
    public bool IsPaired => _isPaired;

    public event EventHandler<TrayIconState>? StateChanged;

    public TrayIconViewModel(
        IMeetingCoordinator coordinator,
        IProcessingQueue queue,
        IDeviceTokenStore tokens,
        IUiDispatcher dispatcher,
        ILogger<TrayIconViewModel> log,
        IPairingStateNotifier? pairedNotifier = null,
        IPairingMethodSource? pairingMethod = null,
        IRecognitionRouter? router = null,
        IServerStatusFeed? serverStatus = null,
        IHotKeyRebinder? hotkeys = null,
        IServerEndpointProvider? endpoint = null,
        Func<bool>? otherBuildHoldsInteraction = null)
    {
        // Ресивер «другая сборка держит микрофон» — тот же, что у окна и оболочки;
        // по умолчанию статическая политика (как pairingMethod ?? no-op по умолчанию).
        _otherBuildHoldsInteraction = otherBuildHoldsInteraction ??
            (() => InteractiveInstancePolicy.OtherBuildHoldsInteraction);
        _hotkeys = hotkeys;
        if (_hotkeys is not null)
        {
            _hotkeys.HotkeyChanged += OnHotkeysChanged;
            _hotkeys.PauseHotkeyChanged += OnHotkeysChanged;
            _hotkeys.RegistrationChanged += OnHotkeysChanged;
        }

        _serverStatus = serverStatus;
        if (_serverStatus is not null)
        {
            _serverStatus.Changed += OnServerStatusChanged;
        }

        _pairingMethod = pairingMethod;
        _router = router;
        _coordinator = coordinator;
        _queue = queue;
        _tokens = tokens;
        _endpoint = endpoint;
        _dispatcher = dispatcher;
        _pairedNotifier = pairedNotifier;
        _log = log;
        // Initial state is unpaired, idle, with nothing pending. It stays until HydrateAsync or
        // some event leads to a Refresh.
        _current = TrayIconStatusFormatter.Format(
            isPaired: false,
            coordinatorState: CoordinatorState.Idle(),
            pendingTasks: 0,
            recordingDuration: TimeSpan.Zero,
            isPaused: false,
            pairingMethod: PairingMethod.None,
            serverUnreachable: false,
            serverRequiresPairing: false,
            nothingToRecognise: false,
            canRetryStop: false,
            idleHeader: AppConstants.Profile.MenuHeader);

        _coordinator.PropertyChanged += OnCoordinatorPropertyChanged;
        _queue.PendingCountChanged += OnQueuePendingCountChanged;
        // This is a static event, so the subscription keeps this instance reachable until Dispose
        // removes it.
        GigaAmModel.VerificationCompleted += OnModelsAvailabilityChanged;
        if (_pairedNotifier is not null)
        {
            _pairedNotifier.PairingStateChanged += OnPairingStateChanged;
        }
    }

    private void OnPairingStateChanged(object? sender, bool isPaired)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Own-server: the pairing notifier fires for every token write from ANY build in either
        // catalog — a paired FOREIGN build's window must not flip this profile's pairing badge.
        // Re-hydrate against this profile's token instead.
        if (_endpoint is not null)
        {
            _ = HydrateAsync();
            return;
        }

        // Example: this event takes generation 7 and a HydrateAsync started just after it takes 8.
        // When the event's callback runs it sees 8 and returns without writing.
        var generation = Interlocked.Increment(ref _pairingGeneration);
        _ = _dispatcher.InvokeAsync(() =>
        {
            // H1: ставший устаревшим (пара Гонка чтений токена) callback не должен перетирать
            // актуальный _isPaired значением, прочитанным минутой раньше, — так же, как
            // HydrateAsync: свежее событие логаута/смены binding'а побеждает.
            if (Volatile.Read(ref _disposed) != 0 || generation != Volatile.Read(ref _pairingGeneration))
            {
                return;
            }

            _isPaired = isPaired;
            // An event carries a definite answer, so any earlier read failure is cleared.
            _credentialUnavailable = false;
            Refresh();
        });
    }

    private void OnModelsAvailabilityChanged(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        _ = RefreshModelAvailabilityAsync();
    }

    private async Task RefreshModelAvailabilityAsync()
    {
        // Example: two triggers take generations 3 and 4. If snapshot 3 finishes last, its
        // dispatcher callback sees 4 and discards the older result.
        var generation = Interlocked.Increment(ref _modelGeneration);
        try
        {
            // The model status peek and the route resolution run on the thread pool, keeping the
            // UI thread free. The result is applied on the dispatcher.
            var nothingToRecognise = await Task
                .Run(() => NothingToRecognise(
                    localAvailable: GigaAmModel.PeekStatus() != GigaAmModelStatus.Missing,
                    _router))
                .ConfigureAwait(false);
            await _dispatcher.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _disposed) != 0 || generation != Volatile.Read(ref _modelGeneration))
                {
                    return;
                }
                _nothingToRecognise = nothingToRecognise;
                Refresh();
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failure is only logged, and _nothingToRecognise keeps its last value.
            _log.LogWarning(ex, "Tray model-availability snapshot failed");
        }
    }

    public async Task HydrateAsync()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // The generation is taken before the token read, so a pairing event arriving during the
        // read supersedes this result.
        var generation = Interlocked.Increment(ref _pairingGeneration);
        // Linked binding reads pin the server origin current at read START: a reset/switch
        // completing mid-read must make the stale result not-applicable.
        var origin = _endpoint is null ? null : ServerOrigin.Current(_endpoint);
        // Awaited first, so the model-availability result is applied before the pairing result.
        await RefreshModelAvailabilityAsync().ConfigureAwait(false);
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Stays null when the read fails, which leaves _isPaired unchanged below.
        bool? paired = null;
        var unavailable = false;
        try
        {
            // Without an endpoint provider, the general device token is read. With one, the token
            // for the origin pinned above is read, and a null origin counts as unpaired.
            var token = _endpoint is null
                ? await _tokens.GetDeviceTokenAsync(CancellationToken.None).ConfigureAwait(false)
                : origin is null
                    ? null
                    : await _tokens.GetDeviceTokenForServerAsync(new Uri(origin), CancellationToken.None)
                        .ConfigureAwait(false);
            // A null or empty token counts as unpaired.
            paired = !string.IsNullOrEmpty(token);
        }
        catch (CredentialStoreUnavailableException ex)
        {
            // Read failure is NOT proof of unpaired: preserve the last known
            // binding (logout/failed probe still delete explicitly).
            unavailable = true;
            _log.LogWarning(ex, "Credential store unavailable; keeping the last known pairing state");
        }
        catch (Exception ex)
        {
            unavailable = true;
            _log.LogWarning(ex, "Device token could not be read; preserving pairing state");
        }

        await _dispatcher.InvokeAsync(() =>
        {
            // The result is dropped if the instance is disposed, if a newer generation exists, or
            // if the server origin changed since the read began.
            if (Volatile.Read(ref _disposed) != 0 ||
                generation != Volatile.Read(ref _pairingGeneration) ||
                (_endpoint is not null && origin != ServerOrigin.Current(_endpoint)))
            {
                return;
            }

            if (paired.HasValue)
            {
                _isPaired = paired.Value;
            }
            // Set on every applied hydration, so a successful read clears an earlier warning.
            _credentialUnavailable = unavailable;
            Refresh();
        }).ConfigureAwait(false);
    }

    public void RefreshPairingState()
    {
        // Fire-and-forget. Failures are logged inside HydrateAsync, and callers cannot await
        // completion.
        _ = HydrateAsync();
    }

    private void OnCoordinatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only state, pause and failure changes affect the tray. Other coordinator properties are
        // ignored.
        if (e.PropertyName is not
            (nameof(IMeetingCoordinator.State) or
            nameof(IMeetingCoordinator.IsPaused) or
            nameof(IMeetingCoordinator.LastFailure)))
        {
            return;
        }

        _ = _dispatcher.InvokeAsync(() =>
        {
            // The timer is handled before Refresh. Entering Recording starts the ticks, and any
            // other mode stops them.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }
            ManageRecordingTimer(_coordinator.State.Mode);
            Refresh();
        });
    }

    private void OnQueuePendingCountChanged(object? sender, int newCount)
    {
        _ = _dispatcher.InvokeAsync(Refresh);
    }

    private void ManageRecordingTimer(CoordinatorMode mode)
    {
        if (mode == CoordinatorMode.Recording)
        {
            PeriodicTimer? timer;
            CancellationTokenSource? cts;
            lock (_timerLock)
            {
                // Already running: repeated Recording notifications must not start a second loop;
                // after Dispose none starts at all.
                if (_recordingTimer is not null || Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }
                _timerCts = cts = new CancellationTokenSource();
                _recordingTimer = timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            }
            // The loop uses local copies, so StopRecordingTimer can clear the fields while the
            // loop runs. Disposing the timer makes WaitForNextTickAsync return false, cancelling
            // throws OperationCanceledException, and reading the token of a disposed source throws
            // ObjectDisposedException. All three end the loop quietly.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (await timer.WaitForNextTickAsync(cts.Token).ConfigureAwait(false))
                    {
                        // Each tick re-runs Refresh, so the shown elapsed time advances by about
                        // one second.
                        await _dispatcher.InvokeAsync(Refresh).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }, cts.Token);
        }
        else
        {
            StopRecordingTimer();
        }
    }

    private void StopRecordingTimer()
    {
        CancellationTokenSource? cts;
        PeriodicTimer? timer;
        lock (_timerLock)
        {
            // The fields are swapped out under the lock and disposed outside it. Only one caller
            // ever gets a given timer to cancel and dispose.
            cts = _timerCts;
            timer = _recordingTimer;
            _timerCts = null;
            _recordingTimer = null;
        }
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        cts?.Dispose();
        timer?.Dispose();
    }

    /// <summary>
    /// Example: with no router and a local model status of Missing, the result is true. With a
    /// router, only an Offline route gives true, whatever the local status.
    /// </summary>
    internal static bool NothingToRecognise(bool localAvailable, IRecognitionRouter? router)
    {
        if (router is not null)
        {
            return router.Resolve() is RecognitionRoute.Offline;
        }
        return !localAvailable;
    }

    private void Refresh()
    {
        // Elapsed time is computed only while recording; every other mode shows zero.
        var recordedElapsed = _coordinator.State.Mode == CoordinatorMode.Recording
            ? _coordinator.RecordedElapsed(DateTime.UtcNow)
            : TimeSpan.Zero;
        var snapshotIsPaired = _isPaired;
        var snapshotState = _coordinator.State;
        var snapshotPending = _queue.PendingCount;
        var snapshotElapsed = recordedElapsed;
        var snapshotPendingPause = _coordinator.IsPaused;
        var snapshotMethod = _pairingMethod?.Current ?? PairingMethod.None;
        var snapshotSttOffline = _serverStatus?.Current is ServerStatus.Unreachable;
        var snapshotSuperseded = _serverStatus is { Current: ServerStatus.Unreachable, RequiresPairing: true };
        var next = TrayIconStatusFormatter.Format(
            snapshotIsPaired, snapshotState, snapshotPending, snapshotElapsed, snapshotPendingPause,
            snapshotMethod, snapshotSttOffline, snapshotSuperseded, _nothingToRecognise,
            _coordinator.CanRetryStop,
            AppConstants.Profile.MenuHeader);
        // The credential warning replaces the icon and texts only while no capture is active.
        // During a capture, the recording state stays visible.
        if (_credentialUnavailable && !_coordinator.IsCaptureActive)
        {
            next = next with
            {
                IconKey = "action",
                ToolTip = "Ralsavex — привязку не удалось проверить",
                StatusItemHeader = "Хранилище учётных данных Windows недоступно",
                PairingItemVisible = false,
                ActionEnabled = false,
                ActionTooltip = "Сохранённая привязка остаётся на месте. Проверьте ограничения Windows."
            };
        }
        if (_hotkeys is not null)
        {
            // Жест в строке дела — живая копия хоткея, не константа
            // ⌘ Shift Space: переназначение и «не занялась» одинаково должны
            // быть честными в пункте, который игрок реально нажимает.
            // `pauseGestureText` is painted тем же путём — активный
            // ⌘⇧Space паузы больше не позиционируется как запись в помощи.
            next = next with
            {
                ActionGestureText = TrayIconStatusFormatter.GestureText(_hotkeys.RecordHotkey, _hotkeys.IsTaken),
                PauseGestureText = TrayIconStatusFormatter.GestureText(_hotkeys.PauseHotkey, _hotkeys.IsPauseTaken)
            };
        }

        // «Другая сборка держит микрофон» вытесняет
        // ожиданческий чек-лицкл до-активационной строки — статусная
        // строка оболочки.
        var otherBuildHoldsLine = OtherBuildNotice.TrayLineFor(_otherBuildHoldsInteraction(), false);
        // This comes after the hotkey block, so its blanked gesture texts win over the live hotkey
        // texts.
        if (otherBuildHoldsLine is not null)
        {
            next = next with
            {
                OtherBuildItemHeader = otherBuildHoldsLine,
                ActionGestureText = "",
                PauseGestureText = ""
            };
        }
        // Отказ асинхронной записи — статусная строка + пункт «Жду действия»
        // (runtime-надпись; begin-предпосылка переживает каждый снимок).
        var lastFailure = _coordinator.LastFailure;
        // Always applied last. A null or empty failure hides the error badge.
        next = next with
        {
            LastFailureItemHeader = TrayMenuTexts.LastFailureHeader(lastFailure),
            ShowErrorBadge = !string.IsNullOrEmpty(lastFailure)
        };

        // TrayIconState is a record, so this compares values. An identical snapshot raises no
        // StateChanged.
        if (next == _current)
        {
            return;
        }

        _current = next;
        _log.LogDebug("Tray state changed: {IconKey}, {ToolTip}", next.IconKey, next.ToolTip);
        StateChanged?.Invoke(this, next);
    }

    public void Dispose()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Invalidate in-flight hydration/model-availability continuations: after Dispose
        // _isPaired must stay frozen and the (disposed) dispatcher/view must not be touched.
        Interlocked.Increment(ref _pairingGeneration);
        Interlocked.Increment(ref _modelGeneration);
        _coordinator.PropertyChanged -= OnCoordinatorPropertyChanged;
        _queue.PendingCountChanged -= OnQueuePendingCountChanged;
        if (_serverStatus is not null)
        {
            _serverStatus.Changed -= OnServerStatusChanged;
        }

        if (_hotkeys is not null)
        {
            _hotkeys.HotkeyChanged -= OnHotkeysChanged;
            _hotkeys.PauseHotkeyChanged -= OnHotkeysChanged;
            _hotkeys.RegistrationChanged -= OnHotkeysChanged;
        }

        GigaAmModel.VerificationCompleted -= OnModelsAvailabilityChanged;
        if (_pairedNotifier is not null)
        {
            _pairedNotifier.PairingStateChanged -= OnPairingStateChanged;
        }

        // The elapsed-time loop is stopped last, after the coordinator handler that could restart
        // it is removed.
        StopRecordingTimer();
    }
}
