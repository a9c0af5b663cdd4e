/*
 * Keeps the main window's state in step with the recording coordinator, the processing queue, the
 * bundled model, hotkeys, pairing and server status, whose events can arrive on any thread. Each
 * handler passes its work through the UI dispatcher, and most of them end in RecomputeViewState.
 * That method picks one ViewState by fixed priority, then refreshes the texts, the status bar,
 * command availability and the recording timer from it. The pairing state is read asynchronously
 * and guarded by a shared generation counter and a disposed flag, so a late or stale result is
 * dropped. The Settings and Wizard pages each live in their own DI scope, created when the page is
 * entered and disposed when it is left.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.App.HotKey;
using Ralsavex.App.Onboarding;
using Ralsavex.App.Settings;
using Ralsavex.Core;
using Ralsavex.Core.App;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Onboarding;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MainPage = Ralsavex.App.Main.MainPage;

namespace Ralsavex.App.Main;

/// <summary>
/// File overview:
/// UI-free view model of the main window. It exposes the setup / model / idle / recording /
/// processing and error states, drives the recording start/stop/pause commands, navigates Home /
/// Settings / Wizard by swapping the displayed page and disposing each page's DI scope, and shows
/// the server connection status. All properties are ObservableObject-backed so XAML can bind.
/// Processing can still start another recording; only Starting and Stopping block the Start command.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Source of Mode, IsPaused, CanRetryStop, StopReason and elapsed time; ComputeViewState gives
    /// its Starting, Stopping and Recording modes priority over every other state.
    /// </summary>
    private readonly IMeetingCoordinator _coordinator;
    private readonly IProcessingQueue _queue;
    private readonly IDeviceTokenStore _tokens;
    private readonly ISettingsStore _settings;
    private readonly IHotKeyRebinder _hotkeyRebinder;
    private readonly IServiceProvider _sp;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// When present, the token is read per server origin, and a read whose origin changed while it
    /// ran is discarded in HydrateAsync.
    /// </summary>
    private readonly IServerEndpointProvider? _endpoint;
    /// <summary>
    /// Incremented by every HydrateAsync, every pairing notification without an endpoint, and
    /// Dispose. A queued pairing update applies only if the counter still equals the value it
    /// captured. For example, a read takes 5, a notification takes 6, and the read's late result is
    /// dropped because 5 is not 6.
    /// </summary>
    private long _pairingGeneration;
    /// <summary>
    /// 0 while live, 1 after Dispose; set with Interlocked.Exchange so Dispose runs once, and
    /// checked both before and inside queued UI callbacks.
    /// </summary>
    private int _disposed;
    private readonly IPairingStateNotifier? _pairedNotifier;
    private readonly IPairingMethodSource? _pairingMethod;
    private readonly ILogger<MainWindowViewModel> _log;
    /// <summary>
    /// Starts (true) or stops (false) a DispatcherTimer, so Tick runs on the UI thread;
    /// ManageRecordingTimer keeps it running only while ViewState is Recording. Made at the first
    /// Recording (on the UI thread, as every recompute runs), so until then no WPF type loads.
    /// </summary>
    private Action<bool>? _recordingTimer;
    /// <summary>
    /// Written only inside dispatcher callbacks. It starts false, so until the first HydrateAsync
    /// completes an idle window shows SetupNeeded.
    /// </summary>
    private volatile bool _isPaired;
    /// <summary>
    /// Set when the token read threw. It forces the Error state while leaving _isPaired at its last
    /// known value, and a successful read or pairing notification clears it.
    /// </summary>
    private volatile bool _credentialUnavailable;

    /// <summary>
    /// Set and cleared together with _settingsVm; _settingsVm being non-null is the test for
    /// whether a settings scope exists.
    /// </summary>
    private IServiceScope? _settingsScope;
    private SettingsViewModel? _settingsVm;

    /// <summary>
    /// Set and cleared together with _wizardVm; while set, the wizard is also subscribed to and
    /// attached to the wizard coordinator.
    /// </summary>
    private IServiceScope? _wizardScope;
    private SetupWizardViewModel? _wizardVm;

    /// <summary>
    /// Changed only by the navigation methods and FallBackToHome, and only after their scope work
    /// has succeeded.
    /// </summary>
    [ObservableProperty] private MainPage _currentPage;
    [ObservableProperty] private SetupWizardReason _wizardReason;
    [ObservableProperty] private SettingsTab? _settingsInitialTab;
    /// <summary>
    /// Passed back into SettingsTabSelection.IndexFor on each settings navigation, so the previous
    /// selection can influence the next one.
    /// </summary>
    [ObservableProperty] private int _selectedSettingsTabIndex;
    /// <summary>
    /// Written only by RecomputeViewState; CanStart and CanStop read it, so commands change state
    /// only after a recompute.
    /// </summary>
    [ObservableProperty] private MainViewState _viewState;

    /// <summary>
    /// Server connection state shown in the status bar.
    /// </summary>
    [ObservableProperty] private ConnectionState _serverConnection;

    private readonly IServerStatusFeed? _serverStatus;

    /// <summary>
    /// The tracked job's TranscriptionProgress, or 0 when no job is tracked; the stage label turns
    /// it into a percent by multiplying by 100.
    /// </summary>
    [ObservableProperty] private double _progressValue;

    [ObservableProperty] private string _pageTitle = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _timerText = "00:00:00";
    [ObservableProperty] private string _processingStageText = "";
    [ObservableProperty] private string _errorTitle = "";
    [ObservableProperty] private string _errorDetail = "";
    /// <summary>
    /// Starts with the Code method's caption; ApplyTextsForState replaces it with the current
    /// method's caption once SetupNeeded is shown.
    /// </summary>
    [ObservableProperty] private string _setupButtonText = PairingTexts.SetupButton(PairingMethod.Code);
    [ObservableProperty] private string _statusBarText = "";
    [ObservableProperty] private bool _statusBarShowDot = true;
    /// <summary>
    /// Label for the default connection state, shown until the first ApplyStatusBar.
    /// </summary>
    [ObservableProperty] private string _serverStatusText = ConnectionStatusView.Label(default(ConnectionState));
    [ObservableProperty] private bool _isProgressIndeterminate = true;

    /// <summary>
    /// Bar heights of the waveform drawn in the window.
    /// </summary>
    public IReadOnlyList<double> WaveformBars { get; } = new double[]
    {
        8, 14, 22, 25, 19, 11, 6, 8, 17, 24, 19, 14, 8, 6, 11,
        17, 19, 24, 25, 21, 14, 8, 6, 11, 16, 8, 6, 11, 17, 14,
    };

    /// <summary>
    /// Settings view model for the embedded Settings page.
    /// </summary>
    public SettingsViewModel? Settings => _settingsVm;

    /// <summary>
    /// Setup wizard view model for the embedded Wizard page.
    /// </summary>
    public SetupWizardViewModel? Wizard => _wizardVm;

    /// <summary>
    /// CanExecute comes from CanStart or CanStop; RecomputeViewState re-raises CanExecuteChanged
    /// after every state change.
    /// </summary>
    public IAsyncRelayCommand StartRecordingCommand { get; }
    public IAsyncRelayCommand StopRecordingCommand { get; }
    public IAsyncRelayCommand TogglePauseCommand { get; }

    /// <summary>
    /// Read live from the coordinator; the window sees a change only because
    /// OnCoordinatorPropertyChanged raises this property when IsPaused changes.
    /// </summary>
    public string PauseButtonText => _coordinator.IsPaused ? "Продолжить" : "Пауза";

    /// <summary>
    /// Passes no tab, so SettingsTabSelection chooses which tab is shown.
    /// </summary>
    public IRelayCommand OpenSettingsCommand { get; }

    // Opens the settings tab where the model problem can be fixed. Keyed on the same
    // ModelActionOpensConnection signal as ModelActionText so the button and its caption
    // never disagree about the target tab.
    public IRelayCommand OpenModelSettingsCommand { get; }

    /// <summary>
    /// Its caption is RetryButtonText, which RecomputeViewState refreshes alongside ViewState.
    /// </summary>
    public IAsyncRelayCommand RetryCommand { get; }

    /// <summary>
    /// Enabled while a job is running or any job is pending; re-evaluated in RecomputeViewState.
    /// </summary>
    public IAsyncRelayCommand CancelProcessingCommand { get; }

    /// <summary>
    /// Cleared at the start of each cancellation and set to the user-facing description when the
    /// cancel call throws.
    /// </summary>
    [ObservableProperty] private string? _processingActionError;

    /// <summary>
    /// The one job whose PropertyChanged is subscribed; replaced only on the UI thread in
    /// OnCurrentJobChanged, which unsubscribes the old job first, so at most one subscription
    /// exists.
    /// </summary>
    private ProcessingJob? _trackedJob;

    /// <summary>
    /// Caption of the retry button: retry a failed stop, open the recordings folder after a stop
    /// with a reason, or a plain retry.
    /// </summary>
    public string RetryButtonText => _coordinator.CanRetryStop
        ? "Повторить остановку"
        : _coordinator.State.StopReason.HasValue
            ? "Открыть папку записей"
            : "Повторить";

    /// <summary>
    /// Refreshed in every RecomputeViewState, because model health and router availability can
    /// change without any ViewState change.
    /// </summary>
    public string ModelActionText => ModelActionOpensConnection
        ? "Открыть «Настройки → Подключение»"
        : "Открыть «Настройки → Модель»";

    /// <summary>
    /// True when a recognition router is available and the bundled model itself is healthy,
    /// so the model action points at the Connection tab instead of the Model tab.
    /// </summary>
    private bool ModelActionOpensConnection =>
        _sp.GetService<IRecognitionRouter>() is not null
        && !BundledModelProblem().HasValue;

    /// <summary>
    /// The bundled-model problem with its caption. Null means the bundled model is healthy.
    /// </summary>
    private (GigaAmModelFault fault, string caption)? BundledModelProblem()
    {
        // A fault alone does not count as a problem: the caption must also be non-null. A fault
        // for which RecognitionProblem returns null yields null, the same as a healthy model.
        var fault = GigaAmModel.PeekFault();
        return fault is { } value
            && BundledModelTexts.RecognitionProblem(value,
                modelDownloadsDisabled: _sp.GetService<IRecognitionRouter>()?.ModelDownloadsDisabled ?? false) is { } caption
            ? (value, caption)
            : null;
    }

    /// <summary>
    /// Runs the setup wizard for a missing device token from the main window.
    /// </summary>
    public IAsyncRelayCommand RunSetupCommand { get; }

    /// <summary>Return button on the wizard step: navigates back to the home page.</summary>
    public IRelayCommand BackToHomeCommand { get; }

    /// <summary>Cancel button on the Done step: navigates back to the home page.</summary>
    public IRelayCommand CancelWizardCommand { get; }

    /// <summary>
    /// Idle-state hint rendered from the configured hotkey and whether its registration is taken.
    /// </summary>
    public string HotkeyHint => HotkeyHintText.For(_settings.Current.Hotkey, _hotkeyRebinder.IsTaken);

    /// <summary>
    /// Pause-while-recording hint, rendered from the registered pause hotkey.
    /// </summary>
    public string PauseHotkeyHint => Tray.TrayIconStatusFormatter.GestureText(
        _hotkeyRebinder.PauseHotkey,
        _hotkeyRebinder.IsPauseTaken);

    /// <summary>
    /// Completed wizard step hint rendered from the configured start hotkey.
    /// </summary>
    public string SetupDoneHint => UiTexts.SetupDone(_settings.Current.Hotkey);

    /// <summary>
    /// Creates the view model and subscribes to the coordinator, queue, model, hotkey, pairing and
    /// server-status events.
    /// </summary>
    /// <param name="coordinator">Recording lifecycle owner.</param>
    /// <param name="queue">Transcription and upload queue.</param>
    /// <param name="tokens">Device token store used for pairing state.</param>
    /// <param name="settings">Settings store for hotkey hints and the server address.</param>
    /// <param name="hotkeyRebinder">Hotkey registration controls and events.</param>
    /// <param name="sp">Service provider used to create DI scopes.</param>
    /// <param name="dispatcher">UI dispatcher marshaling external events to the UI thread.</param>
    /// <param name="log">Logger for actions and navigation failures.</param>
    /// <param name="pairedNotifier">
    /// Signals that the pairing state changed outside this view model.
    /// </param>
    /// <param name="endpoint">Current server endpoint, when a server is configured.</param>
    public MainWindowViewModel(
        IMeetingCoordinator coordinator,
        IProcessingQueue queue,
        IDeviceTokenStore tokens,
        ISettingsStore settings,
        IHotKeyRebinder hotkeyRebinder,
        IServiceProvider sp,
        IUiDispatcher dispatcher,
        ILogger<MainWindowViewModel> log,
        IPairingStateNotifier? pairedNotifier = null,
        IServerEndpointProvider? endpoint = null)
    {
        _coordinator = coordinator;
        _queue = queue;
        _tokens = tokens;
        _endpoint = endpoint;
        _settings = settings;
        _hotkeyRebinder = hotkeyRebinder;
        _sp = sp;
        _dispatcher = dispatcher;
        _pairedNotifier = pairedNotifier;
        _log = log;

        // These handlers may be raised on other threads, so each one marshals through _dispatcher.
        // Dispose removes every subscription, including the one on the static GigaAmModel event,
        // which would otherwise keep this instance reachable.
        _coordinator.PropertyChanged += OnCoordinatorPropertyChanged;
        _queue.PendingCountChanged += OnQueuePendingCountChanged;
        _queue.CurrentJobChanged += OnCurrentJobChanged;
        GigaAmModel.VerificationCompleted += OnGigaAmVerificationCompleted;
        _hotkeyRebinder.HotkeyChanged += OnHotkeyChanged;
        _hotkeyRebinder.RegistrationChanged += OnHotkeyRegistrationChanged;
        _hotkeyRebinder.PauseHotkeyChanged += OnPauseHotkeyChanged;
        if (_pairedNotifier is not null)
        {
            _pairedNotifier.PairingStateChanged += OnPairingStateChanged;
        }

        // Resolved from the provider and optional; without it the setup texts use the Code pairing
        // method.
        _pairingMethod = sp.GetService<IPairingMethodSource>();
        if (_pairingMethod is not null)
        {
            _pairingMethod.Changed += OnPairingMethodChanged;
        }

        // Optional; without a feed, ApplyStatusBar derives the connection state from a default
        // ServerStatus.
        _serverStatus = sp.GetService<IServerStatusFeed>();
        if (_serverStatus is not null)
        {
            _serverStatus.Changed += OnServerStatusChanged;
        }

        StartRecordingCommand = new AsyncRelayCommand(StartRecordingAsync, CanStart);
        StopRecordingCommand = new AsyncRelayCommand(StopRecordingAsync, CanStop);
        TogglePauseCommand = new AsyncRelayCommand(TogglePauseAsync);
        OpenSettingsCommand = new RelayCommand(() => NavigateToSettings(null));
        OpenModelSettingsCommand = new RelayCommand(() => NavigateToSettings(
            ModelActionOpensConnection ? SettingsTab.Connection : SettingsTab.Model));
        RetryCommand = new AsyncRelayCommand(RetryAsync);
        // The predicate reads the queue live, so it depends on the NotifyCanExecuteChanged call in
        // RecomputeViewState.
        CancelProcessingCommand = new AsyncRelayCommand(
            CancelProcessingAsync,
            () => _queue.CurrentJob is not null || _queue.PendingCount > 0);
        // Failures are only logged; the window state is left to the regular event flow.
        RunSetupCommand = new AsyncRelayCommand(async () =>
        {
            try
            {
                await _sp.GetRequiredService<ISetupWizardCoordinator>()
                    .ShowAsync(SetupWizardReason.MissingToken, CancellationToken.None)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Setup wizard from the main window failed");
            }
        });
        BackToHomeCommand = new RelayCommand(NavigateToHome);
        CancelWizardCommand = new RelayCommand(NavigateToHome);

        // Initial state before any pairing read; _isPaired is still false here, so an idle window
        // starts in SetupNeeded.
        RecomputeViewState();
    }

    /// <summary>
    /// Reads the stored device token off the UI thread, then applies the pairing state with a
    /// generation fence so a newer read or notification wins.
    /// </summary>
    public async Task HydrateAsync()
    {
        // Skips the token read entirely once disposed.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // The generation is claimed before the read, so any notification or later read that starts
        // meanwhile supersedes this one.
        long generation = Interlocked.Increment(ref _pairingGeneration);
        // The origin is captured now and compared again on the UI thread, so a token read for a
        // server that has since changed is not applied.
        string? origin = _endpoint is null ? null : ServerOrigin.Current(_endpoint);

        bool? paired = null;
        bool unavailable = false;
        try
        {
            string? token;
            if (_endpoint is null)
            {
                token = await _tokens.GetDeviceTokenAsync(CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                // With an endpoint but no current origin, the token is null and the device counts
                // as unpaired.
                token = origin is null
                    ? null
                    : await _tokens.GetDeviceTokenForServerAsync(
                        new Uri(origin), CancellationToken.None).ConfigureAwait(false);
            }
            // A null or empty token means unpaired; any other value means paired.
            paired = !string.IsNullOrEmpty(token);
        }
        catch (CredentialStoreUnavailableException exception)
        {
            // An unreadable credential store is not a missing pairing: keep the last known state.
            unavailable = true;
            _log.LogWarning(exception,
                "Credential store unavailable; keeping the last known pairing state");
        }
        catch (Exception ex)
        {
            // Any other read failure is treated like an unavailable store: paired stays null, so
            // the last known pairing is kept and the Error state is shown.
            unavailable = true;
            _log.LogWarning(ex, "Device token could not be read; preserving pairing state");
        }
        // The read continues on a pool thread because of ConfigureAwait(false), so the state
        // update must be marshaled back to the UI thread.
        await _dispatcher.InvokeAsync(() =>
        {
            // Drops the result if the view model was disposed, a newer read or notification took a
            // later generation, or the server origin changed during the read.
            if (Volatile.Read(ref _disposed) != 0
                || generation != Volatile.Read(ref _pairingGeneration)
                || (_endpoint is not null && origin != ServerOrigin.Current(_endpoint)))
                return;

            // Null after a failure, so a failed read never flips a paired device to unpaired.
            if (paired.HasValue)
            {
                _isPaired = paired.Value;
            }
            // A successful read clears an earlier unavailable flag; a failed one sets it.
            _credentialUnavailable = unavailable;
            RecomputeViewState();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Navigates to the home page: disposes the settings and wizard scopes.
    /// </summary>
    public async void NavigateToHome()
    {
        // Capture scope identities before any await, so only a disposal of these exact scopes
        // is treated as a harmless race.
        var settingsScopeObjectName = _settingsScope?.GetType().Name;
        var wizardScopeObjectName = _wizardScope?.GetType().Name;
        try
        {
            // The settings scope is disposed synchronously, then the wizard scope asynchronously.
            // The page switches to Home only after both succeed; otherwise one of the handlers
            // below runs instead.
            DisposeSettingsScope();
            await DisposeWizardScopeAsync().ConfigureAwait(true);
            CurrentPage = MainPage.Home;
            PageTitle = "";
            // Refreshes the status bar for the home page, which FallBackToHome does not do.
            ApplyStatusBar();
        }
        // A navigation scope disposed by a concurrent teardown (for example at shutdown) is
        // harmless: log a warning instead of falling back to Home.
        catch (ObjectDisposedException ex) when (IsNavigationScopeDisposal(
            ex, settingsScopeObjectName, wizardScopeObjectName))
        {
            _log.LogWarning(ex, "NavigateToHome ignored scope-disposal race");
        }
        // A cancelled dispose-wait during shutdown makes the pending navigation moot.
        catch (OperationCanceledException ex)
        {
            _log.LogWarning(ex, "NavigateToHome cancelled while disposing child scopes");
        }
        catch (Exception ex)
        {
            FallBackToHome(ex, "NavigateToHome");
        }
    }

    /// <summary>
    /// Brings the shown page back to the home view after a navigation-time failure, so a
    /// throw during page construction or scope disposal never leaves the main window showing
    /// a half-installed page.
    /// </summary>
    private void FallBackToHome(Exception ex, string action)
    {
        // Only the page and title are reset; any scopes remain as they are, and the next
        // navigation disposes or reuses them.
        _log.LogError(ex, "{Action} failed — showing the home page instead", action);
        try
        {
            CurrentPage = MainPage.Home;
            PageTitle = "";
        }
        catch (Exception fallbackEx)
        {
            _log.LogError(fallbackEx, "Could not return to the home page after {Action}", action);
        }
    }

    /// <summary>
    /// Navigates to the embedded settings page: disposes the wizard scope. The settings scope
    /// stays alive until NavigateToHome disposes it, so a cached settings view model keeps its
    /// draft.
    /// </summary>
    /// <param name="initialTab">
    /// Tab to select; null lets <see cref="SettingsTabSelection"/> decide.
    /// </param>
    public async void NavigateToSettings(SettingsTab? initialTab)
    {
        // Capture scope identities before any await — see the matching comment in NavigateToHome.
        var settingsScopeObjectName = _settingsScope?.GetType().Name;
        var wizardScopeObjectName = _wizardScope?.GetType().Name;
        try
        {
            // The wizard is torn down first; an existing settings scope is kept and reused, so its
            // draft survives.
            await DisposeWizardScopeAsync().ConfigureAwait(true);

            EnsureSettingsScope();
            SettingsInitialTab = initialTab;

            // Computed before CurrentPage changes, so the second argument tells whether Settings
            // was already the shown page; the helper's result replaces the current index.
            SelectedSettingsTabIndex = SettingsTabSelection.IndexFor(
                initialTab, CurrentPage == MainPage.Settings, SelectedSettingsTabIndex);
            PageTitle = "Настройки";
            // The page switch comes last, so Settings appears with its title, view model and tab
            // already set.
            CurrentPage = MainPage.Settings;
        }
        // Stale settings-scope/wizard-scope disposal raced the navigation; no-op.
        catch (ObjectDisposedException ex) when (IsNavigationScopeDisposal(
            ex, settingsScopeObjectName, wizardScopeObjectName))
        {
            _log.LogWarning(ex, "NavigateToSettings ignored scope-disposal race");
        }
        // OperationCanceledException is expected wind-down — Warning-only, same contract as
        // NavigateToHome.
        catch (OperationCanceledException ex)
        {
            _log.LogWarning(ex, "NavigateToSettings cancelled while disposing wizard scope");
        }
        // A settings-page construction or disposal failure falls back to Home so the window
        // never keeps a blank page.
        catch (Exception ex)
        {
            FallBackToHome(ex, "NavigateToSettings");
        }
    }

    /// <summary>
    /// Opens the embedded wizard page for <paramref name="reason"/>: disposes a stale settings
    /// scope and creates the wizard scope.
    /// </summary>
    public void NavigateToWizard(SetupWizardReason reason)
    {
        // The settings draft is discarded here. An existing wizard is reused by EnsureWizardScope,
        // so only its reason and title change.
        DisposeSettingsScope();
        EnsureWizardScope();
        WizardReason = reason;
        // Any reason without its own arm falls to the default setup title.
        PageTitle = reason switch
        {
            SetupWizardReason.FirstLaunch => "Настройка",
            SetupWizardReason.Unauthorized => "Повторная авторизация",
            SetupWizardReason.MissingToken => "Настройка",
            SetupWizardReason.ManualReconnect => "Переподключение",
            _ => "Настройка"
        };
        CurrentPage = MainPage.Wizard;
    }

    /// <summary>
    /// Disposes the settings scope and forgets the cached settings view model.
    /// </summary>
    private void DisposeSettingsScope()
    {
        // Keyed on the view model, which is set only when the scope was built successfully.
        if (_settingsVm is null)
        {
            return;
        }

        // Fields are cleared and Settings is raised before disposing, so bindings let go of the
        // view model first, and a throwing Dispose still leaves no stale reference.
        var scope = _settingsScope;
        _settingsScope = null;
        _settingsVm = null;
        OnPropertyChanged(nameof(Settings));
        scope?.Dispose();
    }

    /// <summary>
    /// Unsubscribes from the wizard, detaches it from the wizard coordinator and disposes its
    /// scope. A detach failure is logged and the teardown still proceeds.
    /// </summary>
    private async Task DisposeWizardScopeAsync()
    {
        if (_wizardVm is null)
        {
            return;
        }

        // Handlers are removed first, so events raised during detach or disposal cannot re-enter
        // navigation.
        _wizardVm.PropertyChanged -= OnWizardPropertyChanged;
        _wizardVm.CompletedRequested -= OnWizardCompletedRequested;
        try
        {
            _sp.GetRequiredService<ISetupWizardCoordinator>().DetachActiveWizard(_wizardVm);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "DetachActiveWizard failed during scope disposal");
        }
        // Fields are cleared before the await, so a navigation that runs during disposal sees no
        // wizard and does not dispose the scope twice.
        var scope = _wizardScope;
        _wizardScope = null;
        _wizardVm = null;
        OnPropertyChanged(nameof(Wizard));
        // DisposeAsync is preferred when the scope supports it, so async-disposable services are
        // released properly.
        if (scope is IAsyncDisposable asyncScope)
        {
            await asyncScope.DisposeAsync().ConfigureAwait(false);
        }
        else
        {
            scope?.Dispose();
        }
    }

    /// <summary>
    /// True when the exception came from one of the navigation scopes' disposal (or the
    /// provider being disposed) rather than a real fault. The caller supplies the type names of
    /// the scopes involved in the navigation in progress.
    /// </summary>
    private static bool IsNavigationScopeDisposal(
        ObjectDisposedException ex, string? settingsScopeObjectName, string? wizardScopeObjectName)
    {
        // An exception without an object name is never treated as a race and falls through to
        // FallBackToHome.
        if (string.IsNullOrWhiteSpace(ex.ObjectName))
        {
            return false;
        }

        // The provider and the standard DI scope spellings, plus the exact scopes captured by the
        // caller. Any other disposed object remains a fault and reaches FallBackToHome.
        return string.Equals(ex.ObjectName, nameof(IServiceProvider), StringComparison.Ordinal)
            || string.Equals(ex.ObjectName, nameof(IServiceScope), StringComparison.Ordinal)
            || string.Equals(ex.ObjectName, "AsyncServiceScope", StringComparison.Ordinal)
            || string.Equals(ex.ObjectName, "ServiceProviderEngineScope", StringComparison.Ordinal)
            || string.Equals(ex.ObjectName, settingsScopeObjectName, StringComparison.Ordinal)
            || string.Equals(ex.ObjectName, wizardScopeObjectName, StringComparison.Ordinal);
    }

    private void EnsureSettingsScope()
    {
        if (_settingsVm is not null)
        {
            return;
        }

        // Fields are assigned only after the resolve succeeds, so a failed build leaves both null
        // and the next navigation tries again.
        var scope = _sp.CreateScope();
        try
        {
            _settingsVm = scope.ServiceProvider.GetRequiredService<SettingsViewModel>();
        }
        catch
        {
            // Release whatever the failed resolve constructed, but keep the original exception:
            // a cleanup failure must not hide the root cause.
            try { scope.Dispose(); } catch (Exception disposeEx)
            { _log.LogWarning(disposeEx, "Disposing a half-built Settings scope failed"); }
            throw;
        }
        _settingsScope = scope;
        OnPropertyChanged(nameof(Settings));
    }

    private void EnsureWizardScope()
    {
        if (_wizardVm is not null)
        {
            return;
        }

        // The wizard is subscribed before it is attached and loaded, so a Step change raised by
        // attaching or loading is already observed.
        _wizardScope = _sp.CreateScope();
        _wizardVm = _wizardScope.ServiceProvider.GetRequiredService<SetupWizardViewModel>();
        _wizardVm.PropertyChanged += OnWizardPropertyChanged;
        _wizardVm.CompletedRequested += OnWizardCompletedRequested;
        _sp.GetRequiredService<ISetupWizardCoordinator>().AttachActiveWizard(_wizardVm);
        _wizardVm.LoadPairingMethodAsync();
        OnPropertyChanged(nameof(Wizard));
    }

    private void OnWizardCompletedRequested(object? sender, EventArgs e)
    {
        // Only the current wizard's own model may request navigation.
        if (!ReferenceEquals(sender, _wizardVm))
        {
            return;
        }

        // Queued on the UI thread because navigation changes bound properties and disposes scopes.
        _dispatcher.InvokeAsync(NavigateToHome);
    }

    private async void OnWizardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Step changes matter here.
        if (e.PropertyName != nameof(SetupWizardViewModel.Step))
        {
            return;
        }

        var vm = _wizardVm;
        // Reads the current wizard rather than the sender, so a Done raised by a wizard already
        // torn down is ignored.
        if (vm is not { Step: Ralsavex.Core.Onboarding.PairingStep.Done })
        {
            return;
        }

        try
        {
            // The wizard reached Done: re-read the pairing state.
            await HydrateAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException ex)
        {
            _log.LogWarning(ex, "OnWizardPropertyChanged post-Done handling failed");
        }
        catch (Exception ex)
        {
            // This method is async void: an escaping exception would crash the process, so
            // return to the home page instead.
            try { _ = _dispatcher.InvokeAsync(() => FallBackToHome(ex, "OnWizardPropertyChanged")); }
            catch (Exception fallbackEx)
            { _log.LogError(fallbackEx, "OnWizardPropertyChanged: could not return to the home page"); }
        }
    }

    private void OnCoordinatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A pause change only refreshes the button caption and, while recording, the status text;
        // it does not need a full recompute.
        if (e.PropertyName == nameof(IMeetingCoordinator.IsPaused))
        {
            _dispatcher.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(PauseButtonText));
                // Outside Recording, StatusText is owned by ApplyTextsForState, so it is left
                // alone here.
                if (ViewState == MainViewState.Recording)
                {
                    StatusText = _coordinator.IsPaused ? "Пауза" : "Запись";
                }
            });
            return;
        }

        if (e.PropertyName != nameof(IMeetingCoordinator.State))
        {
            return;
        }

        _dispatcher.InvokeAsync(RecomputeViewState);
    }

    private void OnQueuePendingCountChanged(object? sender, int newCount)
    {
        // The pending count decides between Processing and Idle and feeds the queue-depth label.
        _dispatcher.InvokeAsync(RecomputeViewState);
    }

    private void OnCurrentJobChanged(object? sender, ProcessingJob? job)
    {
        _ = _dispatcher.InvokeAsync(() =>
        {
            // The old job is unsubscribed before the new one is subscribed; a callback it queued
            // before this switch is dropped in OnTrackedJobPropertyChanged.
            if (_trackedJob is not null)
            {
                _trackedJob.PropertyChanged -= OnTrackedJobPropertyChanged;
            }

            _trackedJob = job;
            if (_trackedJob is not null)
            {
                _trackedJob.PropertyChanged += OnTrackedJobPropertyChanged;
            }

            // With no job, progress resets to 0.
            ProgressValue = _trackedJob?.TranscriptionProgress ?? 0;
            RecomputeViewState();
        });
    }

    private void OnTrackedJobPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ProcessingJob job)
        {
            return;
        }

        _ = _dispatcher.InvokeAsync(() =>
        {
            if (!ReferenceEquals(job, _trackedJob))
            {
                return;
            }

            if (e.PropertyName == nameof(ProcessingJob.TranscriptionProgress))
            {
                ProgressValue = job.TranscriptionProgress;
            }

            // Both progress and stage changes rebuild the label, because the Transcribing and
            // AwaitingBrowser texts include the percent.
            if (e.PropertyName is nameof(ProcessingJob.TranscriptionProgress) or nameof(ProcessingJob.Stage))
            {
                ApplyProcessingStageLabel();
            }
        });
    }

    private void ApplyProcessingStageLabel()
    {
        // The label exists only in Processing; outside it, ProcessingStageText keeps its previous
        // value.
        if (ViewState != MainViewState.Processing)
        {
            return;
        }

        var job = _trackedJob;
        var stage = job?.Stage ?? PipelineStage.Idle;
        // Math.Round rounds a midpoint to even by default. For example, 0.437 becomes 43.7 and
        // then 44, while 0.425 becomes 42.5 and then 42.
        var percent = (int)Math.Round((job?.TranscriptionProgress ?? 0) * 100);
        var pending = _queue.PendingCount;

        // With more than one job pending, the queue-depth text replaces the stage. For example, a
        // pending count of 3 shows the depth text with an indeterminate bar, whatever the current
        // stage is.
        if (pending > 1)
        {
            ProcessingStageText = UiTexts.QueueDepth(pending);
            IsProgressIndeterminate = true;
            return;
        }

        switch (stage)
        {
            case PipelineStage.Cancelling:
                ProcessingStageText = "Отмена обработки…";
                IsProgressIndeterminate = true;
                break;
            case PipelineStage.Cancelled:
                ProcessingStageText = "Обработка отменена. Исходный звук сохранён.";
                IsProgressIndeterminate = false;
                break;
            case PipelineStage.Transcribing:
                // At 0 percent the model has not reported progress yet, so an indeterminate bar
                // and the startup text are shown.
                if (percent > 0)
                {
                    ProcessingStageText = $"Расшифровка {percent}%";
                    IsProgressIndeterminate = false;
                }
                else
                {
                    ProcessingStageText = "Запуск модели…";
                    IsProgressIndeterminate = true;
                }
                break;
            case PipelineStage.Diarizing:
                ProcessingStageText = "Разделение по говорящим…";
                IsProgressIndeterminate = true;
                break;
            case PipelineStage.Merging:
                ProcessingStageText = "Сборка аудио…";
                IsProgressIndeterminate = true;
                break;
            case PipelineStage.Uploading:
                ProcessingStageText = "Отправка на сервер…";
                IsProgressIndeterminate = true;
                break;
            case PipelineStage.AwaitingBrowser:
                if (percent > 0)
                {
                    ProcessingStageText = $"Отправка аудио на сервер {percent}%";
                    IsProgressIndeterminate = false;
                }
                else
                {
                    ProcessingStageText = "Отправка аудио на сервер…";
                    IsProgressIndeterminate = true;
                }
                break;
            default:
                ProcessingStageText = "Расшифровка…";
                IsProgressIndeterminate = true;
                break;
        }
    }

    private void OnModelsAvailabilityChanged(object? sender, EventArgs e) =>
        _dispatcher.InvokeAsync(RecomputeViewState);

    private void OnGigaAmVerificationCompleted(object? sender, EventArgs e)
    {
        // Checked both here and inside the queued callback, because disposal can happen between
        // queuing and running.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // The background model verification may change whether recognition is available.
        _ = _dispatcher.InvokeAsync(() =>
        {
            if (Volatile.Read(ref _disposed) == 0)
            {
                RecomputeViewState();
            }
        });
    }

    /// <summary>
    /// The hint getters compute their text on read, so a change only needs a property notification.
    /// </summary>
    private void OnHotkeyChanged(object? sender, string newHotkey) =>
        _ = _dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(HotkeyHint));
            OnPropertyChanged(nameof(SetupDoneHint));
        });

    private void OnHotkeyRegistrationChanged(object? sender, EventArgs e) =>
        _ = _dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(HotkeyHint));
            OnPropertyChanged(nameof(PauseHotkeyHint));
        });

    private void OnPauseHotkeyChanged(object? sender, string newHotkey) =>
        _ = _dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(PauseHotkeyHint)));

    /// <summary>
    /// The feed's change only affects the status bar, not ViewState.
    /// </summary>
    private void OnServerStatusChanged(object? sender, EventArgs e) =>
        _ = _dispatcher.InvokeAsync(ApplyStatusBar);

    private void OnPairingStateChanged(object? sender, bool isPaired)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // With a configured server the pairing is re-read for the current origin.
        if (_endpoint is not null)
        {
            _ = HydrateAsync();
            return;
        }

        // Taking a new generation makes any HydrateAsync still in flight drop its result, so this
        // notification wins.
        long generation = Interlocked.Increment(ref _pairingGeneration);
        _ = _dispatcher.InvokeAsync(() =>
        {
            if (Volatile.Read(ref _disposed) != 0 || generation != Volatile.Read(ref _pairingGeneration))
            {
                return;
            }
            _isPaired = isPaired;
            // A pairing notification is treated as proof that the store is readable again, so it
            // clears the unavailable flag.
            _credentialUnavailable = false;
            RecomputeViewState();
        });
    }

    /// <summary>Whether the model is downloaded on disk.</summary>
    private bool ModelDownloaded => GigaAmModel.PeekStatus() != GigaAmModelStatus.NotDownloaded;

    /// <summary>
    /// Recording is possible when any recognition route is available; without a router, only
    /// when the local model is downloaded.
    /// </summary>
    private bool CanRecognise =>
        _sp.GetService<IRecognitionRouter>() is { } router
            ? router.Resolve() != RecognitionRoute.Unavailable
            : ModelDownloaded;

    /// <summary>
    /// Recomputes ViewState, the state texts, the status bar, command availability and the
    /// recording timer on the UI thread.
    /// </summary>
    private void RecomputeViewState()
    {
        // Must run on the UI thread. The order is state, captions, texts, status bar, commands,
        // timer, so command predicates and the timer see the new ViewState.
        var next = ComputeViewState();
        if (next != ViewState)
        {
            _log.LogDebug("MainWindow ViewState: {Old} -> {New}", ViewState, next);
        }
        // Assigned unconditionally; the generated setter raises PropertyChanged only when the
        // value differs.
        ViewState = next;
        OnPropertyChanged(nameof(RetryButtonText));
        OnPropertyChanged(nameof(ModelActionText));
        ApplyTextsForState(next);
        ApplyStatusBar();

        StartRecordingCommand.NotifyCanExecuteChanged();
        StopRecordingCommand.NotifyCanExecuteChanged();
        CancelProcessingCommand.NotifyCanExecuteChanged();
        ManageRecordingTimer(next);
    }

    private MainViewState ComputeViewState()
    {
        // Priority order: active coordinator modes first, then a stop that failed or has a reason,
        // then credential trouble, pairing, and recognition. For example, a recording keeps
        // showing while the device is unpaired, and a retryable stop shows Error even with jobs
        // pending.
        if (_coordinator.State.Mode is CoordinatorMode.Starting)
        {
            return MainViewState.Starting;
        }

        if (_coordinator.State.Mode is CoordinatorMode.Stopping)
        {
            return MainViewState.Stopping;
        }

        if (_coordinator.State.Mode is CoordinatorMode.Recording)
        {
            return MainViewState.Recording;
        }

        // A failed stop must not hide behind still-running jobs or the pairing state.
        if (_coordinator.CanRetryStop
            || (_coordinator.State.Mode is CoordinatorMode.Error
                && _coordinator.State.StopReason is not null))
        {
            return MainViewState.Error;
        }

        if (_credentialUnavailable)
        {
            return MainViewState.Error;
        }

        if (!_isPaired)
        {
            return MainViewState.SetupNeeded;
        }

        if (!CanRecognise)
        {
            return MainViewState.NeedsModel;
        }

        // Reached only when paired and able to recognise. Error mode without a StopReason still
        // gives Error; otherwise any pending job gives Processing. For example, Idle mode with 2
        // pending jobs shows Processing.
        return _coordinator.State.Mode switch
        {
            CoordinatorMode.Recording => MainViewState.Recording,
            CoordinatorMode.Error => MainViewState.Error,
            _ => _queue.PendingCount > 0 ? MainViewState.Processing : MainViewState.Idle,
        };
    }

    /// <summary>
    /// Only the texts change; ViewState itself does not depend on the pairing method.
    /// </summary>
    private void OnPairingMethodChanged(object? sender, PairingMethod method) =>
        _ = _dispatcher.InvokeAsync(() => ApplyTextsForState(ViewState));

    private void ApplyTextsForState(MainViewState state)
    {
        // Each state sets only the texts it shows; the others keep older values, for example
        // ErrorDetail stays unchanged in Idle.
        switch (state)
        {
            case MainViewState.SetupNeeded:
                StatusText = "Настройка";
                ErrorTitle = "Устройство не привязано";
                // Without a method source, the Code method is used, matching the initial
                // SetupButtonText.
                var method = _pairingMethod?.Current ?? PairingMethod.Code;
                ErrorDetail = PairingTexts.SetupNeededDetail(method);
                SetupButtonText = PairingTexts.SetupButton(method);
                break;

            case MainViewState.NeedsModel:
                // A faulty bundled model is reported first, then the router's reason.
                if (BundledModelProblem() is { } modelError)
                {
                    StatusText = "Распознавание недоступно";
                    ErrorTitle = BundledModelTexts.RecognitionProblemTitle(modelError.fault);
                    ErrorDetail = modelError.caption;
                }
                else if (_sp.GetService<IRecognitionRouter>() is { } router)
                {
                    StatusText = "Распознавание недоступно";
                    ErrorTitle = "Распознавание не настроено";
                    ErrorDetail = router.UnavailableReason;
                }
                else
                {
                    StatusText = "Нужна модель";
                    ErrorTitle = "Встроенная модель недоступна";
                    ErrorDetail = "Проверьте встроенную модель в «Настройки → Модель» или переустановите Ralsavex.";
                }
                break;

            case MainViewState.Starting:
                StatusText = "Запись запускается…";
                break;

            case MainViewState.Stopping:
                StatusText = "Запись останавливается…";
                break;

            case MainViewState.Idle:
                StatusText = "Готов к записи";
                break;

            case MainViewState.Recording:
                StatusText = _coordinator.IsPaused ? "Пауза" : "Запись";
                RecomputeTimer();
                break;

            case MainViewState.Processing:
                StatusText = "Обработка";
                ApplyProcessingStageLabel();
                break;

            case MainViewState.Error:
                // Credential trouble is checked first, because Error is also reached when the
                // coordinator mode is not Error.
                if (_credentialUnavailable)
                {
                    StatusText = "Привязку не удалось проверить";
                    ErrorTitle = "Хранилище учётных данных Windows недоступно";
                    ErrorDetail = "Сохранённая привязка остаётся на месте. Проверьте ограничения Windows и повторите попытку.";
                }
                else
                {
                    StatusText = "Ошибка";
                    ErrorTitle = "Ошибка записи";
                    // Falls back to a generic retry hint when the coordinator gives no message.
                    ErrorDetail = _coordinator.State.ErrorMessage ?? "Попробуйте ещё раз.";
                }
                break;
        }
    }

    private void ApplyStatusBar()
    {
        // Without a feed, a default ServerStatus stands in for the live one, so the label still
        // reflects whether the device is paired.
        ServerConnection = _serverStatus is null
            ? ConnectionStatusView.StateOf(default(ServerStatus), false, _isPaired, false)
            : ConnectionStatusView.StateOf(_serverStatus, _isPaired, false);
        ServerStatusText = ConnectionStatusView.Label(ServerConnection);

        // An unpaired device shows no dot and no server host.
        if (!_isPaired)
        {
            StatusBarShowDot = false;
            StatusBarText = "Не подключено";
            return;
        }

        StatusBarShowDot = true;
        // Only the host part of the configured server address is shown.
        var host = SafeUri(_settings.Current.ServerUrl);
        StatusBarText = $"{host} · {ActiveEngineLabel()}";
    }

    /// <summary>
    /// Active transcription engine name for the main-window status bar.
    /// </summary>
    private string ActiveEngineLabel() =>
        ActiveEngineText.For(_sp.GetService<IRecognitionRouter>()?.Resolve()
            ?? (ModelDownloaded ? RecognitionRoute.LocalGigaAm : RecognitionRoute.Unavailable),
            GigaAmEnginePolicy.PreferredFor(_settings.Current.LocalRecognitionEngine),
            _settings.Current.WhisperModelVariant ?? "");

    private static string SafeUri(string raw)
    {
        // A value that does not parse as an absolute URI is shown unchanged instead of throwing
        // into ApplyStatusBar.
        try
        {
            var u = new Uri(raw);
            return u.Host;
        }
        catch
        {
            return raw;
        }
    }

    private void ManageRecordingTimer(MainViewState state)
    {
        if (state == MainViewState.Recording)
        {
            (_recordingTimer ??= NewRecordingTimer())(true);
        }
        else
        {
            _recordingTimer?.Invoke(false);
        }
    }

    private Action<bool> NewRecordingTimer()
    {
        // Ticks once a second, matching the seconds resolution of TimerText.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        // Each tick recomputes from the coordinator's recorded elapsed time instead of counting
        // ticks, so the display does not depend on how many ticks actually fired.
        timer.Tick += (_, _) => RecomputeTimer();
        return run =>
        {
            if (!run)
            {
                timer.Stop();
            }
            // The timer is not restarted while it is already running, so repeated recomputes
            // during recording do not reset its tick phase.
            else if (!timer.IsEnabled)
            {
                timer.Start();
            }
        };
    }

    private void RecomputeTimer()
    {
        // Outside Recording, or before a start time exists, the display resets to zero.
        if (_coordinator.State.Mode is not CoordinatorMode.Recording || _coordinator.State.StartedAt is null)
        {
            TimerText = "00:00:00";
            return;
        }

        var elapsed = _coordinator.RecordedElapsed(DateTime.UtcNow);
        // The hours come from TotalHours, so a recording past a day keeps counting. For example,
        // 25 hours 3 minutes 7 seconds shows 25:03:07, not 01:03:07.
        TimerText = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    /// <summary>
    /// Processing still allows a new recording; Starting, Stopping and every setup or error state
    /// do not.
    /// </summary>
    private bool CanStart() => ViewState is MainViewState.Idle or MainViewState.Processing;

    /// <summary>
    /// A retryable failed stop enables Stop even though ViewState is then Error.
    /// </summary>
    private bool CanStop() => ViewState is MainViewState.Recording or MainViewState.Starting
                              || _coordinator.CanRetryStop;

    private async Task StartRecordingAsync()
    {
        try
        {
            await _coordinator.StartRecordingAsync(CancellationToken.None);
            // The same report helper runs on both paths: here with no failure after a normal
            // return, below with the caught exception.
            await RecordingStartFailure.ReportAsync(
                _coordinator,
                _sp.GetRequiredService<IToastNotificationService>(),
                error: null,
                _sp.GetService<ILastFailureStore>(),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Start recording from main window failed");
            await RecordingStartFailure.ReportAsync(
                _coordinator,
                _sp.GetRequiredService<IToastNotificationService>(),
                ex,
                _sp.GetService<ILastFailureStore>(),
                CancellationToken.None);
        }
    }

    private async Task StopRecordingAsync()
    {
        try
        {
            // The default stop reason is passed when a stop starts from this window; failures are
            // only logged.
            await _coordinator.StopRecordingAsync(default(RecordingStopReason), CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Stop recording from main window failed");
        }
    }

    private async Task TogglePauseAsync()
    {
        try
        {
            await _coordinator.TogglePauseAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Toggle pause from main window failed");
        }
    }

    /// <summary>
    /// Does what RetryButtonText names, in the same order: retry a failed stop, open the
    /// recordings folder after a stop with a reason, read the pairing again when the credential
    /// store could not be read, or start a new recording.
    /// </summary>
    private async Task RetryAsync()
    {
        if (_coordinator.CanRetryStop)
        {
            await StopRecordingAsync();
            return;
        }

        if (_coordinator.State.StopReason.HasValue)
        {
            try
            {
                var folder = RecordingsFolderPolicy.Resolve(_settings.Current);
                System.IO.Directory.CreateDirectory(folder);
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Recordings folder could not be opened from the main window");
            }
            return;
        }

        // «Привязку не удалось проверить … повторите попытку»: the retry is a new read, not a recording.
        if (_credentialUnavailable)
        {
            await HydrateAsync();
            return;
        }

        await StartRecordingAsync();
    }

    private async Task CancelProcessingAsync()
    {
        // Falls back to the first queued job when nothing is running yet; with an empty queue,
        // there is nothing to cancel.
        var job = _queue.CurrentJob ?? _queue.Snapshot().FirstOrDefault();
        if (job is null)
        {
            return;
        }

        ProcessingActionError = null;
        try
        {
            // The cancel call runs on the thread pool so the UI stays responsive;
            // ConfigureAwait(true) brings the error assignment back to the UI thread.
            await Task.Run(() => _queue.Cancel(job.Id)).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _log.LogWarning(exception, "Processing cancellation could not be persisted");
            ProcessingActionError = UserFacing.Describe(exception);
        }
    }

    public void Dispose()
    {
        // A second Dispose call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        // Bump the generation so a queued pairing update on the UI thread is ignored.
        Interlocked.Increment(ref _pairingGeneration);
        // Every subscription made in the constructor and in EnsureWizardScope is removed here, so
        // no further callbacks are queued.
        _coordinator.PropertyChanged -= OnCoordinatorPropertyChanged;
        _queue.PendingCountChanged -= OnQueuePendingCountChanged;
        _queue.CurrentJobChanged -= OnCurrentJobChanged;
        if (_trackedJob is not null)
        {
            _trackedJob.PropertyChanged -= OnTrackedJobPropertyChanged;
        }
        GigaAmModel.VerificationCompleted -= OnGigaAmVerificationCompleted;
        _hotkeyRebinder.HotkeyChanged -= OnHotkeyChanged;
        _hotkeyRebinder.RegistrationChanged -= OnHotkeyRegistrationChanged;
        _hotkeyRebinder.PauseHotkeyChanged -= OnPauseHotkeyChanged;
        if (_pairedNotifier is not null)
        {
            _pairedNotifier.PairingStateChanged -= OnPairingStateChanged;
        }
        if (_pairingMethod is not null)
        {
            _pairingMethod.Changed -= OnPairingMethodChanged;
        }
        if (_serverStatus is not null)
        {
            _serverStatus.Changed -= OnServerStatusChanged;
        }
        // The wizard is only unsubscribed here; it is not detached from the wizard coordinator.
        if (_wizardVm is not null)
        {
            _wizardVm.PropertyChanged -= OnWizardPropertyChanged;
            _wizardVm.CompletedRequested -= OnWizardCompletedRequested;
        }

        // Async-disposable child scopes are disposed on the thread pool, blocking here until
        // the disposal completes.
        DisposeScopeSafely(_settingsScope, "settings");
        // The fields are not cleared, so the scopes must not be used after Dispose.
        DisposeScopeSafely(_wizardScope, "wizard");

        // Stops the timer so no further Tick calls RecomputeTimer.
        _recordingTimer?.Invoke(false);
    }

    /// <summary>
    /// Any dispose failure is logged and swallowed, so one failing scope does not stop the rest of
    /// Dispose.
    /// </summary>
    private void DisposeScopeSafely(IServiceScope? scope, string label)
    {
        if (scope is null)
        {
            return;
        }
        try
        {
            if (scope is IAsyncDisposable asyncScope)
            {
                // Running DisposeAsync inside Task.Run means its continuations do not capture the
                // caller's synchronization context. Blocking on it directly from the UI thread
                // could wait on a continuation that needs that same blocked thread.
                Task.Run(async () =>
                {
                    await asyncScope.DisposeAsync().ConfigureAwait(false);
                }).GetAwaiter().GetResult();
            }
            else
            {
                scope.Dispose();
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "DI scope dispose failed for {Label}", label);
        }
    }
}
