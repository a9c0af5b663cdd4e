/*
 * Backs the Connection settings tab. It copies the edit session's server URL, user name and
 * logging flags into bindable properties and writes user edits back through
 * SettingsEditSession.Update. It derives a ConnectionState, with its label and hint, from the
 * status feed, the stored device token and the pairing method. The constructor subscribes to feed,
 * session and pairing-method events and starts hydration, which reads the token, the public config
 * and the count of recordings whose server origin is unknown. Async results are applied on the UI
 * dispatcher and dropped after Dispose, or when a newer read or a different credential origin has
 * superseded them. Commands run health checks, open the setup wizard, export diagnostics and move
 * unknown-origin recordings to the current server.
 */
using System.Diagnostics;
using Ralsavex.App.Onboarding;
using Ralsavex.Core.App;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Onboarding;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Settings.ViewModels;

public partial class ConnectionTabViewModel : ObservableValidator, IDisposable
{
    /// <summary>
    /// When this is non-null, RefreshPairingMethodAsync returns without requesting the public
    /// config.
    /// </summary>
    public string? ServerUrlProblem { get; } = AppConstants.Profile.ServerUrlProblem;

    [ObservableProperty]
    private string _serverUrl = "";

    [ObservableProperty]
    private string _statusText = ConnectionStatusView.Label(default(ConnectionState));

    /// <summary>
    /// Re-evaluating the adopt command here keeps it enabled only while at least one unknown-origin
    /// recording is counted.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(AdoptUnknownRecordingsCommand))]
    [ObservableProperty]
    private int _unknownServerRecordingCount;

    /// <summary>
    /// While true, both origin commands report CanExecute false. AdoptUnknownRecordingsAsync sets
    /// it and clears it in its finally block unless the view model was disposed.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(AdoptUnknownRecordingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshServerOriginsCommand))]
    [ObservableProperty]
    private bool _isAdoptingUnknownRecordings;

    [ObservableProperty]
    private string? _serverOriginStatus;

    [ObservableProperty]
    private Ralsavex.Core.Settings.ServerStatus _status;

    [ObservableProperty]
    private DateTimeOffset? _lastPollAt;

    [ObservableProperty]
    private string? _statusTooltip;

    [ObservableProperty]
    private bool _isPaired;

    [ObservableProperty]
    private string? _pairedUserName;

    [ObservableProperty]
    private bool _isCheckingHealth;

    [ObservableProperty]
    private string? _serverUrlError;

    /// <summary>
    /// ShowsOpenWizard is derived from this, so the binding is told to re-read it on every state
    /// change.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ShowsOpenWizard))]
    [ObservableProperty]
    private ConnectionState _connectionState;

    [ObservableProperty]
    private string? _statusHint;

    [ObservableProperty]
    private string? _lastPollText;

    [ObservableProperty]
    private string _checkButtonText = ConnectionStatusView.CheckButton(false);

    [ObservableProperty]
    private bool _credentialStoreUnavailable;

    private readonly ISettingsWindowCoordinator _windowCoordinator;
    private readonly IConfirmationDialog _dialog;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Nullable dependencies come from optional constructor arguments; each feature that uses one
    /// checks it for null and does nothing when it is absent.
    /// </summary>
    private readonly IPairingStateNotifier? _pairedNotifier;
    private readonly IServerStatusRefresher? _refresher;
    private readonly ILogger<ConnectionTabViewModel> _log;
    private readonly IDiagnosticsExporter _diagnosticsExporter;
    private readonly IPairingMethodSource? _pairingMethod;
    private readonly IInstanceModeSource? _instanceMode;
    private readonly IServerOriginScope? _originScope;
    private readonly IServerRecognitionUploader? _audioUploads;
    private readonly IServerEndpointProvider? _endpoint;
    private readonly IMyTranscriptsSync? _myTranscripts;

