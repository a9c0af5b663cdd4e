/*
 * Owns the two global shortcut registrations for the app's lifetime and turns their presses into
 * recording actions. StartAsync parses the saved chords, attaches press and lost handlers to the
 * recording host and the optional pause host, and then registers. It falls back to Ctrl+Alt+R or
 * Ctrl+Alt+P when a saved chord is unusable. Both rebind methods run the same chain of checks and
 * save the setting only after the host accepts the chord. Presses pass the shortcut check, the
 * Settings key-capture mute and the shared debounce gate before reaching IMeetingCoordinator, and
 * StopAsync and Dispose share one flag so the hosts are disposed once.
 */
using System.ComponentModel;
using Ralsavex.App.Onboarding;
using Ralsavex.Core.App;
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Server;
using Ralsavex.Core.Shortcuts;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.HotKey;

/// <summary>
/// Registers the configured recording and pause hotkeys at startup and reacts to
/// <c>WM_HOTKEY</c> via <see cref="IGlobalHotKeyHost"/> / <see cref="IPauseHotKeyHost"/>,
/// routing presses state-aware through <see cref="IMeetingCoordinator"/>.
/// </summary>
public sealed class HotKeyService : IHostedService, IHotKeyRebinder, IDisposable
{
    private readonly IGlobalHotKeyHost _host;
    private readonly IHotKeyParser _parser;
    private readonly ISettingsStore _settings;
    private readonly IMeetingCoordinator _meeting;
    /// <summary>
    /// Optional. It is passed through to RecordingStartFailure.ReportAsync, which receives null
    /// when none was injected.
    /// </summary>
    private readonly ILastFailureStore? _failures;
    private readonly IDeviceTokenStore _tokens;
    private readonly IToastNotificationService _toast;
    private readonly IRecordingActionGate _gate;
    private readonly ILogger<HotKeyService> _log;

    /// <summary>
    /// Dedicated RegisterHotKey host for the pause-recording hotkey; optional (null when
    /// no pause host is wired).
    /// </summary>
    private readonly IPauseHotKeyHost? _pauseHost;

    /// <summary>
    /// Shared shortcut check: intercepts presses while a shortcut is being captured or
    /// checked, and is told whether a recording is active.
    /// </summary>
    private readonly ShortcutCheck _check;

    /// <summary>
    /// Holds 0 until StopAsync or Dispose runs, then 1. It is an int so Interlocked.Exchange can
    /// flip it atomically.
    /// </summary>
    private int _disposed;

    // EventHandler-typed subscriptions retained so StopAsync can detach exactly the same
    // delegate instances that were attached.
    private EventHandler? _pressedHandler;

    // Same EventHandler-delegate invariant as _pressedHandler, for the pause host.
    private EventHandler? _pausePressedHandler;

    // Marks an in-flight pause toggle. A second press while this is set is ignored rather
    // than queued.
    private int _pauseInFlight;

    /// <summary>
    /// Raised after a successful recording-hotkey rebind. Payload is the new hotkey text.
    /// </summary>
    public event EventHandler<string>? HotkeyChanged;

    /// <summary>
    /// Raised after a successful pause-hotkey rebind — the pause twin of
    /// <see cref="HotkeyChanged"/>. Payload is the new pause hotkey text.
    /// </summary>
    public event EventHandler<string>? PauseHotkeyChanged;

    /// <summary>
    /// Runtime pause hotkey. Defaults to Ctrl+Alt+P; <see cref="StartAsync"/> overrides
    /// it from <c>settings.PauseHotkey</c> and falls back to the default only when the configured
    /// value is unparseable or collides with the recording hotkey.
    /// </summary>
    private string _pauseHotkey = "Ctrl+Alt+P";

    /// <summary>
    /// The registered pause-recording chord.
    /// </summary>
    public string PauseHotkey => _pauseHotkey;

    /// <summary>
    /// The recording chord, read directly from settings.
    /// </summary>
    public string RecordHotkey => _settings.Current.Hotkey;

    /// <summary>
    /// Whether the pause chord's RegisterHotKey failed with error 1409 (another
    /// application already owns it). Mirrors <see cref="IsTaken"/> for the pause host.
    /// </summary>
    public bool IsPauseTaken => Volatile.Read(ref _pauseTaken) != 0;
    /// <summary>
    /// Holds 1 while the pause chord is taken, else 0, and is written only through SetPauseTaken.
    /// </summary>
    private int _pauseTaken;

