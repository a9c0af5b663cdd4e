/*
 * Keeps a dictation settings page in step with the edit session and with the live dictation
 * controller, when there is one. Hydrate copies the saved settings into observable properties
 * while _isHydrating is set, so the change handlers neither save them back nor apply them. After
 * that, each property change is written through _session.Update and applied live. A key recording
 * takes keys from outside through HandleCaptureKey or from the controller's hook through
 * KeyRecorded, guarded by generation counters and closed by a timeout. A probe waits for the
 * selected key and shows its outcome unless a newer probe or a key change overtook it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Shortcuts;
using Ralsavex.Core.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralsavex.App.Settings.ViewModels;

public partial class DictationSettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// How long a key check waits for the key to be pressed.
    /// </summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long the note about a timed-out recording stays visible.
    /// </summary>
    internal static readonly TimeSpan TimeoutMessageLifetime = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The session is the source for Hydrate and the target of every save; KeyConflict also reads
    /// its current hotkeys from here.
    /// </summary>
    private readonly SettingsEditSession _session;
    /// <summary>
    /// May be null: every use is guarded, so changes are still saved but nothing is applied live,
    /// and the probe only resets to None.
    /// </summary>
    private readonly DictationController? _dictation;
    /// <summary>
    /// Captured in the constructor, so controller events are marshalled to whatever context built
    /// the view model; when it is null, handlers run directly on the raising thread.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    /// <summary>
    /// Lazy, so the layouts are asked for at most once and only when KeyWarning is read with right
    /// Alt selected.
    /// </summary>
    private readonly Lazy<bool> _altGrInstalled;
    private readonly TimeSpan _captureLimit;
    /// <summary>
    /// True only inside Hydrate; the change handlers check it to skip saving, applying and clearing
    /// notes while the saved values load.
    /// </summary>
    private bool _isHydrating;

    /// <summary>
    /// Non-null only while a recording is open; StopKeyCapture clears it, and HandleCaptureKey
    /// ignores keys while it is null.
    /// </summary>
    private DictationKeyCapture? _capture;

    /// <summary>
    /// Counts finished recordings, so a keyboard hook that answers late —
    /// after the recording ended — can't pour its key into the *next* one.
    /// </summary>
    private int _captureGeneration;

    /// <summary>
    /// Counts the recording note's own lifetimes, so a message fades on
    /// its own clock without knowing — or caring — which message it is.
    /// </summary>
    private int _messageGeneration;

    /// <summary>
    /// Holds only the latest probe's source; a new recording, a new probe, a key change and Dispose
    /// all cancel it.
    /// </summary>
    private CancellationTokenSource? _probeCts;
    /// <summary>
    /// The handle from BeginKeyRecording; StopKeyCapture disposes it to end the controller's
    /// recording.
    /// </summary>
    private IDisposable? _keyRecording;

    /// <summary>
    /// Whether this recording is answered through the keyboard hook. Read
    /// once when the recording begins: a hook that's installed has to stay
    /// in charge until the recording ends.
    /// </summary>
    private bool _captureViaHook;

    [ObservableProperty] private bool _dictationEnabled;
    [ObservableProperty] private bool _dictationKeepsClipboard;
    [ObservableProperty] private bool _dictationHistoryEnabled;

    /// <summary>
    /// Hydrate replaces this default with the parsed saved key.
    /// </summary>
    [ObservableProperty]
    private DictationKey _selectedKey = DictationKey.Default;

    [ObservableProperty]
    private bool _isCapturingKey;

    [ObservableProperty] private string? _recordMessage;

    /// <summary>
    /// While this is Waiting the probe command is disabled, so the button can't start a second
    /// probe.
    /// </summary>
    [ObservableProperty]
    private DictationProbeStatus _probeStatus;

    [ObservableProperty] private string? _probeFailureText;

    public DictationSettingsViewModel(SettingsEditSession session, DictationController? dictation)
        : this(session, dictation, AltGrLayouts.AnyInstalled, DictationController.KeyRecordingLimit)
    {
    }

    /// <param name="altGrInstalled">Asked lazily, only when the right Alt key
    /// is selected. Tests supply it, because it asks Windows which
    /// keyboard layouts are installed.</param>
    /// <param name="captureLimit">How long a key recording waits before
    /// nobody presses anything. Shortened in tests.</param>
    internal DictationSettingsViewModel(
        SettingsEditSession session,
        DictationController? dictation,
        Func<bool> altGrInstalled,
        TimeSpan captureLimit)
    {
        _session = session;
        _dictation = dictation;
        _ui = SynchronizationContext.Current;
        _altGrInstalled = new Lazy<bool>(altGrInstalled);
        _captureLimit = captureLimit;

        // A recording already open makes StartKeyCapture return at once, so repeated clicks are
        // ignored.
        StartKeyCaptureCommand = new RelayCommand(StartKeyCapture);
        CancelKeyCaptureCommand = new RelayCommand(() => StopKeyCapture());
        ResetKeyCommand = new RelayCommand(() =>
        {
            // Recording is stopped and the note cleared before the key changes; if the key is
            // already the default, the setter sees no change and nothing is saved.
            StopKeyCapture();
            ClearRecordMessage();
            SelectedKey = DictationKey.Default;
        });
        // This condition is re-evaluated only because the DictationEnabled, IsCapturingKey and
        // ProbeStatus handlers call NotifyCanExecuteChanged.
        ProbeKeyCommand = new AsyncRelayCommand(ProbeKeyAsync,
            () => DictationEnabled && !IsCapturingKey && ProbeStatus != DictationProbeStatus.Waiting);

        // Runs before the StateChanged subscription, so loading the saved values never saves or
        // applies them.
        Hydrate();

        // Removed again in Dispose.
        if (_dictation is not null)
            _dictation.StateChanged += OnDictationStateChanged;
    }

    public string ToggleTitle => SelectedKey.ToggleTitle;
    public string UsageHint => SelectedKey.UsageHint;

    public string CaptureHint =>
        "Нажмите и отпустите одну клавишу: правый Alt, правый Ctrl или F1–F24. Esc — отмена.";

    public string TradeOff => SelectedKey.TradeOff;

    /// <summary>
    /// Right Alt is the AltGr key on any layout with an AltGr plane, not
    /// only on a layout that *calls* itself AltGr. On those, keeping
    /// dictation on right Alt makes the extra characters impossible to type.
    /// </summary>
    public string? KeyWarning =>
        SelectedKey == DictationKey.RightAlt && _altGrInstalled.Value
            ? "На одной из ваших раскладок правый Alt работает как AltGr и набирает " +
              "дополнительные символы. Пока диктовка на правом Alt, эти символы не " +
              "набрать — выберите правый Ctrl или F-клавишу."
            : null;

    /// <summary>
    /// Why dictation isn't working, when it's enabled but unavailable.
    /// </summary>
    public string? NotWorkingWarning =>
        DictationEnabled
            ? _dictation?.UnavailableReason is { } reason ? DictationKey.NotWorkingText(reason) : null
            : null;

    /// <summary>
    /// False during a recording, so Reset can't race the key being recorded.
    /// </summary>
    public bool CanResetKey => SelectedKey != DictationKey.Default && !IsCapturingKey;

    /// <summary>
    /// The presets, plus the selected key when it isn't one of them.
    /// </summary>
    public IReadOnlyList<DictationKey> KeyChoices =>
        SelectedKey.IsPreset
            ? DictationKey.Presets
            : [.. DictationKey.Presets, SelectedKey];

    public string InsertionHint =>
        "В окне администратора, удалённого рабочего стола или виртуальной машины " +
        "текст остаётся в буфере: вставьте его вручную. В поле пароля диктовка не " +
        "вставляет и не сохраняет текст.";

    /// <summary>The same button, waiting on its own answer, so it doesn't read as a word that was cut short.</summary>
    public string ProbeButtonText =>
        ProbeStatus == DictationProbeStatus.Waiting ? "Жду нажатия…" : "Проверить клавишу";

    /// <summary>What the button's result says.</summary>
    public string? ProbeText =>
        ProbeStatus switch
        {
            DictationProbeStatus.Waiting => SelectedKey.ProbeWaitingText,
            DictationProbeStatus.Ok => "Клавиша доходит до Ralsavex.",
            DictationProbeStatus.Failed => ProbeFailureText,
            _ => DictationEnabled ? null : "Включите диктовку, чтобы проверить.",
        };

    private void Hydrate()
    {
        // The finally block clears the flag even if parsing the saved key throws, so later changes
        // are still saved.
        _isHydrating = true;
        try
        {
            RalsavexSettings current = _session.Current;
            DictationEnabled = current.DictationEnabled;
            DictationKeepsClipboard = current.DictationKeepsClipboard;
            DictationHistoryEnabled = current.DictationHistoryEnabled;
            SelectedKey = DictationKey.Parse(current.DictationKey);
        }
        finally
        {
            _isHydrating = false;
        }
    }

    public IRelayCommand StartKeyCaptureCommand { get; }
    public IRelayCommand CancelKeyCaptureCommand { get; }
    public IRelayCommand ResetKeyCommand { get; }
    public IAsyncRelayCommand ProbeKeyCommand { get; }

    /// <summary>Two-way binding for the key picker's ComboBox.</summary>
    public DictationKey PickerKey
    {
        get => SelectedKey;
        set
        {
            // A null from the ComboBox and a re-selection of the same key are ignored.
            if (value is null || value == SelectedKey) return;
            // A clashing choice leaves SelectedKey unchanged and only shows the reason.
            if (KeyConflict(value) is { } clash) { ShowRecordMessage(clash); return; }
            StopKeyCapture();
            SelectedKey = value;
        }
    }

    /// <summary>
    /// The same answer the settings page would give for one more dictation
    /// key, decided *before* the key is taken: a key that can't be saved
    /// must not be installed either.
    /// </summary>
    private string? KeyConflict(DictationKey key) =>
        HotkeyRules.DictationConflict(_session.Current.Hotkey, enabled: true, key)
        ?? HotkeyRules.DictationConflict(_session.Current.PauseHotkey, enabled: true, key);

    private void OnDictationStateChanged(object? sender, EventArgs e)
    {
        // The engine announces this from its own thread.
        if (_ui is null) { NotifyDiagnostics(); return; }
        // Post queues the update on the UI context rather than raising PropertyChanged from the
        // engine's thread.
        _ui.Post(_ => NotifyDiagnostics(), null);
    }

    private void NotifyDiagnostics() => OnPropertyChanged(nameof(NotWorkingWarning));

    // ------------------------------------------------------------- capture

    private void StartKeyCapture()
    {
        if (IsCapturingKey) return;

        // A recording replaces a probe: the probe is the person testing the
        // *old* key, and a new recording means they've stopped doing that.
        _probeCts?.Cancel();
        // Resetting to None clears the result that belonged to the old key.
        ProbeStatus = DictationProbeStatus.None;

        // Each recording gets a fresh DictationKeyCapture, so nothing half-pressed carries over
        // from an earlier one.
        _capture = new DictationKeyCapture();
        ClearRecordMessage();
        IsCapturingKey = true;
        _keyRecording = _dictation?.BeginKeyRecording();
        // The number taken here ties the timeout to this recording alone.
        int generation = ++_captureGeneration;

        // Read once; StopKeyCapture unsubscribes only when this was set, keeping the subscription
        // balanced.
        _captureViaHook = _dictation?.RecordsKeysThroughHook == true;
        if (_captureViaHook)
            _dictation!.KeyRecorded += OnKeyRecorded;

        // Not awaited. Example: record (generation 1), cancel (2), record again (3); the first
        // timeout wakes, sees 1 ≠ 3 and leaves the new recording open.
        _ = CaptureTimeoutAsync(generation);
    }

    /// <summary>
    /// Whether the open key recording is answered through the keyboard hook.
    /// </summary>
    public bool CaptureViaHook => IsCapturingKey && _captureViaHook;

    private void OnKeyRecorded(int vk, bool isDown)
    {
        // Read on the hook's thread when the key arrives, before posting; if StopKeyCapture bumps
        // the counter first, the posted callback drops the key.
        int generation = _captureGeneration;
        if (_ui is null) { CompleteHookCapture(); return; }
        _ui.Post(_ => CompleteHookCapture(), null);

        void CompleteHookCapture()
        {
            // A key that arrives after its recording ended must not answer
            // the next one.
            if (generation != _captureGeneration) return;
            HandleHookKey(vk, isDown);
        }
    }

    /// <summary>
    /// A key the hook recorded for an open recording.
    /// </summary>
    internal void HandleHookKey(int vk, bool isDown)
    {
        // Also drops keys once the recording has ended or when it never used the hook.
        if (!_captureViaHook) return;
        // The hook path has no repeat flag, so every hook key counts as a fresh press.
        HandleCaptureKey(vk, isDown, isRepeat: false);
    }

    /// <summary>
    /// No recording outlives this long with nothing pressed — every window
    /// left open would otherwise keep intercepting the keyboard. It says
    /// so rather than closing silently.
    /// </summary>
    private async Task CaptureTimeoutAsync(int generation)
    {
        await Task.Delay(_captureLimit);
        // Nothing happens if the recording already ended or a newer one replaced it.
        if (!IsCapturingKey || generation != _captureGeneration) return;

        StopKeyCapture();
        ShowRecordMessage("Время вышло — нажмите «Задать свою клавишу…» ещё раз.", TimeoutMessageLifetime);
    }

    public void HandleCaptureKey(int vk, bool isDown, bool isRepeat)
    {
        // Keys arriving outside a recording are ignored.
        if (!IsCapturingKey || _capture is null) return;

        KeyCaptureOutcome outcome = _capture.Handle(vk, isDown, isRepeat);
        switch (outcome.Status)
        {
            case KeyCaptureStatus.Captured:
                RecordMessage = null;

                DictationKey captured = outcome.Key!;
                // On a clash the recording stays open with the reason shown, so the person can
                // press another key.
                if (KeyConflict(captured) is { } clash)
                {
                    ShowRecordMessage(clash);
                    break;
                }

                // The key is set before stopping; OnSelectedKeyChanged then saves it, applies it
                // and clears the note.
                SelectedKey = captured;
                StopKeyCapture();
                break;

            // A rejected key keeps the recording open; only the note changes.
            case KeyCaptureStatus.Rejected:
                ShowRecordMessage(outcome.Message!);
                break;

            case KeyCaptureStatus.Cancelled:
                RecordMessage = null;
                StopKeyCapture();
                break;
        }
    }

    public void StopKeyCapture()
    {
        if (!IsCapturingKey) return;

        // Bumping the generation makes pending hook callbacks and the pending timeout of this
        // recording do nothing.
        _captureGeneration++;
        _capture = null;
        if (_captureViaHook && _dictation is not null)
            _dictation.KeyRecorded -= OnKeyRecorded;
        _captureViaHook = false;
        IsCapturingKey = false;
        // Disposed last, after the view model no longer listens, to end the controller's
        // recording.
        _keyRecording?.Dispose();
        _keyRecording = null;
    }

    private void ClearRecordMessage()
    {
        // Bumped so a pending fade can't clear a note shown later.
        _messageGeneration++;
        RecordMessage = null;
    }

    /// <summary>
    /// Shows a note and, when `lifetime` is given, takes it back after that
    /// long — unless a newer note has replaced it in the meantime.
    /// </summary>
    private void ShowRecordMessage(string text, TimeSpan? lifetime = null)
    {
        // Example: a timeout note takes generation 5 with eight seconds; a clash note at three
        // seconds takes 6; at eight seconds the fade sees 5 ≠ 6 and the clash note stays.
        int generation = ++_messageGeneration;
        RecordMessage = text;
        if (lifetime is { } wait) _ = HideRecordMessageAsync(generation, wait);
    }

    private async Task HideRecordMessageAsync(int generation, TimeSpan lifetime)
    {
        await Task.Delay(lifetime);
        if (generation == _messageGeneration) RecordMessage = null;
    }

    // --------------------------------------------------------------- probe

    private async Task ProbeKeyAsync()
    {
        ClearRecordMessage();

        // Without a controller, or with dictation off, the probe only resets the status.
        if (_dictation is null || !DictationEnabled) { ProbeStatus = DictationProbeStatus.None; return; }

        _probeCts?.Cancel();
        var cts = _probeCts = new CancellationTokenSource();
        // The key is snapshotted so a result for an older key can be recognised and dropped.
        DictationKey key = SelectedKey;
        ProbeStatus = DictationProbeStatus.Waiting;

        DictationProbeResult result = await _dictation.ProbeKeyAsync(ProbeTimeout, cts.Token);
        // A cancelled probe or a key changed during the wait leaves the status as the newer action
        // set it.
        if (cts.IsCancellationRequested || SelectedKey != key) return;

        switch (result)
        {
            case DictationProbeResult.Reached:
                ProbeStatus = DictationProbeStatus.Ok;
                break;
            case DictationProbeResult.TimedOut:
                ProbeFailureText = key.ProbeFailureText;
                ProbeStatus = DictationProbeStatus.Failed;
                break;
            default:
                // Any result other than Reached or TimedOut is explained by the controller's
                // reason, and DictationEnabled is read again because it may have changed during
                // the wait.
                string? reason = DictationEnabled ? _dictation!.UnavailableReason : null;
                ProbeFailureText = reason is null ? "Включите диктовку, чтобы проверить." : DictationKey.NotWorkingText(reason);
                ProbeStatus = DictationProbeStatus.Failed;
                break;
        }
    }

    // --------------------------------------------------------------- save

    partial void OnDictationEnabledChanged(bool value)
    {
        // Enabling dictation on a key that clashes with a hotkey is refused,
        // with the reason shown.
        if (!_isHydrating && value && KeyConflict(SelectedKey) is { } clash)
        {
            // This nested set runs the handler again with false, which saves and applies false and
            // resets the probe; the clash note is shown afterwards, so that call's
            // ClearRecordMessage doesn't hide it.
            DictationEnabled = false;
            ShowRecordMessage(clash);
            return;
        }

        if (!_isHydrating) ClearRecordMessage();
        // These notifications run during hydration too, so the first display matches the loaded
        // state.
        OnPropertyChanged(nameof(ProbeText));
        OnPropertyChanged(nameof(NotWorkingWarning));
        ProbeKeyCommand.NotifyCanExecuteChanged();

        if (_isHydrating) return;

        _session.Update(s => s with { DictationEnabled = value });
        // Applied after saving, so the controller follows a value the session already holds.
        _dictation?.ApplyEnabled(value);

        // A result from an enabled key means nothing once dictation is off.
        if (!value) ProbeStatus = DictationProbeStatus.None;
    }

    partial void OnDictationKeepsClipboardChanged(bool value)
    {
        // Only real changes are saved, never the values Hydrate loads.
        if (!_isHydrating)
            _session.Update(s => s with { DictationKeepsClipboard = value });
    }

    partial void OnDictationHistoryEnabledChanged(bool value)
    {
        if (!_isHydrating)
        {
            _session.Update(s => s with { DictationHistoryEnabled = value });
            // Applied live only after a real change; hydrated values are already in the
            // controller's hands.
            _dictation?.ApplyHistoryEnabled(value);
        }
    }

    partial void OnSelectedKeyChanged(DictationKey value)
    {
        // Every phrase follows the key, so what the person reads matches
        // what they pressed.
        OnPropertyChanged(nameof(ToggleTitle));
        // Every derived text is refreshed even while hydrating, since bindings may already be
        // attached.
        OnPropertyChanged(nameof(UsageHint));
        OnPropertyChanged(nameof(TradeOff));
        OnPropertyChanged(nameof(KeyWarning));
        OnPropertyChanged(nameof(CanResetKey));
        OnPropertyChanged(nameof(KeyChoices));
        OnPropertyChanged(nameof(PickerKey));
        OnPropertyChanged(nameof(ProbeText));

        // Below this point the key is saved and applied, which loading must not do.
        if (_isHydrating) return;

        // Any running probe tested the previous key, so it is cancelled and its status reset.
        _probeCts?.Cancel();
        ProbeStatus = DictationProbeStatus.None;
        ClearRecordMessage();

        // Stored as RawValue, the same form Hydrate parses back with DictationKey.Parse.
        _session.Update(s => s with { DictationKey = value.RawValue });
        _dictation?.ApplyKey(value);
    }

    partial void OnIsCapturingKeyChanged(bool value)
    {
        // Both CanResetKey and the probe command depend on whether a recording is open.
        OnPropertyChanged(nameof(CanResetKey));
        ProbeKeyCommand.NotifyCanExecuteChanged();
    }

    partial void OnProbeStatusChanged(DictationProbeStatus value)
    {
        // The result text and the button text both depend on the status.
        OnPropertyChanged(nameof(ProbeText));
        OnPropertyChanged(nameof(ProbeButtonText));
        ProbeKeyCommand.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        // Ends any recording first, which also unsubscribes from KeyRecorded and disposes the
        // recording handle.
        StopKeyCapture();
        _probeCts?.Cancel();

        if (_dictation is not null)
            _dictation.StateChanged -= OnDictationStateChanged;
    }
}