    [NotifyPropertyChangedFor(nameof(PairingGroupHeader))]
    [ObservableProperty]
    private PairingMethod _method;

    [ObservableProperty]
    private string? _diagnosticsStatus;

    [ObservableProperty]
    private bool _isDiagnosticsExporting;

    /// <summary>
    /// A new path refreshes the displayed file name and enables the "show in Explorer" command;
    /// null disables it.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(DiagnosticsZipFileName))]
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenDiagnosticsInExplorerCommand))]
    private string? _diagnosticsZipPath;

    [ObservableProperty]
    private bool _enableVerboseLogging;

    [ObservableProperty]
    private bool _sendCrashReports;

    // True только внутри HydrateAsync: значения, выставленные при гидратации, не пишутся обратно в session.
    private bool _isHydrating;

    /// <summary>
    /// Linked to disposal and a 10-second timeout. It is replaced on every health check and
    /// cancelled by Reconnect, OpenWizard and Dispose.
    /// </summary>
    private CancellationTokenSource? _checkHealthCts;
    private readonly CancellationToken _disposeToken;
    /// <summary>
    /// Bumped by every credential read and by Dispose. A read applies its result only if its
    /// generation is still the latest, so an older, slower read cannot overwrite a newer one.
    /// </summary>
    private long _credentialReadGeneration;
    // Origin the pairing state was last read for; a session update re-reads credentials only when it changes.
    private string? _observedCredentialOrigin;
    /// <summary>
    /// Works like _credentialReadGeneration, but for unknown-origin counts.
    /// </summary>
    private long _originRefreshGeneration;
    /// <summary>
    /// 0 while alive, 1 after Dispose. It is written with Interlocked and read with Volatile
    /// because continuations run on pool threads.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Adoption and counting need all three optional services; if any is missing, both origin
    /// methods return at once.
    /// </summary>
    public bool CanManageServerOrigins =>
        _originScope is not null && _audioUploads is not null && _endpoint is not null;

    public IAsyncRelayCommand RefreshServerOriginsCommand { get; }

    public IAsyncRelayCommand AdoptUnknownRecordingsCommand { get; }

    /// <summary>
    /// The wizard link is offered only when no device is paired or the server demands pairing
    /// again.
    /// </summary>
    public bool ShowsOpenWizard =>
        ConnectionState is ConnectionState.NotPaired or ConnectionState.PairingRequired;

    public string PairingGroupHeader => PairingTexts.SettingsGroupHeader(Method);

    public string? DiagnosticsZipFileName =>
        DiagnosticsZipPath is not null ? Path.GetFileName(DiagnosticsZipPath) : null;

    public IAsyncRelayCommand CheckHealthCommand { get; }

    public IAsyncRelayCommand ReconnectCommand { get; }

    public IAsyncRelayCommand OpenWizardCommand { get; }

    public IAsyncRelayCommand ExportDiagnosticsCommand { get; }

    public IRelayCommand OpenDiagnosticsInExplorerCommand { get; }

    public ConnectionTabViewModel(
        SettingsEditSession session,
        IServerClient serverClient,
        IServerStatusFeed statusFeed,
        IDeviceTokenStore tokens,
        ISetupWizardCoordinator wizard,
        ISettingsWindowCoordinator windowCoordinator,
        IConfirmationDialog dialog,
        IUiDispatcher dispatcher,
        ILogger<ConnectionTabViewModel> log,
        IDiagnosticsExporter diagnosticsExporter,
        IPairingStateNotifier? pairedNotifier = null,
        IPairingMethodSource? pairingMethod = null,
        IInstanceModeSource? instanceMode = null,
        IServerStatusRefresher? refresher = null,
        IServerOriginScope? originScope = null,
        IServerRecognitionUploader? audioUploads = null,
        IServerEndpointProvider? endpoint = null,
        IMyTranscriptsSync? myTranscripts = null)
    {
        // Field initializers run before this body, so _disposeCts already exists. Its token is
        // captured once, because reading Token from a disposed CancellationTokenSource throws.
        _disposeToken = _disposeCts.Token;
        _myTranscripts = myTranscripts;
        _refresher = refresher;
        _originScope = originScope;
        _audioUploads = audioUploads;
        _endpoint = endpoint;
        RefreshServerOriginsCommand = new AsyncRelayCommand(
            RefreshServerOriginsAsync,
            () => !IsAdoptingUnknownRecordings);
        // Example: with all services present, 3 unknown recordings and no adoption running, the
        // command is enabled; if the count is 0 it is disabled.
        AdoptUnknownRecordingsCommand = new AsyncRelayCommand(
            AdoptUnknownRecordingsAsync,
            () => CanManageServerOrigins && UnknownServerRecordingCount > 0 && !IsAdoptingUnknownRecordings);
        _pairingMethod = pairingMethod;
        _instanceMode = instanceMode;
        // Without a pairing-method source, Method stays at default(PairingMethod) and no change
        // event is subscribed.
        if (_pairingMethod is not null)
        {
            Method = _pairingMethod.Current;
            _pairingMethod.Changed += OnPairingMethodChanged;
        }

        _session = session;
        _serverClient = serverClient;
        _statusFeed = statusFeed;
        _tokens = tokens;
        _wizard = wizard;
        _windowCoordinator = windowCoordinator;
        _dialog = dialog;
        _dispatcher = dispatcher;
        _pairedNotifier = pairedNotifier;
        _log = log;
        _diagnosticsExporter = diagnosticsExporter;
        CheckHealthCommand = new AsyncRelayCommand(CheckHealthAsync, () => !IsCheckingHealth);
        ReconnectCommand = new AsyncRelayCommand(ReconnectAsync);
        OpenWizardCommand = new AsyncRelayCommand(OpenWizardAsync);
        ExportDiagnosticsCommand = new AsyncRelayCommand(
            ExportDiagnosticsAsync, () => !IsDiagnosticsExporting);
        OpenDiagnosticsInExplorerCommand = new RelayCommand(
            OpenDiagnosticsInExplorer, () => DiagnosticsZipPath is not null);

        // Subscriptions are made before hydration starts, and Dispose removes them.
        _statusFeed.Changed += OnStatusFeedChanged;
        _session.Updated += OnSessionUpdated;
        // Hydration is not awaited. The continuation runs on the thread pool only to log a fault,
        // and the properties keep whatever values they had reached.
        HydrateAsync().ContinueWith(
            t =>
            {
                if (t.IsFaulted)
                {
                    _log.LogWarning(t.Exception, "Hydration failed — VM left in default state");
                }
            },
            TaskScheduler.Default);
    }

    private readonly SettingsEditSession _session;
    private readonly IServerClient _serverClient;
    private readonly IServerStatusFeed _statusFeed;
    private readonly IDeviceTokenStore _tokens;
    private readonly ISetupWizardCoordinator _wizard;
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// This is the key for stored credentials: the endpoint provider's current origin when there is
    /// one, otherwise the normalized session URL. It may be null, and staleness checks compare null
    /// like any other value.
    /// </summary>
    private string? CurrentCredentialOrigin() =>
        _endpoint is not null
            ? ServerOrigin.Current(_endpoint)
            : ServerOrigin.Normalize(_session.Current.ServerUrl);
    private async Task HydrateAsync()
    {
        _isHydrating = true;
        try
        {
            var s = _session.Current;
            ServerUrl = s.ServerUrl;
            PairedUserName = s.UserName;
            EnableVerboseLogging = s.EnableVerboseLogging;
            SendCrashReports = s.SendCrashReports;
        }
        finally
        {
            _isHydrating = false;
        }

        // Records the origin that the first credential read is for, so OnSessionUpdated re-reads
        // only when the origin moves away from it.
        _observedCredentialOrigin = CurrentCredentialOrigin();
        UpdateFromFeed();
        // After ConfigureAwait(false) the remaining steps may run on a pool thread; UI properties
        // are then set only inside dispatcher callbacks.
        await RefreshPairingStateAsync(_disposeToken).ConfigureAwait(false);
        if (Volatile.Read(in _disposed) != 0)
        {
            return;
        }

        // Not awaited: the public-config request runs alongside the origin count and reports
        // failures only to the debug log.
        RefreshPairingMethodAsync();
        await RefreshServerOriginsAsync().ConfigureAwait(false);
    }

    private async Task RefreshPairingStateAsync(CancellationToken ct)
    {
        var generation = Interlocked.Increment(ref _credentialReadGeneration);
        // The origin is captured before the await and compared again on the UI thread, so a token
        // read for one server is dropped if the address changed in the meantime.
        var origin = CurrentCredentialOrigin();
        string? token = null;
        var unavailable = false;
        try
        {
            var ownerEndpoint = _endpoint;
            // With an endpoint provider, tokens are stored per server, and a null origin throws
            // into the catch below, marking storage as unavailable. Without a provider, the single
            // device token is read.
            token = ownerEndpoint is not null
                ? origin is null
                    ? throw new InvalidOperationException("Server origin is unavailable.")
                    : await _tokens.GetDeviceTokenForServerAsync(new Uri(origin), ct).ConfigureAwait(false)
                : await _tokens.GetDeviceTokenAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error)
        {
            unavailable = true;
            _log.LogWarning(error, "Credential storage could not be read for Connection settings");
        }

        await _dispatcher.InvokeAsync(() =>
        {
            // The result is discarded after Dispose, when a newer read has started, or when the
            // credential origin differs from the one that was read.
            if (Volatile.Read(in _disposed) != 0 || generation != Volatile.Read(in _credentialReadGeneration) || origin != CurrentCredentialOrigin())
            {
                return;
            }

            CredentialStoreUnavailable = unavailable;
            if (!unavailable)
            {
                // CredentialStoreUnavailable first: IsPaired's handler re-runs the
                // full feed → state computation and must not briefly surface the
                // previous origin's endpoint-level status.
                IsPaired = !string.IsNullOrEmpty(token);
            }

            // Recomputed in every case, so an unavailable store also refreshes the state label
            // even though IsPaired keeps its old value.
            UpdateFromFeed();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches the server's public config and stores its pairing limits and instance mode under the
    /// server URL. The response is ignored if the source's current URL changed during the request.
    /// On failure, the last known method stays in effect.
    /// </summary>
    private async Task RefreshPairingMethodAsync()
    {
        if (_pairingMethod is null || ServerUrlProblem is not null)
        {
            return;
        }

        var server = _pairingMethod.CurrentServerUrl;
        try
        {
            var config = await _serverClient.GetPublicConfigAsync(server, _disposeToken).ConfigureAwait(false);
            if (server != _pairingMethod.CurrentServerUrl)
            {
                return;
            }

            _pairingMethod.RememberMax(config.MaxPairingEnabled, config.MaxBotLink, server);
            _instanceMode?.Remember(config.InstanceMode, server);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "public-config refresh from Settings failed; keeping the last known pairing method");
        }
    }

    /// <summary>
    /// Reads Current on the UI thread instead of using the event argument, so the newest value wins
    /// when several events are queued.
    /// </summary>
    private void OnPairingMethodChanged(object? sender, PairingMethod method) =>
        _dispatcher.InvokeAsync(() =>
        {
            if (Volatile.Read(in _disposed) != 0 || _pairingMethod is null)
            {
                return;
            }

            Method = _pairingMethod.Current;
        });

    /// <summary>
    /// Copies the feed's status, last successful poll time and last error, then recomputes the
    /// state from the feed together with the local pairing and storage flags.
    /// </summary>
    private void UpdateFromFeed()
    {
        Status = _statusFeed.Current;
        LastPollAt = _statusFeed.LastSuccessfulPollAt;
        StatusTooltip = _statusFeed.LastError;
        ApplyConnectionState(ConnectionStatusView.StateOf(
            _statusFeed,
            IsPaired,
            CredentialStoreUnavailable));
    }

    /// <summary>
    /// ConnectionState is assigned first; the label comes from the state, and the hint from the
    /// state and Method.
    /// </summary>
    private void ApplyConnectionState(ConnectionState state)
    {
        ConnectionState = state;
        StatusText = ConnectionStatusView.Label(state);
        StatusHint = ConnectionStatusView.Hint(state, Method);
    }

    private static bool IsValidServerUrl(string value) => ServerUrlPolicy.IsAcceptable(value);

    /// <summary>
    /// During hydration nothing is written back. An invalid address stays in the text box with an
    /// error and is not saved. A valid one is saved, which raises session Updated and can trigger a
    /// credential re-read, and the cached recent transcripts are invalidated.
    /// </summary>
    partial void OnServerUrlChanged(string value)
    {
        if (_isHydrating)
        {
            return;
        }

        if (!IsValidServerUrl(value))
        {
            ServerUrlError = "Нужен HTTPS-адрес сервера без пути, параметров и пароля.";
            return;
        }

        ServerUrlError = null;
        _session.Update(s => s with { ServerUrl = value });
        _myTranscripts?.InvalidateRecent();
    }

    partial void OnLastPollAtChanged(DateTimeOffset? value)
    {
        // Keeps the display text in step with LastPollAt, including the value set directly by the
        // fallback health check.
        LastPollText = ConnectionStatusView.LastPollText(value);
    }

    /// <summary>
    /// Uses the Status property and the feed's RequiresPairing flag instead of the feed's full
    /// state, so a status set by the direct health check is kept when pairing changes.
    /// </summary>
    partial void OnIsPairedChanged(bool value)
    {
        ApplyConnectionState(ConnectionStatusView.StateOf(
            Status,
            _statusFeed.RequiresPairing,
            value,
            CredentialStoreUnavailable));
    }

    partial void OnIsCheckingHealthChanged(bool value)
    {
        CheckButtonText = ConnectionStatusView.CheckButton(value);
    }

    partial void OnMethodChanged(PairingMethod value)
    {
        // Only the hint depends on the pairing method, so the label and state stay unchanged.
        StatusHint = ConnectionStatusView.Hint(ConnectionState, value);
    }

    partial void OnEnableVerboseLoggingChanged(bool value)
    {
        if (_isHydrating)
        {
            return;
        }

        _session.Update(s => s with { EnableVerboseLogging = value });
    }

    partial void OnSendCrashReportsChanged(bool value)
    {
        if (_isHydrating)
        {
            return;
        }

        _session.Update(s => s with { SendCrashReports = value });
    }

    /// <summary>
    /// Setting this flag, as RefreshPairingStateAsync and the health check do, immediately re-runs
    /// the full feed-based computation.
    /// </summary>
    partial void OnCredentialStoreUnavailableChanged(bool value)
    {
        UpdateFromFeed();
    }

    /// <summary>
    /// Re-reads pairing, then refreshes status through the refresher when one exists, or otherwise
    /// probes health directly. After every await it checks that the view model is alive and the
    /// origin unchanged before touching properties.
    /// </summary>
    private async Task CheckHealthAsync()
    {
        if (Volatile.Read(in _disposed) != 0)
        {
            return;
        }

        // Отменить предыдущий незавершённый чек и освободить его CancellationTokenSource.
        _checkHealthCts?.Cancel();
        _checkHealthCts?.Dispose();

        // Линкованный CTS: закрытие окна и 10s таймаут.
        // Таймаут ставит в очередь Cancel() — ловим OperationCanceledException,
        // иначе "checking…" замораживается навсегда на медленном/недоступном сервере.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Whichever comes first — closing the window or 10 seconds passing — cancels ct.
        _checkHealthCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token, timeoutCts.Token);
        var ct = _checkHealthCts.Token;
        var origin = CurrentCredentialOrigin();
        IsCheckingHealth = true;
        // CanExecute reads IsCheckingHealth, which has no automatic notification attribute, so the
        // command is notified by hand here and in finally.
        CheckHealthCommand.NotifyCanExecuteChanged();
        try
        {
            // These awaits keep the captured context, so property sets after them return to the
            // thread that started the command.
            await RefreshPairingStateAsync(ct);
            if (!IsCurrentAttempt())
            {
                return;
            }

            if (_refresher is not null)
            {
                // WaitAsync(ct) lets the timeout end this await even if the refresher does not
                // observe the token.
                await _refresher.RefreshAsync(ct).WaitAsync(ct);
                if (!IsCurrentAttempt())
                {
                    return;
                }

                UpdateFromFeed();
            }
            else
            {
                var healthy = await _serverClient.IsHealthyAsync(ct);
                if (!IsCurrentAttempt())
                {
                    return;
                }

                // The fallback has no pairing information from the server, so false is passed for
                // "requires pairing" below.
                Status = healthy ? Ralsavex.Core.Settings.ServerStatus.Connected : Ralsavex.Core.Settings.ServerStatus.Error;
                LastPollAt = DateTimeOffset.UtcNow;
                StatusTooltip = healthy ? null : "Сервер недоступен";
                ApplyConnectionState(ConnectionStatusView.StateOf(
                    Status,
                    false,
                    IsPaired,
                    CredentialStoreUnavailable));
            }
        }
        catch (CredentialStoreUnavailableException)
        {
            if (IsCurrentAttempt())
            {
                CredentialStoreUnavailable = true;
            }
        }
        catch (OperationCanceledException)
        {
            if (!_disposeCts.IsCancellationRequested)
            {
                _log.LogWarning("Health check cancelled (timeout or window closed)");
            }
        }
        catch (Exception ex)
        {
            if (!IsCurrentAttempt())
            {
                return;
            }

            Status = Ralsavex.Core.Settings.ServerStatus.Error;
            StatusTooltip = "Сервер недоступен: " + UserFacing.Describe(ex);
            ApplyConnectionState(ConnectionStatusView.StateOf(
                Status,
                false,
                IsPaired,
                CredentialStoreUnavailable));
            _log.LogWarning(ex, "Health check failed");
        }
        finally
        {
            // After Dispose no properties are touched; otherwise the button text and command
            // availability are restored.
            if (!_disposeCts.IsCancellationRequested)
            {
                IsCheckingHealth = false;
                CheckHealthCommand.NotifyCanExecuteChanged();
            }
        }

        // An attempt counts as current only while the view model is alive and the credential
        // origin still matches the one captured at the start.
        bool IsCurrentAttempt() =>
            Volatile.Read(in _disposed) == 0 && origin == CurrentCredentialOrigin();
    }

    /// <summary>
    /// Counts unknown-origin recordings in both stores and publishes the sum and a status line on
    /// the UI thread. A newer refresh or Dispose makes the result be discarded.
    /// </summary>
    private async Task RefreshServerOriginsAsync()
    {
        if (!CanManageServerOrigins || Volatile.Read(in _disposed) != 0)
        {
            return;
        }
        var ct = _disposeToken;
        var generation = Interlocked.Increment(ref _originRefreshGeneration);
        try
        {
            var unknown = await _originScope!.CountUnknownServerOriginAsync(ct).ConfigureAwait(false);
            // The upload store's count is called through Task.Run so it does not run on the
            // calling thread.
            var held = await Task.Run(() => _audioUploads!.CountUnknownServerOrigin(), ct).ConfigureAwait(false);
            // Example: 3 unknown-origin entries in the scope and 2 held uploads give a total of 5,
            // which is shown and enables adoption.
            var total = unknown + held;
            await _dispatcher.InvokeAsync(() =>
            {
                if (ct.IsCancellationRequested || generation != Volatile.Read(in _originRefreshGeneration))
                {
                    return;
                }

                UnknownServerRecordingCount = total;
                ServerOriginStatus = total == 0
                    ? "Записей с неизвестным адресом сервера нет."
                    : $"Записей с неизвестным адресом сервера: {total}. Они пока не отправляются.";
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the exception type is logged. The count is reset to 0 below, which disables
            // adoption.
            _log.LogWarning("Reading held recordings failed ({Kind})", ex.GetType().Name);
            await _dispatcher.InvokeAsync(() =>
            {
                if (ct.IsCancellationRequested || generation != Volatile.Read(in _originRefreshGeneration))
                {
                    return;
                }

                UnknownServerRecordingCount = 0;
                ServerOriginStatus = "Не удалось проверить сохранённые записи.";
            }).ConfigureAwait(false);
        }
    }

    private async Task AdoptUnknownRecordingsAsync()
    {
        if (!CanManageServerOrigins || Volatile.Read(in _disposed) != 0)
        {
            return;
        }

        var ct = _disposeCts.Token;
        IsAdoptingUnknownRecordings = true;
        try
        {
            // Refreshing first lets the confirmation show a current count; that refresh writes
            // UnknownServerRecordingCount before it is read below.
            await RefreshServerOriginsAsync();
            var unknown = UnknownServerRecordingCount;
            // The destination is always the endpoint's current origin; with no origin, or nothing
            // to move, the method ends without asking.
            var origin = ServerOrigin.Current(_endpoint!);
            if (unknown == 0 || origin is null || ct.IsCancellationRequested)
                return;

            // Declining returns here; finally still clears the in-progress flag.
            if (!_dialog.Confirm("Перенести записи на этот сервер?",
                    $"Записей с неизвестным исходным сервером: {unknown}.\nАдрес назначения: {origin}\n\n" +
                    "После подтверждения эти записи будут отправлены на указанный сервер. Это может раскрыть содержание встреч. Записи с известным другим адресом сервера останутся на компьютере."))
                return;

            ct.ThrowIfCancellationRequested();
            // Both stores are adopted to the same origin, and their counts are summed. Example: 4
            // from the scope and 1 upload give "5".
            var adopted = await _originScope!.AdoptUnknownServerOriginAsync(origin, ct);
            adopted += await _audioUploads!.AdoptUnknownServerOriginAsync(origin, ct);
            // A second refresh recounts after the move; a failure partway leaves the rest counted
            // for a later attempt.
            await RefreshServerOriginsAsync();
            if (!ct.IsCancellationRequested)
            {
                ServerOriginStatus = $"Для отправки на {origin} подготовлено записей: {adopted}.";
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogWarning("Adoption of unknown recordings failed ({Kind})", ex.GetType().Name);
            if (!ct.IsCancellationRequested)
            {
                ServerOriginStatus = "Не удалось перенести все записи. Неперенесённые записи сохранены.";
            }
        }
        finally
        {
            // After Dispose the flag is left set, so no property change is raised on a disposed
            // view model.
            if (!ct.IsCancellationRequested)
            {
                IsAdoptingUnknownRecordings = false;
            }
        }
    }

    private async Task ReconnectAsync()
    {
        // The running health check is cancelled even if the user then declines the confirmation.
        _checkHealthCts?.Cancel();
        if (!_dialog.Confirm(
                "Переподключить",
                PairingTexts.ReconnectConfirmation(Method)))
        {
            return;
        }

        // The settings window is asked to close before the wizard is shown and awaited.
        _windowCoordinator.RequestClose();
        await _wizard.ShowAsync(SetupWizardReason.ManualReconnect);
    }

    private async Task OpenWizardAsync()
    {
        _checkHealthCts?.Cancel();
        _windowCoordinator.RequestClose();
        // The wizard reason depends on the last known pairing: paired devices get Reconnect,
        // others FirstLaunch.
        await _wizard.ShowAsync(IsPaired
            ? SetupWizardReason.Reconnect
            : SetupWizardReason.FirstLaunch);
    }

    private async Task ExportDiagnosticsAsync()
    {
        if (Volatile.Read(in _disposed) != 0)
        {
            return;
        }

        IsDiagnosticsExporting = true;
        ExportDiagnosticsCommand.NotifyCanExecuteChanged();
        // Clearing the previous result disables the Explorer command while the new export runs.
        DiagnosticsStatus = null;
        DiagnosticsZipPath = null;
        try
        {
            // Returns the archive path; after Dispose the result is dropped and no properties
            // change.
            var path = await _diagnosticsExporter.ExportAsync(_disposeCts.Token);
            if (_disposeCts.IsCancellationRequested)
            {
                return;
            }

            DiagnosticsZipPath = path;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Diagnostics export failed");
            if (!_disposeCts.IsCancellationRequested)
            {
                DiagnosticsStatus = "Не удалось сохранить диагностику: " + UserFacing.Describe(ex);
            }
        }
        finally
        {
            if (!_disposeCts.IsCancellationRequested)
            {
                IsDiagnosticsExporting = false;
                ExportDiagnosticsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private void OpenDiagnosticsInExplorer()
    {
        if (DiagnosticsZipPath is not null)
        {
            // Explorer's /select switch opens the containing folder with the archive highlighted;
            // the path is wrapped in quotes so spaces survive.
            Process.Start("explorer.exe", "/select,\"" + DiagnosticsZipPath + "\"");
        }
    }

    /// <summary>
    /// Feed events may arrive on any thread, so the update is posted to the dispatcher and skipped
    /// after Dispose.
    /// </summary>
    private void OnStatusFeedChanged(object? sender, EventArgs e) =>
        _dispatcher.InvokeAsync(() =>
        {
            if (Volatile.Read(in _disposed) == 0)
            {
                UpdateFromFeed();
            }
        });

    /// <summary>
    /// The user name is refreshed on every session change, but credentials are re-read only when
    /// the credential origin changes. That read is not awaited, and its own generation check drops
    /// it if it is superseded.
    /// </summary>
    private void OnSessionUpdated(object? sender, RalsavexSettings updated) =>
        _dispatcher.InvokeAsync(() =>
        {
            if (Volatile.Read(in _disposed) != 0)
            {
                return;
            }
            PairedUserName = _session.Current.UserName;

            var credentialOrigin = CurrentCredentialOrigin();
            if (credentialOrigin == _observedCredentialOrigin)
            {
                return;
            }

            _observedCredentialOrigin = credentialOrigin;
            _ = RefreshPairingStateAsync(_disposeToken);
        });

    /// <summary>
    /// Idempotent through Interlocked.Exchange. It bumps both generation counters so in-flight
    /// reads discard their results, removes event handlers, then cancels and disposes the token
    /// sources.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Interlocked.Increment(ref _credentialReadGeneration);
        Interlocked.Increment(ref _originRefreshGeneration);

        _statusFeed.Changed -= OnStatusFeedChanged;
        _session.Updated -= OnSessionUpdated;
        if (_pairingMethod is not null)
        {
            _pairingMethod.Changed -= OnPairingMethodChanged;
        }
        // Work that captured _disposeToken earlier still sees cancellation after this Dispose.
        _disposeCts.Cancel();
        _disposeCts.Dispose();
        _checkHealthCts?.Cancel();
        _checkHealthCts?.Dispose();
        _checkHealthCts = null;
    }
}
