/*
 * Runs the onboarding wizard as a state machine over an immutable PairingState record. Every
 * transition goes through SetState, which swaps the record under a lock and raises StateChanged
 * outside it. The user enters a name, and the flow then shows Telegram, Max or admin-code entry,
 * chosen by the method source and refined by a background public-config refresh. A pair result
 * either saves the device token for the server the attempt is bound to or moves to waiting for
 * approval. After a save, the model step picks a Whisper variant, installs GigaAM, or finishes at
 * once when downloads are blocked.
 */
using Ralsavex.Core.App;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Ralsavex.Core.Onboarding;

/// <summary>
/// Device-token pairing onboarding flow.
///
///   - After pairing succeeds, the wizard transitions to <see cref="PairingStep.DownloadingModel"/>
///     and runs <see cref="IPairingModelRecommender.GetDefaultRecommendation"/> for a smart default
///     (and <see cref="IWhisperModelManager.ListAvailable"/> to skip downloads if the picked variant
///     is already on disk).
///   - <see cref="SelectModelVariant"/> swaps the active variant when the user picks a different
///     radio in the UI; <see cref="DownloadSelectedModelAsync"/> drives the actual download and
///     persists the chosen variant; <see cref="DownloadAllVariantsAsync"/> downloads
///     every catalogue variant and picks the smart default.
///   - <see cref="SkipModelDownload"/> bypasses the download (defaults to <c>large-v3-turbo</c>)
///     and transitions to <see cref="PairingStep.Done"/>.
///   - <see cref="RetryAfterFailure"/> returns the user from <see cref="PairingStep.Failed"/>
///     to <see cref="PairingStep.EnterCode"/> for a fresh attempt.
/// </summary>
public sealed partial class PairingFlow : IAsyncDisposable
{
    private readonly IServerClient _serverClient;
    private readonly IDeviceTokenStore _tokenStore;
    private readonly IDeviceInstallIdStore _installIds;
    private string _activeInstallId;
    private readonly ISettingsStore _settingsStore;
    private readonly IWhisperModelManager _modelManager;
    private readonly IPairingModelRecommender _recommender;
    private readonly IPairingDelay _delay;
    private readonly IAppVersionProvider _appVersion;
    private readonly IEnvironmentInfo _env;
    private readonly IServerEndpointProvider _endpoint;
    /// <summary>
    /// Server the current pairing attempt targets. When both this and _endpoint are set, token
    /// saves and failure diagnostics compare its normalized origin with the endpoint's current
    /// origin.
    /// </summary>
    private Uri _pairServer;
    private readonly IReauthorizationNotifier _reauthNotifier;
    private readonly IPairingStateNotifier _pairedNotifier;
    private readonly IPairingMethodSource _methodSource;
    private readonly IInstanceModeSource _instanceMode;
    private readonly LocalModelInstaller _localModels;
    private readonly string _serverAddressProblem;
    private readonly bool _isCustomServerBuild;
    private readonly PairingOptions _options;
    private readonly ILogger<PairingFlow> _log;
    /// <summary>
    /// Owned by the approval polling; CancelWaitingApprovalLoop takes it out under _gate, leaves
    /// null behind, and cancels and disposes the taken instance.
    /// </summary>
    private CancellationTokenSource _waitingApprovalCts;

    /// <summary>
    /// Shared by ReportUnexpectedFailure for both the model-step message and the general Failed
    /// transition.
    /// </summary>
    internal const string UnexpectedFailureText = "Что-то пошло не так. Попробуйте ещё раз.";

    /// <summary>
    /// State is always replaced as a whole record, never mutated in place. A read of State followed
    /// by a separate SetState is not atomic, so step checks in public methods can race with
    /// background transitions.
    /// </summary>
    public PairingState State { get; private set; }

    /// <summary>
    /// Raised on whichever thread called SetState, which can be a thread-pool thread from the
    /// config refresh or the thread a Progress&lt;double&gt; callback runs on.
    /// </summary>
    public event EventHandler<PairingState> StateChanged;

    /// <summary>
    /// Guards the State swap in SetState and the exchange of _waitingApprovalCts.
    /// </summary>
    private readonly object _gate = new object();