    /// <summary>
    /// Interlocked.Exchange returns the old value, so RegistrationChanged fires only on a real
    /// transition: setting true twice raises it once. A subscriber that throws is logged and
    /// swallowed, so it cannot abort startup or a rebind that has already moved the chord.
    /// </summary>
    private void SetPauseTaken(bool taken)
    {
        var previous = Interlocked.Exchange(ref _pauseTaken, taken ? 1 : 0);
        if (previous == (taken ? 1 : 0))
        {
            return;
        }

        try
        {
            RegistrationChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "RegistrationChanged subscriber threw");
        }
    }

    /// <summary>True while the recording chord could not be registered because another
    /// registration owns it (error 1409).</summary>
    public bool IsTaken => Volatile.Read(ref _taken) != 0;
    /// <summary>
    /// Uses the same 0/1 encoding as _pauseTaken and is written only through SetTaken.
    /// </summary>
    private int _taken;

    /// <summary>
    /// Raised on a taken transition of either chord (false→true on an error-1409 failure,
    /// true→false once a later rebind succeeds). Payload-free: subscribers pull
    /// <see cref="IsTaken"/> / <see cref="IsPauseTaken"/>.
    /// </summary>
    public event EventHandler? RegistrationChanged;

    /// <summary>
    /// This is the recording-chord twin of SetPauseTaken. Both raise the same event, so a listener
    /// cannot tell which chord changed without reading both flags.
    /// </summary>
    private void SetTaken(bool taken)
    {
        var previous = Interlocked.Exchange(ref _taken, taken ? 1 : 0);
        if (previous == (taken ? 1 : 0))
        {
            return;
        }

        try
        {
            RegistrationChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "RegistrationChanged subscriber threw");
        }
    }

    public HotKeyService(
        IGlobalHotKeyHost host,
        IHotKeyParser parser,
        ISettingsStore settings,
        IMeetingCoordinator meeting,
        ISetupWizardCoordinator wizard, // retained for DI signature stability; no longer consumed here
        IDeviceTokenStore tokens,
        IToastNotificationService toast,
        IRecordingActionGate gate,
        ILogger<HotKeyService> log,
        IPauseHotKeyHost? pauseHost = null, // null = no pause hotkey
        ShortcutCheck? check = null, // null = a private instance
        ILastFailureStore? failures = null) // for the recording-start failure note; optional
    {
        _pauseHost = pauseHost;
        _check = check ?? new ShortcutCheck();
        _host = host;
        _parser = parser;
        _settings = settings;
        _meeting = meeting;
        _failures = failures;
        _tokens = tokens;
        _toast = toast;
        _gate = gate;
        _log = log;
    }

    /// <summary>
    /// Handlers are attached before TryRegister and stay attached when registration fails. A later
    /// successful RebindAsync therefore fires OnPressed without any rewiring.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // An instance that may not capture in the background registers no hotkeys at all.
        if (!InteractiveInstancePolicy.AllowBackgroundCapture)
        {
            return Task.CompletedTask;
        }

        // Read the hotkey from settings; fall back to Ctrl+Alt+R when it cannot be parsed.
        var shortcut = _settings.Current.Hotkey;
        // The fallback's own parse result is not checked; def! assumes the default chord parses.
        if (!_parser.TryParse(shortcut, out var def))
        {
            _log.LogWarning("Hotkey '{Hotkey}' not supported by parser, falling back to Ctrl+Alt+R", shortcut);
            _parser.TryParse("Ctrl+Alt+R", out def);
            shortcut = "Ctrl+Alt+R";
        }

        _pressedHandler = OnPressed;
        _host.HotKeyPressed += _pressedHandler;
        _host.HotKeyLost += OnHotKeyLost;
        if (!_host.TryRegister(def!))
        {
            // Error 1409 sets IsTaken so the UI can show that the chord is owned elsewhere. Any
            // other error is only logged and leaves IsTaken unchanged.
            if (_host.LastWin32Error == 1409)
            {
                SetTaken(true);
                _log.LogWarning("Hotkey already registered (ERROR 1409) — Ctrl+Alt+R taken by another app or stale registration");
            }
            else
            {
                _log.LogError("RegisterHotKey failed with Win32 error {Error}", _host.LastWin32Error);
            }
        }
        else
        {
            _log.LogInformation("Hotkey {Hotkey} registered successfully", shortcut);
        }

        // Runs after the recording chord is handled, so the pause chord can be compared against
        // the recording text.
        StartPause(shortcut);

        // Keep the shortcut check informed whether a recording is active.
        _meeting.PropertyChanged += OnMeetingPropertyChanged;
        // Seeds the current capture state once; after this, OnMeetingPropertyChanged keeps it in
        // step.
        _check.SetMeetingRecording(_meeting.IsCaptureActive);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Re-reads IsCaptureActive only on State notifications and ignores every other property
    /// change.
    /// </summary>
    private void OnMeetingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IMeetingCoordinator.State))
        {
            return;
        }

        _check.SetMeetingRecording(_meeting.IsCaptureActive);
    }

    /// <summary>
    /// With no pause host, the method returns before touching _pauseHotkey, which keeps its
    /// Ctrl+Alt+P default. Every early return also leaves _pausePressedHandler null, which
    /// RebindPauseAsync checks before registering.
    /// </summary>
    private void StartPause(string recordHotkey)
    {
        if (_pauseHost is null)
        {
            return;
        }

        // Read the configured pause chord; a value that cannot be parsed or equals the
        // recording chord falls back to the Ctrl+Alt+P default.
        var configured = _settings.Current.PauseHotkey;
        if (!_parser.TryParse(configured, out var pauseDef) ||
            HotkeyRules.Same(configured, recordHotkey))
        {
            _log.LogWarning(
                "Pause hotkey '{Hotkey}' unusable (unparseable or same as recording), falling back to {Default}",
                configured,
                "Ctrl+Alt+P");
            configured = "Ctrl+Alt+P";
            // Example: if the recording chord is Ctrl+Alt+P, an unusable configured pause chord
            // falls back to that same chord, so no pause hotkey is registered.
            if (HotkeyRules.Same(configured, recordHotkey) || !_parser.TryParse(configured, out pauseDef))
            {
                // The default is the recording chord as well — register no pause hotkey.
                _log.LogWarning("Pause hotkey not registered: the default is taken by recording");
                return;
            }
        }

        // Set before registering, so _pauseHotkey names the chord even when registration fails.
        // RebindAsync then still refuses that chord for recording.
        _pauseHotkey = configured;
        _pausePressedHandler = OnPausePressed;
        _pauseHost.HotKeyPressed += _pausePressedHandler;
        _pauseHost.HotKeyLost += OnHotKeyLost;
        if (_pauseHost.TryRegister(pauseDef!))
        {
            _log.LogInformation("Pause hotkey {Hotkey} registered successfully", configured);
            return;
        }

        if (_pauseHost.LastWin32Error == 1409)
        {
            SetPauseTaken(true);
            _log.LogWarning("Pause hotkey {Hotkey} already registered (ERROR 1409) — taken by another app", configured);
        }
        else
        {
            _log.LogError("RegisterHotKey for pause failed with Win32 error {Error}", _pauseHost.LastWin32Error);
        }
    }

    /// <summary>
    /// Rebinds the recording hotkey: rejects the pause chord, dictation conflicts and
    /// unparseable or reserved chords, then registers the new chord on the host. On success
    /// the setting is queued for saving and <see cref="HotkeyChanged"/> is raised; on failure
    /// the current registration stays.
    /// </summary>
    public Task<HotkeyRebindResult> RebindAsync(string hotkeyText)
    {
        // A mode that never started its listener must not register anything. Same gate as StartAsync.
        if (!InteractiveInstancePolicy.AllowBackgroundCapture)
        {
            // Reports AlreadyRegistered in this mode, so callers see a failure rather than a
            // silent no-op.
            return Task.FromResult(HotkeyRebindResult.Fail(HotkeyRebindFailure.AlreadyRegistered));
        }

        // Both chords on one key combination would race — reject up front.
        if (_pauseHost is not null && HotkeyRules.Same(hotkeyText, _pauseHotkey))
        {
            _log.LogWarning("Hotkey rebind rejected: '{Hotkey}' is the pause hotkey", hotkeyText);
            return Task.FromResult(HotkeyRebindResult.Fail(HotkeyRebindFailure.UsedByOtherAction));
        }
        // A non-null DictationConflict result rejects the chord before it is parsed or any host is
        // called, so the current registration is untouched.
        if (HotkeyRules.DictationConflict(hotkeyText, _settings.Current.DictationEnabled, DictationKey.Parse(_settings.Current.DictationKey)) is not null)
        {
            return Task.FromResult(HotkeyRebindResult.Fail(HotkeyRebindFailure.DictationConflict));
        }

        // The parser also refuses Windows-reserved chords. A false here is therefore split into
        // Reserved or Invalid by asking HotkeyRules again.
        if (!_parser.TryParse(hotkeyText, out var def))
        {
            _log.LogWarning("Hotkey rebind rejected: '{Hotkey}' is unparseable or reserved", hotkeyText);
            // Distinguish the reserved case so the UI can name it instead of "hotkey invalid".
            return Task.FromResult(HotkeyRebindResult.Fail(
                HotkeyRules.IsReservedByWindows(hotkeyText)
                    ? HotkeyRebindFailure.Reserved
                    : HotkeyRebindFailure.Invalid));
        }

        // Error 1409 means another registration owns the chord and maps to Displaced; every other
        // error maps to Unknown.
        if (!_host.TryRegister(def!))
        {
            var err = _host.LastWin32Error;
            _log.LogWarning("Hotkey rebind failed for '{Hotkey}', Win32 error {Error}", hotkeyText, err);
            return Task.FromResult(HotkeyRebindResult.Fail(err == 1409 ? HotkeyRebindFailure.Displaced : HotkeyRebindFailure.Unknown));
        }

        // The setting is queued only after the host accepted the chord, so a failed registration
        // never changes the saved chord.
        _settings.QueueUpdate(s => s with { Hotkey = hotkeyText });
        SetTaken(false); // a successful rebind sets the chord free
        _log.LogInformation("Hotkey rebound to '{Hotkey}'", hotkeyText);
        // Subscriber exceptions are logged and swallowed, so the rebind still reports Ok once the
        // chord has moved.
        try
        {
            HotkeyChanged?.Invoke(this, hotkeyText);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "HotkeyChanged subscriber threw");
        }

        return Task.FromResult(HotkeyRebindResult.Ok());
    }

    /// <summary>
    /// Pause-hotkey rebind — the pause twin of <see cref="RebindAsync"/>: claim the chord
    /// on the pause host first, and only on success queue settings.PauseHotkey and raise
    /// <see cref="PauseHotkeyChanged"/>. On failure the current registration survives and no
    /// setting or event changes.
    /// </summary>
    public Task<HotkeyRebindResult> RebindPauseAsync(string hotkeyText)
    {
        // Same gate as RebindAsync — no listener to move in this mode.
        if (!InteractiveInstancePolicy.AllowBackgroundCapture)
        {
            return Task.FromResult(HotkeyRebindResult.Fail(HotkeyRebindFailure.AlreadyRegistered));
        }

        // Without a pause host there is nothing to register on, which is reported as Unknown.
        if (_pauseHost is null)
        {
            return Task.FromResult(HotkeyRebindResult.Fail(HotkeyRebindFailure.Unknown));
        }

        // The pause chord must never equal the recording chord.
        if (HotkeyRules.Same(hotkeyText, _settings.Current.Hotkey))
        {
            _log.LogWarning("Pause hotkey rebind rejected: '{Hotkey}' is the recording hotkey", hotkeyText);
            return Task.FromResult(HotkeyRebindResult.Fail(HotkeyRebindFailure.UsedByOtherAction));
        }
        if (HotkeyRules.DictationConflict(hotkeyText, _settings.Current.DictationEnabled, DictationKey.Parse(_settings.Current.DictationKey)) is not null)
        {
            return Task.FromResult(HotkeyRebindResult.Fail(HotkeyRebindFailure.DictationConflict));
        }

        if (!_parser.TryParse(hotkeyText, out var def))
        {
            _log.LogWarning("Pause hotkey rebind rejected: '{Hotkey}' is unparseable or reserved", hotkeyText);
            return Task.FromResult(HotkeyRebindResult.Fail(
                HotkeyRules.IsReservedByWindows(hotkeyText)
                    ? HotkeyRebindFailure.Reserved
                    : HotkeyRebindFailure.Invalid));
        }

        // This is null when StartPause returned early. In that case, this rebind is the first
        // point at which pause presses get handled.
        if (_pausePressedHandler is null)
        {
            // StartPause did not attach the handler: attach it now so a successful
            // registration can actually toggle pause.
            _pausePressedHandler = OnPausePressed;
            _pauseHost.HotKeyPressed += _pausePressedHandler;
            _pauseHost.HotKeyLost += OnHotKeyLost;
        }

        if (!_pauseHost.TryRegister(def!))
        {
            var err = _pauseHost.LastWin32Error;
            _log.LogWarning("Pause hotkey rebind failed for '{Hotkey}', Win32 error {Error}", hotkeyText, err);
            return Task.FromResult(HotkeyRebindResult.Fail(err == 1409 ? HotkeyRebindFailure.Displaced : HotkeyRebindFailure.Unknown));
        }

        // The pause chord is also kept in _pauseHotkey, which RebindAsync compares against. The
        // recording chord, by contrast, is read from settings.
        _settings.QueueUpdate(s => s with { PauseHotkey = hotkeyText });
        _pauseHotkey = hotkeyText;
        SetPauseTaken(false); // a successful rebind sets the chord free (mirrors the recording chord)
        _log.LogInformation("Pause hotkey rebound to '{Hotkey}'", hotkeyText);
        try
        {
            PauseHotkeyChanged?.Invoke(this, hotkeyText);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "PauseHotkeyChanged subscriber threw");
        }

        return Task.FromResult(HotkeyRebindResult.Ok());
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Idempotent: shared with Dispose so the hosts are disposed only once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return Task.CompletedTask;
        }

        // Detach every subscription first, then dispose the hosts.
        if (_pressedHandler is not null)
        {
            _host.HotKeyPressed -= _pressedHandler;
            _pressedHandler = null;
        }
        // The method-group delegate matches the attached one, because delegates for the same
        // method and target compare equal.
        _host.HotKeyLost -= OnHotKeyLost;
        _meeting.PropertyChanged -= OnMeetingPropertyChanged;
        _host.Dispose();
        if (_pauseHost is not null)
        {
            if (_pausePressedHandler is not null)
            {
                _pauseHost.HotKeyPressed -= _pausePressedHandler;
                _pausePressedHandler = null;
            }
            _pauseHost.HotKeyLost -= OnHotKeyLost;
            _pauseHost.Dispose();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Shared by both hosts, so losing either chord shows the same HotkeyLost toast.
    /// </summary>
    private void OnHotKeyLost(object? sender, EventArgs e)
    {
        _log.LogWarning("Hotkey lost — surfacing toast to user");
        // Fire-and-forget: the toast is not awaited on the hotkey thread.
        _ = _toast.ShowAsync(ToastTemplates.HotkeyLost(), CancellationToken.None);
    }

    // State-aware: a press while recording stops; otherwise it starts a recording once a
    // device token is present, showing a toast when setup is still required.
    private async void OnPressed(object? sender, EventArgs e)
    {
        // A shortcut capture or check has claimed the chord — pressing it must not start a recording.
        if (_check.TryIntercept(ShortcutAction.Record))
        {
            _log.LogInformation("Recording hotkey pressed during a shortcut check or capture — not acted on");
            return;
        }

        // Settings is capturing a key: never act on the press. Checked before the debounce gate.
        if (GlobalShortcutMute.IsActive)
        {
            _log.LogInformation("Hotkey press ignored: Settings is recording a key");
            return;
        }

        // The shared gate debounces presses so one physical press is acted on only once.
        if (!_gate.TryClaim())
        {
            _log.LogDebug("Hotkey press debounced");
            return;
        }

        _log.LogDebug("Hotkey pressed");

        // Selects the notice the catch shows: the stop-failure toast, or the start-failure report.
        bool stopping = false;
        try
        {
            if (_meeting.State.Mode == CoordinatorMode.Recording)
            {
                // A press while a recording exists always stops it.
                stopping = true;
                await _meeting.StopRecordingAsync(RecordingStopReason.Hotkey, CancellationToken.None)
                    .ConfigureAwait(false);
                return;
            }

            // The token is read only on the start path, so a missing token never blocks stopping.
            var provider = await _tokens.GetDeviceTokenAsync(CancellationToken.None).ConfigureAwait(false);
            if (string.IsNullOrEmpty(provider))
            {
                await _toast.ShowAsync(ToastTemplates.SetupRequiredForAction(), CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // State is read again because the token lookup awaited, and a recording may have
            // started in between.
            switch (_meeting.State.Mode)
            {
                case CoordinatorMode.Idle:
                case CoordinatorMode.Error:
                    // Press means START — from scratch or over a leftover Error.
                    await _meeting.StartRecordingAsync(CancellationToken.None).ConfigureAwait(false);
                    // Receives a null exception here; the catch below passes the thrown one
                    // instead.
                    await RecordingStartFailure.ReportAsync(_meeting, _toast, null, _failures).ConfigureAwait(false);
                    break;
                case CoordinatorMode.Recording:
                    // A recording began while the token was read — the press adds nothing.
                    _log.LogInformation(
                        "Hotkey start: a recording began meanwhile — nothing to do");
                    break;
                // Any other mode ignores the press.
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Hotkey handling failed");
            // The notice is guarded separately because this is async void: an exception escaping
            // it would be raised on the synchronization context, not observed by any caller.
            try
            {
                if (stopping)
                {
                    await _toast.ShowAsync(ToastTemplates.RecordingStopFailed(ex)).ConfigureAwait(false);
                }
                else
                {
                    await RecordingStartFailure.ReportAsync(_meeting, _toast, ex, _failures).ConfigureAwait(false);
                }
            }
            catch (Exception toastEx)
            {
                _log.LogWarning(toastEx, "Recording failure notice failed");
            }
        }
    }

    /// <summary>
    /// Pause hotkey press: drives <see cref="IMeetingCoordinator.TogglePauseAsync"/>.
    /// Ignored during a shortcut capture or check, while Settings records a key, and when not
    /// recording; then debounced through the shared gate, and dropped (never queued) while a
    /// previous toggle is still running.
    /// </summary>
    private async void OnPausePressed(object? sender, EventArgs e)
    {
        // The pause chord is claimed for a shortcut capture or check.
        if (_check.TryIntercept(ShortcutAction.Pause))
        {
            _log.LogInformation("Pause hotkey pressed during a shortcut check or capture — not acted on");
            return;
        }

        // Same Settings-key-capture check as the recording path above.
        if (GlobalShortcutMute.IsActive)
        {
            _log.LogInformation("Pause hotkey press ignored: Settings is recording a key");
            return;
        }

        // The mode test runs before the gate, so a press while not recording does not use up the
        // debounce.
        if (_meeting.State.Mode != CoordinatorMode.Recording)
        {
            _log.LogDebug("Pause hotkey pressed while not recording — ignored");
            return;
        }

        // The shared debounce — see OnPressed.
        if (!_gate.TryClaim())
        {
            _log.LogDebug("Pause hotkey press debounced");
            return;
        }

        // Exchange returns the previous value. A 1 means another toggle owns the flag, so this
        // press is dropped without clearing it.
        if (Interlocked.Exchange(ref _pauseInFlight, 1) == 1)
        {
            _log.LogDebug("Pause hotkey: previous toggle still running — ignored");
            return;
        }
        try
        {
            await _meeting.TogglePauseAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Pause hotkey toggle failed");
        }
        finally
        {
            // Cleared in finally, so a failed toggle does not block every later press.
            Volatile.Write(ref _pauseInFlight, 0);
        }
    }

    /// <summary>
    /// Disposes both hosts. Idempotent — shares the _disposed flag with <see cref="StopAsync"/>.
    /// </summary>
    public void Dispose()
    {
        // Whichever of StopAsync or Dispose runs first disposes the hosts; the other returns at
        // once. Dispose on its own does not detach any handlers.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _host.Dispose();
        _pauseHost?.Dispose();
    }
}
