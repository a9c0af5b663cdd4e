/*
 * Backs the recording tab, two-way syncing meeting-detection and watched-app flags with the
 * settings edit session and managing the record and pause/resume shortcuts. A shortcut change goes
 * through four steps: BeginCapture opens a timed capture, SetPendingHotkey validates the keys,
 * ApplyHotkeyAsync asks the rebinder to register them, and the displayed combos and registration
 * notes are refreshed. The live shortcut check and capture are mutually exclusive, which command
 * can-execute refreshes enforce. Events from the check and the rebinder may arrive off the UI
 * thread, so they are marshalled through the dispatcher before touching bound properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralsavex.App.HotKey;
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Shortcuts;
using Serilog;

namespace Ralsavex.App.Settings.ViewModels;

public partial class RecordingTabViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Source of truth for persisted settings; the flag handlers write through it and the
    /// validators read the dictation key from it.
    /// </summary>
    private readonly SettingsEditSession _session;
    private readonly IHotKeyRebinder _rebinder;
    private readonly DictationController? _dictation;
    /// <summary>
    /// Key-recording handle opened on the dictation controller for the duration of a capture; null
    /// when not capturing or when there is no dictation controller.
    /// </summary>
    private IDisposable? _hotkeyRecording;
    /// <summary>
    /// Set only while Hydrate copies settings in, so the generated change handlers don't write the
    /// same values back to the session.
    /// </summary>
    private bool _isHydrating;
    /// <summary>
    /// How long a capture stays open before timing out; the public constructor uses
    /// DictationController.KeyRecordingLimit.
    /// </summary>
    private readonly TimeSpan _captureLimit;
    /// <summary>
    /// Incremented on every capture start and on Dispose, so a pending timeout can tell whether it
    /// still belongs to the current capture.
    /// </summary>
    private int _captureGeneration;
    private readonly ShortcutCheck? _check;
    /// <summary>
    /// Holds the check's progress, which RefreshCheck turns into the bindable summary and per-row
    /// notes.
    /// </summary>
    private readonly ShortcutCheckBoard _board = new();

    [ObservableProperty] private bool _autoDetectMeetings;
    [ObservableProperty] private bool _autoRecordEnabled;
    [ObservableProperty] private bool _autoStopEnabled;

    [ObservableProperty] private bool _watchZoom;
    [ObservableProperty] private bool _watchTelemost;
    [ObservableProperty] private bool _watchMeet;
    [ObservableProperty] private bool _watchTeams;
    [ObservableProperty] private bool _watchDiscord;

    [ObservableProperty] private string _hotkeyDisplay = "Ctrl+Alt+R";
    [ObservableProperty] private string _pauseHotkeyDisplay = "Ctrl+Alt+P";
    [ObservableProperty] private bool _isCapturingHotkey;
    [ObservableProperty] private ShortcutAction _captureTarget = ShortcutAction.Record;
    [ObservableProperty] private string _captureTitle = "";
    [ObservableProperty] private string _pendingHotkey = "";
    [ObservableProperty] private string? _recordHotkeyNote;
    [ObservableProperty] private string? _pauseHotkeyNote;

    [ObservableProperty] private bool _isCheckingHotkeys;
    [ObservableProperty] private string? _checkSummary;
    [ObservableProperty] private string? _recordCheckNote;
    [ObservableProperty] private bool _recordCheckArrived;
    [ObservableProperty] private string? _pauseCheckNote;
    [ObservableProperty] private bool _pauseCheckArrived;

    [ObservableProperty] private string? _hotkeyError;
    [ObservableProperty] private string? _captureMessage;

    public DictationSettingsViewModel Dictation { get; }
    public IRelayCommand StartCheckCommand { get; }
    public IRelayCommand EndCheckCommand { get; }
    public IRelayCommand StartCaptureCommand { get; }
    public IRelayCommand StartPauseCaptureCommand { get; }
    public IRelayCommand CancelCaptureCommand { get; }
    public IAsyncRelayCommand ApplyHotkeyCommand { get; }

    public RecordingTabViewModel(SettingsEditSession session, IHotKeyRebinder rebinder,
        DictationController? dictation = null, ShortcutCheck? check = null)
        : this(session, rebinder, dictation, check, DictationController.KeyRecordingLimit) { }

    internal RecordingTabViewModel(SettingsEditSession session, IHotKeyRebinder rebinder,
        DictationController? dictation, ShortcutCheck? check, TimeSpan captureLimit)
    {
        _captureLimit = captureLimit;
        _session = session;
        _rebinder = rebinder;
        _dictation = dictation;
        _check = check;
        Dictation = new DictationSettingsViewModel(session, dictation);
        // Capturing is disabled while a check runs, and StartCheckCommand is disabled while
        // capturing, so the two modes never overlap.
        StartCaptureCommand = new RelayCommand(() => BeginCapture(ShortcutAction.Record), () => !IsCheckingHotkeys);
        StartPauseCaptureCommand = new RelayCommand(() => BeginCapture(ShortcutAction.PauseResume), () => !IsCheckingHotkeys);
        CancelCaptureCommand = new RelayCommand(() =>
        {
            IsCapturingHotkey = false;
            PendingHotkey = "";
            HotkeyError = null;
        });
        StartCheckCommand = new RelayCommand(StartCheck, () => _check != null && !IsCapturingHotkey);
        // A user-ended check reports Aborted, while internal resets in ResetCheck and Dispose
        // report Cancelled.
        EndCheckCommand = new RelayCommand(() => _check?.End(ShortcutCheckEnd.Aborted));
        if (_check != null)
        {
            _check.Hit += OnCheckHit;
            _check.Ended += OnCheckEnded;
            _check.PressedWhileCapturing += OnPressedWhileCapturing;
            _check.MeetingRecordingChanged += OnMeetingRecordingChanged;
        }
        ApplyHotkeyCommand = new AsyncRelayCommand(ApplyHotkeyAsync,
            () => IsCapturingHotkey && !string.IsNullOrWhiteSpace(PendingHotkey));
        // Hydrate must run before the registration notes are built, because RegistrationMessage
        // reads the hydrated HotkeyDisplay and PauseHotkeyDisplay.
        Hydrate();
        RefreshRegistrationNotes();
        _rebinder.RegistrationChanged += OnRegistrationChanged;
    }

    private void StartCheck()
    {
        if (_check == null) return;
        HotkeyError = null;
        // The result of TryStart goes to the board, so a refused start is reflected in the summary
        // rather than being dropped.
        _board.OnStart(_check.TryStart());
        RefreshCheck();
    }

    private void OnCheckHit(object? sender, ShortcutAction action)
        => OnUi(() => { _board.OnHit(action); RefreshCheck(); });

    private void OnCheckEnded(object? sender, ShortcutCheckEnd reason)
        => OnUi(() => { _board.OnEnded(reason); RefreshCheck(); });

    private void OnMeetingRecordingChanged(object? sender, EventArgs e)
        => OnUi(RefreshCheck);

    /// <summary>
    /// A press of an already-registered shortcut during capture arrives as an action, not as keys;
    /// it is turned back into that action's current combo and validated like any other input.
    /// </summary>
    private void OnPressedWhileCapturing(object? sender, ShortcutAction action)
        => OnUi(() =>
        {
            // The event may be queued before capture ends, so it is ignored once capture is
            // closed.
            if (!IsCapturingHotkey) return;
            SetPendingHotkey(action == ShortcutAction.PauseResume ? PauseHotkeyDisplay : HotkeyDisplay);
        });

    private void RefreshCheck()
    {
        IsCheckingHotkeys = _board.Checking;
        // The summary depends on whether a meeting is being recorded right now, which is why
        // OnMeetingRecordingChanged also triggers this refresh.
        CheckSummary = _board.Summary(_check?.MeetingRecording ?? false, HotkeyDisplay);
        RecordCheckNote = _board.RowNote(ShortcutAction.Record, HotkeyDisplay, out var arrived);
        RecordCheckArrived = arrived;
        PauseCheckNote = _board.RowNote(ShortcutAction.PauseResume, PauseHotkeyDisplay, out var pauseArrived);
        PauseCheckArrived = pauseArrived;
    }

    private void ResetCheck()
    {
        // Any running check is ended before the board is cleared, so a late hit cannot land on a
        // freshly reset board.
        _check?.End(ShortcutCheckEnd.Cancelled);
        _board.Reset();
        RefreshCheck();
    }

    private static void OnUi(Action action)
    {
        // With no application dispatcher, as when the view model is used outside a running WPF
        // app, the action runs inline on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    private void BeginCapture(ShortcutAction target)
    {
        CaptureTarget = target;
        CaptureTitle = "Новое сочетание для «" + HotkeyRules.TitleFor(target) + "»:";
        PendingHotkey = "";
        HotkeyError = null;
        CaptureMessage = null;
        // Starting a capture clears any check, because the check notes describe combos that may be
        // about to change.
        ResetCheck();
        IsCapturingHotkey = true;
        // Example: capture A gets generation 1 and is cancelled, then capture B gets generation 2;
        // when A's timer fires during B, 1 != 2, so it exits without closing B.
        var generation = ++_captureGeneration;
        _ = CaptureTimeoutAsync(generation);
    }

    private async Task CaptureTimeoutAsync(int generation)
    {
        // ConfigureAwait(false) lets the continuation run on a pool thread, which is why the UI
        // changes are pushed through OnUi.
        await Task.Delay(_captureLimit).ConfigureAwait(false);
        OnUi(() =>
        {
            if (!IsCapturingHotkey || generation != _captureGeneration) return;
            PendingHotkey = "";
            HotkeyError = null;
            CaptureMessage = "Время вышло — нажмите «Изменить» ещё раз.";
            IsCapturingHotkey = false;
        });
    }

    private void OnRegistrationChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) RefreshRegistrationNotes();
        else dispatcher.BeginInvoke(RefreshRegistrationNotes);
    }

    private void RefreshRegistrationNotes()
    {
        RecordHotkeyNote = RegistrationMessage(HotkeyDisplay, ShortcutAction.Record);
        PauseHotkeyNote = RegistrationMessage(PauseHotkeyDisplay, ShortcutAction.PauseResume);
    }

    public void SetPendingHotkey(string hotkey)
    {
        // Normalize yields null for input it cannot parse; otherwise the last '+' segment is the
        // key itself, e.g. "Ctrl+Alt+R" gives "R".
        var normalized = HotkeyRules.Normalize(hotkey);
        if (normalized is not { } nonNull
            || !HotkeyRules.IsSupportedKey(nonNull.Split('+')[^1]))
        {
            PendingHotkey = "";
            HotkeyError = HotkeyRules.UnsupportedKeyText;
            return;
        }
        // The checks run in a fixed order (unsupported key, then reserved by Windows, then
        // dictation conflict), and the first refusal wins and clears the pending combo.
        if (HotkeyRules.IsReservedByWindows(normalized))
        {
            Log.Information("Settings: shortcut capture refused {Combo} — reserved by Windows", normalized);
            PendingHotkey = "";
            HotkeyError = HotkeyRules.ReservedText(normalized);
            return;
        }
        var dictationMessage = HotkeyRules.DictationConflict(
            normalized, _session.Current.DictationEnabled,
            DictationKey.Parse(_session.Current.DictationKey));
        if (dictationMessage != null)
        {
            Log.Information("Settings: shortcut capture refused {Combo} — it is the dictation key", normalized);
            PendingHotkey = "";
            HotkeyError = dictationMessage;
            ApplyHotkeyCommand.NotifyCanExecuteChanged();
            return;
        }
        PendingHotkey = normalized;
        HotkeyError = null;
        ApplyHotkeyCommand.NotifyCanExecuteChanged();
    }

    private async Task ApplyHotkeyAsync()
    {
        var action = CaptureTarget;
        var isPause = action == ShortcutAction.PauseResume;
        var other = isPause ? HotkeyDisplay : PauseHotkeyDisplay;
        // Refusal is given the other action's combo, so the same shortcut cannot be bound to both
        // record and pause/resume.
        var message = HotkeyRules.Refusal(PendingHotkey, other);
        if (message != null)
        {
            HotkeyError = message;
            return;
        }
        // Dictation settings can change between capture and apply, so the conflict is checked
        // again against the current session.
        var dictationMessage = HotkeyRules.DictationConflict(
            PendingHotkey, _session.Current.DictationEnabled,
            DictationKey.Parse(_session.Current.DictationKey));
        if (dictationMessage != null)
        {
            Log.Information("Settings: shortcut {Combo} not applied — it is the dictation key", PendingHotkey);
            HotkeyError = dictationMessage;
            return;
        }
        // The rebinder can still refuse, for example when another program already owns the combo;
        // each failure reason maps to its own message below.
        var combo = PendingHotkey;
        var result = isPause
            ? await _rebinder.RebindPauseAsync(combo)
            : await _rebinder.RebindAsync(combo);
        if (!result.Success)
        {
            HotkeyError = result.Reason switch
            {
                HotkeyRebindFailure.UnparseableOrReserved => HotkeyRules.UnsupportedKeyText,
                HotkeyRebindFailure.UnsupportedKey => HotkeyRules.UnsupportedKeyText,
                HotkeyRebindFailure.ReservedByWindows => HotkeyRules.ReservedText(combo),
                HotkeyRebindFailure.DictationConflict => "Клавиша уже используется для диктовки. Выберите другое сочетание.",
                HotkeyRebindFailure.AlreadyRegistered => "Комбинация занята другим приложением. Выберите другую.",
                HotkeyRebindFailure.UsedByOtherAction => combo + " уже назначено другому действию Ralsavex.",
                _ => "Не удалось зарегистрировать комбинацию. Попробуйте другую.",
            };
            return;
        }
        // The display is updated only after a successful rebind, so a failure leaves the old combo
        // shown and capture stays open for another try.
        if (isPause) PauseHotkeyDisplay = combo;
        else HotkeyDisplay = combo;
        RefreshRegistrationNotes();
        // The check board refers to the old combos, so it is reset once a new one is bound.
        ResetCheck();
        IsCapturingHotkey = false;
        PendingHotkey = "";
        HotkeyError = null;
    }

    private string? RegistrationMessage(string combo, ShortcutAction action)
    {
        var dictationConflict = HotkeyRules.DictationConflict(
            combo, _session.Current.DictationEnabled,
            DictationKey.Parse(_session.Current.DictationKey));
        // A dictation conflict takes precedence over the "taken by another program" note, so at
        // most one note is shown per action.
        if (dictationConflict != null) return dictationConflict;
        bool taken = action == ShortcutAction.PauseResume ? _rebinder.IsPauseTaken : _rebinder.IsTaken;
        return taken ? "Сочетание занято другой программой — Ralsavex его не получит. Выберите другое." : null;
    }

    private void Hydrate()
    {
        _isHydrating = true;
        try
        {
            // The hotkey displays have no change handlers, so loading them here never writes back
            // to the session.
            var s = _session.Current;
            AutoDetectMeetings = s.AutoDetectMeetings;
            AutoRecordEnabled = s.AutoRecordEnabled;
            AutoStopEnabled = s.AutoStopEnabled;
            WatchZoom = s.WatchZoom;
            WatchTelemost = s.WatchTelemost;
            WatchMeet = s.WatchMeet;
            WatchTeams = s.WatchTeams;
            WatchDiscord = s.WatchDiscord;
            HotkeyDisplay = s.Hotkey;
            PauseHotkeyDisplay = s.PauseHotkey;
        }
        finally
        {
            _isHydrating = false;
        }
    }

    partial void OnAutoDetectMeetingsChanged(bool value)
    {
        if (_isHydrating) return;
        // Each flag handler replaces the session record via a with-expression, changing only its
        // own field.
        _session.Update(s => s with { AutoDetectMeetings = value });
    }

    partial void OnAutoRecordEnabledChanged(bool value)
    {
        if (_isHydrating) return;
        _session.Update(s => s with { AutoRecordEnabled = value });
    }

    partial void OnAutoStopEnabledChanged(bool value)
    {
        if (_isHydrating) return;
        _session.Update(s => s with { AutoStopEnabled = value });
    }

    partial void OnWatchZoomChanged(bool value)
    {
        if (_isHydrating) return;
        _session.Update(s => s with { WatchZoom = value });
    }

    partial void OnWatchTelemostChanged(bool value)
    {
        if (_isHydrating) return;
        _session.Update(s => s with { WatchTelemost = value });
    }

    partial void OnWatchMeetChanged(bool value)
    {
        if (_isHydrating) return;
        _session.Update(s => s with { WatchMeet = value });
    }

    partial void OnWatchTeamsChanged(bool value)
    {
        if (_isHydrating) return;
        _session.Update(s => s with { WatchTeams = value });
    }

    partial void OnWatchDiscordChanged(bool value)
    {
        if (_isHydrating) return;
        _session.Update(s => s with { WatchDiscord = value });
    }

    partial void OnIsCapturingHotkeyChanged(bool value)
    {
        ApplyHotkeyCommand.NotifyCanExecuteChanged();
        StartCheckCommand.NotifyCanExecuteChanged();
        // The check is told about capture mode so that shortcut presses are routed to
        // PressedWhileCapturing instead of counting as check hits.
        _check?.SetCapturing(value);
        if (value)
        {
            // ??= keeps a single key-recording handle open even if capture is re-entered; it stays
            // null when no dictation controller was supplied.
            _hotkeyRecording ??= _dictation?.BeginKeyRecording();
        }
        else
        {
            _hotkeyRecording?.Dispose();
            _hotkeyRecording = null;
        }
    }

    partial void OnIsCheckingHotkeysChanged(bool value)
    {
        StartCaptureCommand.NotifyCanExecuteChanged();
        StartPauseCaptureCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// ApplyHotkeyCommand's can-execute depends on PendingHotkey being non-blank, so every change
    /// to it re-evaluates the command.
    /// </summary>
    partial void OnPendingHotkeyChanged(string value) => ApplyHotkeyCommand.NotifyCanExecuteChanged();

    public void Dispose()
    {
        _captureGeneration++; // любой таймер, который успел стартовать, устарел — он тихо выходит
        _rebinder.RegistrationChanged -= OnRegistrationChanged;
        if (_check != null)
        {
            _check.Hit -= OnCheckHit;
            _check.Ended -= OnCheckEnded;
            _check.PressedWhileCapturing -= OnPressedWhileCapturing;
            _check.MeetingRecordingChanged -= OnMeetingRecordingChanged;
            // Capture mode and any running check are released before the view model goes away, so
            // the check is not left routing presses to an unsubscribed handler.
            _check.SetCapturing(false);
            _check.End(ShortcutCheckEnd.Cancelled);
        }
        _hotkeyRecording?.Dispose();
        _hotkeyRecording = null;
        Dictation.Dispose();
    }
}