    /// <summary>
    /// Optional dependencies get defaults: an in-memory install-id store, a no-op paired notifier,
    /// a fixed Telegram method with no server, and the app-wide build profile. A null endpoint
    /// turns off every server-origin check, and a null localModels turns off the GigaAM branch.
    /// </summary>
    public PairingFlow(
        IServerClient serverClient,
        IDeviceTokenStore tokenStore,
        ISettingsStore settingsStore,
        IWhisperModelManager modelManager,
        IPairingModelRecommender recommender,
        IPairingDelay delay,
        IAppVersionProvider appVersion,
        IEnvironmentInfo env,
        IReauthorizationNotifier reauthNotifier,
        IOptions<PairingOptions> options,
        ILogger<PairingFlow> log,
        IPairingStateNotifier pairedNotifier = null,
        IPairingMethodSource pairingMethod = null,
        BuildProfile profile = null,
        IInstanceModeSource instanceMode = null,
        IDeviceInstallIdStore installIds = null,
        IServerEndpointProvider endpoint = null,
        LocalModelInstaller localModels = null)
    {
        _localModels = localModels;
        _instanceMode = instanceMode;
        _serverClient = serverClient;
        _tokenStore = tokenStore;
        _installIds = installIds ?? new InMemoryDeviceInstallIdStore();
        _settingsStore = settingsStore;
        _modelManager = modelManager;
        _recommender = recommender;
        _delay = delay;
        _appVersion = appVersion;
        _env = env;
        _endpoint = endpoint;
        _reauthNotifier = reauthNotifier;
        _pairedNotifier = pairedNotifier ?? NoOpPairingStateNotifier.Instance;
        _methodSource = pairingMethod ?? new FixedPairingMethodSource(PairingMethod.Telegram, null);
        var profile2 = profile ?? AppConstants.Profile;
        _serverAddressProblem = profile2.ServerUrlProblem;
        _isCustomServerBuild = profile2.IsCustomServerBuild;
        _options = options.Value;
        _log = log;
        // The name is seeded from saved settings. The bot name comes from the cached value,
        // otherwise BotFallback, which is empty in a custom-server build.
        State = new PairingState
        {
            UserName = settingsStore.Current.UserName ?? string.Empty,
            BotUsername = _methodSource.KnownBotUsername ?? BotFallback,
            Method = _methodSource.Current,
            MaxBotLink = _methodSource.KnownMaxBotLink ?? string.Empty,
        };
    }

    /// <summary>Кастом-сборка не подставляет запасное имя бота.</summary>
    private string BotFallback
        => _isCustomServerBuild ? string.Empty : _options.FallbackBotUsername;

    /// <summary>
    /// mutate runs inside the lock and receives the latest State, so concurrent transitions compose
    /// instead of overwriting each other. Handlers run after the lock is released. With concurrent
    /// callers, events can be raised in a different order than the swaps, so a handler's argument
    /// may already be stale.
    /// </summary>
    private void SetState(Func<PairingState, PairingState> mutate)
    {
        PairingState newState;
        lock (_gate)
        {
            // mutate must not block or call SetState from another thread, since it runs while
            // _gate is held.
            newState = mutate(State);
            State = newState;
        }
        // Handlers see the record produced by this call, even if another swap has happened since.
        StateChanged?.Invoke(this, newState);
    }

    public Task SubmitNameAsync(string userName, CancellationToken ct)
    {
        // Only valid as the first step. A second submit after moving on throws instead of
        // resetting the flow.
        if (State.Step != PairingStep.EnterName)
            throw new InvalidOperationException(
                string.Format("{0} called from invalid step {1}, expected {2}.", "SubmitNameAsync", State.Step, PairingStep.EnterName));

        // A null name is treated as empty, and a whitespace-only name is rejected after trimming.
        var trimmed = (userName ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(trimmed))
            throw new ArgumentException("UserName is required", nameof(userName));
        // Loose cap on the name length.
        if (trimmed.Length > 128)
            trimmed = trimmed.Substring(0, 128);

        // The admin-code method skips the bot page and goes straight to code entry; Telegram and
        // Max both show the OpenTelegram step.
        SetState(s => s with
        {
            UserName = trimmed,
            Step = s.Method == PairingMethod.AdminCode
                ? PairingStep.EnterCode
                : PairingStep.OpenTelegram,
        });
        // The setting is only queued here; DisposeAsync flushes it.
        _settingsStore.QueueUpdate(s => s with { UserName = trimmed });

        // Fire-and-forget public-config fetch; the bot name on the OpenTelegram step
        // refreshes when it lands.
        _ = Task.Run(() => RefreshPublicConfigAsync(ct));

        // The name step completes synchronously; nothing waits for the config.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fetch the server's public config and update <see cref="PairingState.BotUsername"/>
    /// if a non-empty username comes back.
    /// </summary>
    public async Task RefreshPublicConfigAsync(CancellationToken ct)
    {
        // Any failure, including cancellation, is logged as a warning and leaves the previous bot
        // name and method in place.
        try
        {
            // Without an endpoint provider, the method source's remembered URL is used. With one,
            // the provider's current origin is used. A null result returns early, but the finally
            // block still marks the method as known.
            var server = _endpoint is null ? _methodSource.CurrentServerUrl : ServerOrigin.Current(_endpoint);
            if (server is null)
                return;
            // The overload with an explicit server is used only when the origin came from the
            // endpoint provider.
            var resp = _endpoint is null
                ? await _serverClient.GetPublicConfigAsync(ct).ConfigureAwait(false)
                : await _serverClient.GetPublicConfigAsync(server, ct).ConfigureAwait(false);
            // ревизия: проверить адрес после HTTP, до записи состояния
            if (_endpoint is not null && server != ServerOrigin.Current(_endpoint))
                return;
            // A blank username leaves the displayed name untouched, but the method flags below are
            // still remembered and applied.
            if (!string.IsNullOrWhiteSpace(resp.BotUsername))
            {
                // If normalization yields an empty string, the state is not updated. The raw
                // server value is still remembered for that server on the next line.
                var username = BotUsernameSanitizer.NormalizeOrFallback(resp.BotUsername, BotFallback);
                if (username.Length > 0)
                {
                    SetState(s => s with { BotUsername = username });
                    _log.LogInformation("Bot username refreshed from server: {Username}", username);
                }
                _methodSource.RememberBotUsername(resp.BotUsername, server);
            }

            // Max availability, Telegram availability and instance mode are all remembered per
            // server before the method is recomputed, so ApplyPairingMethod reads a consistent
            // source.
            _methodSource.RememberMax(resp.MaxPairingEnabled, resp.MaxBotLink, server);

            _methodSource.Remember(resp.TelegramPairingEnabled, server);
            _instanceMode?.Remember(resp.InstanceMode, server);
            // Recomputing the method here can move the current step; see ApplyPairingMethod.
            ApplyPairingMethod(_methodSource.Current);
        }
        catch (Exception ex)
        {
            // Older server without the public config, or unreachable — keep the previous
            // BotUsername (initial value may be the cached or hardcoded fallback).
            _log.LogWarning(ex, "Failed to refresh public config from server; using fallback '{Fallback}'", State.BotUsername);
        }
        finally
        {
            // UI-сценарии подключения должны ждать решения по способу.
            if (!State.PairingMethodKnown)
                SetState(s => s with { PairingMethodKnown = true });
        }
    }

    /// <summary>
    /// CancellationToken.None keeps this refresh alive independently of any wizard cancellation.
    /// </summary>
    public Task BeginPublicConfigRefresh()
        => Task.Run(() => RefreshPublicConfigAsync(CancellationToken.None));

    /// <summary>
    /// Only two step corrections happen; every other step keeps its value and only Method and
    /// MaxBotLink change. For example, a switch to AdminCode while on OpenTelegram moves to
    /// EnterCode. A switch from AdminCode to Telegram while on EnterCode returns to OpenTelegram
    /// only if no code has been typed.
    /// </summary>
    private void ApplyPairingMethod(PairingMethod method)
    {
        // Read outside the lock, so the link reflects the method source at call time rather than
        // at swap time.
        var maxLink = _methodSource.KnownMaxBotLink ?? string.Empty;
        SetState(s =>
        {
            var step = s.Step;
            // Уже введённый код нельзя потерять только из-за async-опроса конфига.
            if (method == PairingMethod.AdminCode && step == PairingStep.OpenTelegram)
            {
                step = PairingStep.EnterCode;
            }
            else if (method != PairingMethod.AdminCode
                     && s.Method == PairingMethod.AdminCode
                     && step == PairingStep.EnterCode
                     && string.IsNullOrEmpty(s.PairingCode))
            {
                step = PairingStep.OpenTelegram;
            }

            return s with { Method = method, Step = step, MaxBotLink = maxLink };
        });
    }

    /// <summary>Switches to manual code entry.</summary>
    public void EnterCodeStep() => SetState(s => s with { Step = PairingStep.EnterCode });

    /// <summary>
    /// Bot to open on the OpenTelegram step — only in Telegram mode with a known bot name.
    /// </summary>
    public string TelegramBotToOpen => State.Method == PairingMethod.Telegram && !string.IsNullOrEmpty(State.BotUsername)
        ? State.BotUsername
        : null;

    /// <summary>
    /// Null unless the method is Max and MaxBotLinkPolicy.Accept returns a URI for the stored link.
    /// </summary>
    public Uri MaxLinkToOpen => State.Method == PairingMethod.Max
        ? MaxBotLinkPolicy.Accept(State.MaxBotLink)
        : null;

    /// <summary>
    /// Called per edit; the stored code is always the sanitizer's output, never the raw text.
    /// </summary>
    public void UpdatePairingCode(string raw)
    {
        var sanitized = PairingCodeSanitizer.Sanitize(raw);
        SetState(s => s with { PairingCode = sanitized });
    }

    /// <summary>
    /// Only two combinations are accepted: "paired" with a non-blank token, and "pending" with a
    /// null or empty token. Anything else, such as "paired" without a token, "pending" with one, or
    /// an unknown status, ends as MalformedResponse. Status matching is exact and case-sensitive.
    /// </summary>
    private async Task HandlePairResultAsync(string status, string token, string warning, CancellationToken ct)
    {
        switch (status)
        {
            case "paired" when !string.IsNullOrWhiteSpace(token):
                // A failed save has already moved to Failed inside TrySaveTokenAsync, so nothing
                // else runs.
                if (!await TrySaveTokenAsync(token, ct))
                    return;
                // Reauthorization state is cleared only after the token is safely stored.
                _reauthNotifier.Reset();
                // The warning is set before the model step so it stays visible through
                // DownloadingModel and Done.
                if (!string.IsNullOrEmpty(warning))
                    SetState(s => s with { PostPairingWarning = warning });
                _log.LogInformation("Pairing successful");
                await EnterModelStepSafelyAsync(ct);
                return;
            case "pending" when string.IsNullOrEmpty(token):
                if (!string.IsNullOrEmpty(warning))
                    SetState(s => s with { PostPairingWarning = warning });
                await BeginWaitingApprovalAsync(ct);
                return;
        }

        FailWith(PairingErrorCode.MalformedResponse, "Сервер вернул некорректный ответ. Попробуйте ещё раз.", null);
    }

    /// <summary>
    /// The revert applies only while still on Pairing, so a late cancel cannot pull the user back
    /// from a later step.
    /// </summary>
    private void ReturnToCodeEntryAfterCancel()
    {
        SetState(s => s.Step != PairingStep.Pairing
            ? s
            : s with { Step = PairingStep.EnterCode });
    }

    /// <summary>
    /// Returns true whenever no endpoint provider is present. With one, the attempt's server must
    /// be known and its normalized origin must equal the current origin. Otherwise it clears the
    /// typed code and moves to Failed as a side effect, so callers must stop on false.
    /// </summary>
    private bool PairServerStillActive()
    {
        if (_endpoint is null)
            return true;
        if (_pairServer is not null && ServerOrigin.Normalize(_pairServer.AbsoluteUri) == ServerOrigin.Current(_endpoint))
            return true;

        SetState(s => s with { PairingCode = string.Empty });
        FailWith(PairingErrorCode.InvalidServerAddress, "Адрес сервера изменился во время подключения. Начните подключение заново.", null);
        return false;
    }

    /// <summary>
    /// The origin is checked both before and after the save, because the address can change while
    /// the store is writing. On false, the flow is already in Failed.
    /// </summary>
    private async Task<bool> TrySaveTokenAsync(string token, CancellationToken ct)
    {
        try
        {
            if (!PairServerStillActive())
                return false;

            // When the attempt's server is known, the token is stored under that server; otherwise
            // it goes to the single default slot.
            var saveServer = _pairServer;
            if (saveServer is not null)
                await _tokenStore.SaveDeviceTokenForServerAsync(saveServer, token, ct).ConfigureAwait(false);
            else
                await _tokenStore.SaveDeviceTokenAsync(token, ct).ConfigureAwait(false);

            // The address may have changed while the token was being saved.
            if (!PairServerStillActive())
                return false;

            // Failure to mark the install identity as paired is logged without the exception and
            // swallowed; pairing still counts as successful.
            try
            {
                var markServer = _pairServer;
                if (markServer is not null)
                    await _installIds.MarkPairedForServerAsync(markServer, ct).ConfigureAwait(false);
                else
                    await _installIds.MarkPairedAsync(ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                _log.LogWarning("Install identity migration flag could not be updated");
            }

            // Listeners hear about pairing only after the token is saved and the origin has been
            // rechecked.
            _pairedNotifier.NotifyPairingStateChanged(true);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception in this block, including a cancellation of ct or a notifier failure,
            // lands here and becomes TokenSaveFailed.
            _log.LogError(ex, "Device token save failed (no token logged)");
            FailWith(PairingErrorCode.TokenSaveFailed, "Не удалось сохранить токен. Перезагрузите компьютер и попробуйте снова.", ex);
            return false;
        }
    }

    /// <summary>
    /// Network copy for the onboarding: DNS failures get «Имя сервера не найдено. Проверьте DNS
    /// или hosts.», everything else «Сервер не отвечает. Проверьте сеть или VPN.».
    /// </summary>
    private static string NetworkMessage(HttpRequestException ex)
    {
        // Either signal counts as a DNS failure: the HttpRequestError classification or an inner
        // socket HostNotFound.
        if (ex.HttpRequestError == HttpRequestError.NameResolutionError
            || ex.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound })
        {
            return "Имя сервера не найдено. Проверьте DNS или hosts.";
        }
        return "Сервер не отвечает. Проверьте сеть или VPN.";
    }

    /// <summary>Retryable network/timeout failures; certificate errors are not retryable.</summary>
    private static bool IsReplayablePairFailure(Exception ex)
    {
        // HttpClient timeouts surface as TaskCanceledException, so they count as retryable. Every
        // other HttpRequestException is retryable too, including DNS failures, unless it is a
        // certificate error.
        return ex is ServerTimeoutException or TaskCanceledException
            || (ex is HttpRequestException httpEx && !IsCertificateError(httpEx));
    }

    /// <summary>
    /// Either a secure-connection classification or an inner AuthenticationException marks a TLS or
    /// certificate problem.
    /// </summary>
    private static bool IsCertificateError(HttpRequestException ex)
        => ex.HttpRequestError == HttpRequestError.SecureConnectionError
           || ex.InnerException is AuthenticationException;

    /// <summary>
    /// Any inner SocketException counts, not just host-not-found, as do the connection and
    /// name-resolution classifications.
    /// </summary>
    private static bool IsNoInternet(HttpRequestException ex)
        => ex.InnerException is SocketException
           || ex.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError;

    /// <summary>
    /// Poll statuses 410/404 are terminal for the polling loop (code cancelled or expired).
    /// </summary>
    private static bool IsTerminalPollStatus(HttpStatusCode status)
        => status is HttpStatusCode.NotFound or HttpStatusCode.Gone;

    /// <summary>Copy for terminal poll statuses: 410/404 → «код больше не действует»,
    /// 429 → «слишком много попыток», everything else → unexpected response.</summary>
    private static (PairingErrorCode Code, string Message) MapTerminalPollStatus(HttpStatusCode status, PairingMethod method)
        => status switch
        {
            HttpStatusCode.NotFound or HttpStatusCode.Gone => (PairingErrorCode.InvalidCode, PairingTexts.CodeNoLongerValid(method)),
            HttpStatusCode.TooManyRequests => (PairingErrorCode.TooManyAttempts, "Слишком много попыток. Подождите минуту и попробуйте снова."),
            _ => (PairingErrorCode.MalformedResponse, "Сервер вернул неожиданный ответ. Попробуйте ещё раз."),
        };

    public void CancelWaitingApproval()
    {
        // The approval loop is stopped before the step changes, so a poll already in flight cannot
        // move the flow forward after the user has returned to EnterCode.
        if (State.Step != PairingStep.WaitingApproval)
            throw new InvalidOperationException(
                string.Format("{0} called from invalid step {1}, expected {2}.", "CancelWaitingApproval", State.Step, PairingStep.WaitingApproval));
        // Остановить background-пул до того, как шаг вернётся в EnterCode.
        CancelWaitingApprovalLoop();
        SetState(s => s with { Step = PairingStep.EnterCode });
    }

    /// <summary>
    /// Safe to call repeatedly: the first call takes the source, and later calls find null and do
    /// nothing.
    /// </summary>
    private void CancelWaitingApprovalLoop()
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // The exchange makes ownership explicit; exactly one caller receives the source to
            // cancel and dispose.
            cts = System.Threading.Interlocked.Exchange(ref _waitingApprovalCts, null);
        }
        try
        {
            // Exceptions here, for example from a source the polling loop already disposed, are
            // swallowed.
            cts?.Cancel();
            cts?.Dispose();
        }
        catch
        {
            // Already disposed by the polling loop.
        }
    }

    /// <summary>
    /// True in a custom-server build or when model downloads are blocked; the wizard then
    /// finishes without offering a download.
    /// </summary>
    public bool ModelStepSkipped => _isCustomServerBuild || ModelDownloadPolicy.Blocked;

    /// <summary>
    /// Protective wrapper over <see cref="EnterModelStepAsync"/>: if it throws, the wizard
    /// finishes on <see cref="PairingStep.Done"/> instead of hanging on the model step.
    /// </summary>
    private async Task EnterModelStepSafelyAsync(CancellationToken ct)
    {
        // Cancellation is rethrown unchanged, so the state stays wherever EnterModelStepAsync left
        // it.
        try
        {
            await EnterModelStepAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Model step failed after pairing; finishing the wizard without it");
            // Pairing already succeeded — keep it. Keep the variant the device already has,
            // otherwise fall back to large-v3-turbo.
            var existingVariant = _settingsStore.Current.WhisperModelVariant;
            // For example, a device that already has large-v3 in settings finishes with large-v3
            // selected; one with no saved variant finishes with large-v3-turbo. Neither case
            // writes to settings.
            SetState(s => s with
            {
                Step = PairingStep.Done,
                SelectedModelVariant = string.IsNullOrEmpty(existingVariant)
                    ? "large-v3-turbo"
                    : existingVariant,
            });
        }
    }

    /// <summary>
    /// Maps an exception from a wizard command onto the flow state. Cancellation is ignored;
    /// on the model step only the failure message is set; after Done it is only logged.
    /// </summary>
    public void ReportUnexpectedFailure(Exception ex)
    {
        // Cancellation is treated as a user choice, not a failure, on every step.
        if (ex is OperationCanceledException)
            return;

        // The switch reads a snapshot of the step; a concurrent transition can change it right
        // after.
        switch (State.Step)
        {
            // The flow stays on the model step with an error message, so the user can retry or
            // skip instead of losing the pairing.
            case PairingStep.DownloadingModel:
                _log.LogError(ex, "A wizard command failed on the model step");
                SetState(s => s with
                {
                    FailureCode = PairingErrorCode.Unexpected,
                    FailureMessage = UnexpectedFailureText,
                });
                break;
            case PairingStep.Done:
                // The device is already paired — one failing command must not become a
                // pairing failure.
                _log.LogError(ex, "A wizard command failed after the setup was finished");
                break;
            default:
                // Outside the model step and Done, the approval loop is stopped first, then the
                // flow moves to Failed.
                CancelWaitingApprovalLoop();
                FailWith(PairingErrorCode.Unexpected, UnexpectedFailureText, ex);
                break;
        }
    }

    /// <summary>
    /// InitializeAsync runs first so ListAvailable and IsAvailable reflect the variants now on
    /// disk.
    /// </summary>
    private async Task EnterModelStepAsync(CancellationToken ct)
    {
        // Refresh the on-disk variant catalogue before we pick a default.
        await _modelManager.InitializeAsync(ct).ConfigureAwait(false);

        if (ModelStepSkipped)
        {
            // Preference order when downloads are skipped: the first on-disk variant, then the
            // saved setting, then large-v3-turbo. For example, an empty disk and an empty setting
            // complete with large-v3-turbo, and that choice is persisted.
            var availableForSmart = _modelManager.ListAvailable();
            var smart = availableForSmart.Count > 0
                ? availableForSmart[0]
                : _settingsStore.Current.WhisperModelVariant;
            _log.LogInformation(
                "Model step skipped (downloads blocked: contourBuild={Contour}), on disk: {Count}",
                _isCustomServerBuild,
                availableForSmart.Count);
            CompleteModelStep(string.IsNullOrEmpty(smart) ? "large-v3-turbo" : smart);
            return;
        }

        // Если выбран non-Whisper движок (GigaAM), онбординг ставит его одним элементом —
        // Whisper-модель в этом флоу не выбирается и не качается.
        var engine = GigaAmEnginePolicy.PreferredFor(_settingsStore.Current.LocalRecognitionEngine);
        // The GigaAM branch applies only when an installer was supplied and the preferred engine
        // is not Whisper.
        if (_localModels is not null && engine != LocalEngine.Whisper)
        {
            // An uninstalled GigaAM opens the model step in GigaAM mode. Progress is seeded from
            // the installer, so an install already running shows its current value.
            if (engine == LocalEngine.GigaAm && !_localModels.IsInstalled(LocalEngine.GigaAm))
            {
                SetState(s => s with
                {
                    Step = PairingStep.DownloadingModel,
                    GigaAmModelStep = true,
                    DownloadProgress = _localModels.ProgressOf(LocalEngine.GigaAm),
                });
                return;
            }
            // GigaAM already installed, or another non-Whisper engine, finishes without touching
            // WhisperModelVariant.
            SetState(s => s with { Step = PairingStep.Done, DownloadProgress = 1.0 });
            return;
        }

        var defaultRec = _recommender.GetDefaultRecommendation();
        var available = _modelManager.ListAvailable();

        // If the user already has the recommended variant downloaded, skip the download and
        // go straight to Done. Otherwise prompt.
        var existingVariant = _settingsStore.Current.WhisperModelVariant;
        // The download is skipped only when the saved variant is on disk and equals the
        // recommendation, ignoring case. A saved variant that is on disk but not recommended still
        // shows the choice.
        if (!string.IsNullOrEmpty(existingVariant) && available.Contains(existingVariant)
            && string.Equals(existingVariant, defaultRec, StringComparison.OrdinalIgnoreCase))
        {
            CompleteModelStep(existingVariant);
            return;
        }

        // Without a recommendation, the first on-disk variant is used, else large-v3-turbo.
        var selected = string.IsNullOrEmpty(defaultRec)
            ? (available.Count > 0 ? available[0] : "large-v3-turbo")
            : defaultRec;
        SetState(s => s with
        {
            Step = PairingStep.DownloadingModel,
            RecommendedModelVariant = defaultRec,
            AvailableVariants = available,
            SelectedModelVariant = selected,
            DownloadProgress = available.Contains(selected) ? 1.0 : 0.0,
        });
    }

    /// <summary>User clicked a different radio. Updates the selected variant and reflects on-disk
    /// availability.</summary>
    public void SelectModelVariant(string variant)
    {
        // Only these two names are accepted; anything else is ignored without a state change.
        // There is no step check.
        if (variant != "large-v3" && variant != "large-v3-turbo")
            return;
        // The list is re-read so a variant downloaded since the model step opened shows as
        // available.
        var available = _modelManager.ListAvailable();
        SetState(s => s with
        {
            SelectedModelVariant = variant,
            AvailableVariants = available,
            DownloadProgress = available.Contains(variant) ? 1.0 : 0.0,
        });
    }

    /// <summary>Downloads the selected variant and persists it; on the GigaAM step installs
    /// GigaAM instead.</summary>
    public async Task DownloadSelectedModelAsync(CancellationToken ct)
    {
        // Only valid on the model step; a call from any other step throws.
        if (State.Step != PairingStep.DownloadingModel)
            throw new InvalidOperationException(
                string.Format("{0} called from invalid step {1}, expected {2}.", nameof(DownloadSelectedModelAsync), State.Step, PairingStep.DownloadingModel));

        // In GigaAM mode the Whisper selection is ignored entirely.
        if (State.GigaAmModelStep)
        {
            await DownloadGigaAmAsync().ConfigureAwait(false);
            return;
        }

        // If neither a selected nor a recommended variant exists, the call returns without
        // changing state.
        var variant = State.SelectedModelVariant ?? State.RecommendedModelVariant;
        if (string.IsNullOrEmpty(variant))
            return;

        // A variant already on disk completes immediately without clearing errors or reporting
        // progress.
        if (_modelManager.IsAvailable(variant))
        {
            CompleteModelStep(variant);
            return;
        }

        // An earlier download error is cleared so a retry starts without the old message.
        SetState(s => s with { FailureCode = null, FailureMessage = null });

        // Progress<double> runs each report on the synchronization context captured here, or on
        // the thread pool if there is none.
        var progress = new Progress<double>(p =>
            SetState(s => s with { DownloadProgress = p }));

        try
        {
            await _modelManager.EnsureDownloadedAsync(variant, progress, ct).ConfigureAwait(false);
            CompleteModelStep(variant);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates and leaves the flow on the model step, showing the last
            // reported progress.
            throw;
        }
        catch (Exception ex)
        {
            // A failure stays on the model step rather than moving to Failed, because pairing
            // already succeeded. Calling again retries.
            _log.LogError(ex, "Model download failed for {Variant}", variant);
            SetState(s => s with
            {
                FailureCode = PairingErrorCode.ModelDownloadFailed,
                FailureMessage = "Ошибка скачивания: " + UserFacing.Describe(ex),
            });
        }
    }

    /// <summary>
    /// Downloads every variant of the model catalogue, then completes with the recommended
    /// variant.
    /// </summary>
    public async Task DownloadAllVariantsAsync(CancellationToken ct)
    {
        // Same precondition as the single-variant download.
        if (State.Step != PairingStep.DownloadingModel)
            throw new InvalidOperationException(
                string.Format("{0} called from invalid step {1}, expected {2}.", nameof(DownloadAllVariantsAsync), State.Step, PairingStep.DownloadingModel));

        SetState(s => s with { FailureCode = null, FailureMessage = null });

        // The key list is snapshotted before the loop. Variants already on disk are skipped, so a
        // retry resumes after the ones already completed.
        var allVariants = WhisperModelCatalog.Models.Keys.ToArray();
        foreach (var current in allVariants)
        {
            if (_modelManager.IsAvailable(current)) continue;

            // Each report also switches the selected variant to the one downloading, so the UI
            // shows which variant the progress belongs to.
            var progress = new Progress<double>(p =>
                SetState(s => s with
                {
                    SelectedModelVariant = current,
                    DownloadProgress = p,
                }));

            try
            {
                await _modelManager.EnsureDownloadedAsync(current, progress, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Model download failed for {Variant} during DownloadAllVariantsAsync", current);
                SetState(s => s with
                {
                    FailureCode = PairingErrorCode.ModelDownloadFailed,
                    FailureMessage = "Ошибка скачивания " + current + ": " + UserFacing.Describe(ex),
                });
                // The first failure stops the loop; variants already downloaded stay on disk, and
                // the model step is not completed.
                return;
            }
        }

        // After all variants are present, finish with the smart-default recommendation.
        var smartDefault = _recommender.GetDefaultRecommendation();
        // A recommendation missing from the catalogue falls back to large-v3-turbo.
        var finalVariant = WhisperModelCatalog.Models.ContainsKey(smartDefault)
            ? smartDefault
            : "large-v3-turbo";
        CompleteModelStep(finalVariant);
    }

    /// <summary>In a GigaAM-installing flow, <c>DownloadSelectedModelAsync</c> routes here: the
    /// GigaAM archive is downloaded with its own progress, Whisper is never touched.</summary>
    private async Task DownloadGigaAmAsync()
    {
        // Any earlier download error is cleared before the install starts.
        SetState(s => s with { FailureCode = null, FailureMessage = null });
        var progress = new Progress<double>(p =>
        {
            // Reports arriving after the flow has left the GigaAM step are dropped, since the
            // install keeps running after a skip.
            var current = State;
            if (current is { Step: PairingStep.DownloadingModel, GigaAmModelStep: true })
            {
                SetState(s => s with { DownloadProgress = p });
            }
        });
        try
        {
            // The install is not tied to the wizard's cancellation token.
            await _localModels.InstallAsync(LocalEngine.GigaAm, progress, CancellationToken.None).ConfigureAwait(false);
            // Done is set only if the flow is still on the GigaAM step, so a skip or other
            // transition made during the install is not overridden.
            var current = State;
            if (current is { Step: PairingStep.DownloadingModel, GigaAmModelStep: true })
            {
                SetState(s => s with { Step = PairingStep.Done, DownloadProgress = 1.0 });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "GigaAM download failed in the setup wizard");
            // The failure stays on the model step in GigaAM mode, so calling
            // DownloadSelectedModelAsync again retries the install.
            SetState(s => s with
            {
                FailureCode = PairingErrorCode.ModelDownloadFailed,
                FailureMessage = "Ошибка скачивания: " + UserFacing.Describe(ex),
            });
        }
    }

    /// <summary>
    /// Bypass the model step. Defaults the variant to <c>large-v3-turbo</c> and transitions to
    /// <see cref="PairingStep.Done"/> immediately.
    /// </summary>
    public void SkipModelDownload()
    {
        // There is no step check; in GigaAM mode only the step changes.
        if (State.GigaAmModelStep)
        {
            // На GigaAM-шаге WhisperModelVariant не перезаписывается.
            SetState(s => s with { Step = PairingStep.Done });
            return;
        }
        // Fallback order: selected, then recommended, then large-v3-turbo. The result is persisted
        // even though nothing was downloaded.
        var variant = State.SelectedModelVariant ?? State.RecommendedModelVariant ?? "large-v3-turbo";
        _settingsStore.QueueUpdate(s => s with { WhisperModelVariant = variant });
        SetState(s => s with { Step = PairingStep.Done, SelectedModelVariant = variant });
    }

    /// <summary>
    /// Every successful Whisper completion goes through here, so the saved variant and the Done
    /// state always agree.
    /// </summary>
    private void CompleteModelStep(string variant)
    {
        _settingsStore.QueueUpdate(s => s with { WhisperModelVariant = variant });
        SetState(s => s with
        {
            Step = PairingStep.Done,
            SelectedModelVariant = variant,
            DownloadProgress = 1.0,
        });
    }

    /// <summary>
    /// Diagnostics are recorded only when the failure belongs to the current server, or when no
    /// server tracking applies. Logs carry the error code and exception type name, never the user
    /// message.
    /// </summary>
    private void FailWith(PairingErrorCode code, string userMessage, Exception? ex)
    {
        // A failure from a removed/changed address must not count as a pairing failure
        // of the current server.
        if (_endpoint is null || _pairServer is null
            || ServerOrigin.Normalize(_pairServer.AbsoluteUri) == ServerOrigin.Current(_endpoint))
        {
            DiagnosticsEvents.RecordError("pairing_failed", ex);
        }
        if (ex is not null)
        {
            _log.LogError("Pairing failed: {Code} ({Kind})", code, ex.GetType().Name);
        }
        else
        {
            _log.LogWarning("Pairing failed: {Code}", code);
        }

        // The flow always ends on Failed with the given code and message, whatever the previous
        // step.
        SetState(s => s with
        {
            Step = PairingStep.Failed,
            FailureCode = code,
            FailureMessage = userMessage,
        });
    }

    /// <summary>Returns to <see cref="PairingStep.EnterCode"/>; clears the error state.</summary>
    public void RetryAfterFailure()
    {
        // Only valid from Failed. PairingCode is not cleared here, so a code that survived the
        // failure stays filled in.
        if (State.Step != PairingStep.Failed)
            throw new InvalidOperationException(
                string.Format("{0} called from invalid step {1}, expected {2}.", "RetryAfterFailure", State.Step, PairingStep.Failed));

        SetState(s => s with
        {
            Step = PairingStep.EnterCode,
            FailureCode = null,
            FailureMessage = null,
        });
    }

    /// <summary>
    /// Back is offered only on the bot page and the code-entry page.
    /// </summary>
    public bool CanGoBack => State.Step is PairingStep.OpenTelegram or PairingStep.EnterCode;

    public Task BackAsync(CancellationToken ct)
    {
        var current = State.Step;
        // From EnterCode, admin-code mode goes back to EnterName and other methods go back to
        // OpenTelegram. From OpenTelegram it always goes to EnterName.
        PairingStep target = current switch
        {
            PairingStep.OpenTelegram => PairingStep.EnterName,
            PairingStep.EnterCode => State.Method == PairingMethod.AdminCode
                ? PairingStep.EnterName
                : PairingStep.OpenTelegram,
            _ => current,
        };

        // Any other step is a no-op, not an error.
        if (target == current)
            return Task.CompletedTask;

        // Leaving EnterCode drops the typed code; any leftover error is cleared in every case.
        SetState(s => s with
        {
            Step = target,
            PairingCode = current == PairingStep.EnterCode ? string.Empty : s.PairingCode,
            FailureCode = null,
            FailureMessage = null,
        });
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // Stop the background polling before awaiting FlushAsync (which can itself take a beat).
        CancelWaitingApprovalLoop();
        // CancellationToken.None makes sure queued name and variant updates are written even when
        // the wizard was cancelled.
        await _settingsStore.FlushAsync(CancellationToken.None).ConfigureAwait(false);
    }

    // Certificate-failure copy; the downloads page is interpolated at runtime.
    private const string UntrustedCertificateText =
        "Windows не доверяет сертификату сервера. Скачайте ralsavex-server.crt со страницы {downloads}, сверьте отпечаток с тем, что дал администратор, и добавьте его в «Доверенные корневые центры сертификации» (руководство по эксплуатации, установка клиента Windows). Затем попробуйте ещё раз.";

    /// <summary>
    /// For an https address, the downloads page uses the same authority, keeping any port and
    /// dropping the path. An http address or unparsable text gets the placeholder.
    /// </summary>
    internal static string UntrustedCertificateMessage(string serverUrl)
    {
        // For an https:// server address the downloads page lives on the same authority;
        // otherwise a generic placeholder address is shown.
        var downloads = Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? $"https://{uri.Authority}/downloads/"
            : "https://<адрес сервера>/downloads/";
        // Only the {downloads} marker is replaced; the rest of the text is fixed.
        return UntrustedCertificateText.Replace("{downloads}", downloads);
    }

    /// <summary>
    /// Prefers the server's own detail when it contains Cyrillic text; otherwise the fallback.
    /// </summary>
    private static string DetailOr(ServerHttpException ex, string fallback)
        => !string.IsNullOrWhiteSpace(ex.ServerDetail) && ex.ServerDetail.Any(c => (c >= 'А' && c <= 'я') || c == 'ё' || c == 'Ё')
            ? ex.ServerDetail
            : fallback;
}
