/*
 * Runs the pairing wizard as a state machine over an immutable PairingState record. Each public
 * command checks the current step, then SetState swaps in a new record under a lock and raises
 * StateChanged with that snapshot. The name step saves the name and starts a background
 * public-config refresh, which may switch between the admin-code and MAX screens. Submitting a
 * code records the server it went to and posts the install id, then either saves the returned
 * token or polls for approval with backoff until a deadline. Every failure path ends in FailWith,
 * which sets the Failed step; Retry, Back and Cancel move the wizard to earlier steps.
 */
using System.Net.Http;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Text.Json;
using Ralsavex.Core.Server;
using Ralsavex.Core.App;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ralsavex.Core.Onboarding;

/// <summary>
/// Drives the device pairing wizard: name, code entry, approval wait and
/// saving the issued device token.
/// </summary>
public sealed partial class PairingFlow : IAsyncDisposable
{
    /// <summary>
    /// The wizard-facing text of an unexpected failure
    /// (see <see cref="ReportUnexpectedFailure"/>). The token never leaks
    /// into it: a server response body could carry one and the text feeds
    /// a screen (and, upstream, the support bundle).
    /// </summary>
    internal const string UnexpectedFailureText = "Что-то пошло не так. Попробуйте ещё раз.";

    /// <summary>
    /// The {downloads} placeholder is replaced in UntrustedCertificateMessage by the downloads page
    /// of the server being paired with, or by a generic address when that server is not https.
    /// </summary>
    private const string UntrustedCertificateText = "Windows не доверяет сертификату сервера. Скачайте ralsavex-server.crt со страницы {downloads}, сверьте отпечаток с тем, что дал администратор, и добавьте его в «Доверенные корневые центры сертификации» (руководство по эксплуатации, установка клиента Windows). Затем попробуйте ещё раз.";

    /// <summary>A pairing reply whose status or shape this version does not know.</summary>
    private const string UnsupportedResponseText = "Сервер прислал ответ, который эта версия приложения не понимает. Установите обновление и попробуйте снова.";

    private readonly IServerClient _serverClient;
    private readonly IDeviceTokenStore _tokenStore;
    /// <summary>
    /// Defaults to InMemoryDeviceInstallIdStore when the constructor gets none. The flow writes to
    /// it in two places: ReplaceWithAsync after a pair request whose outcome is unknown, and
    /// MarkPaired* after a token is saved.
    /// </summary>
    private readonly IDeviceInstallIdStore _installIds;

    /// <summary>
    /// The earlier code request's install id: the server retires it when
    /// it issues a new one, and a later request must not look like a
    /// duplicate of that already-retired code.
    /// </summary>
    private string? _activeInstallId;
    private readonly ISettingsStore _settingsStore;
    /// <summary>
    /// The polling loop waits only through this abstraction and never calls Task.Delay directly, so
    /// whatever implements it controls how long each interval takes.
    /// </summary>
    private readonly IPairingDelay _delay;
    private readonly IAppVersionProvider _appVersion;
    private readonly IEnvironmentInfo _env;

    /// <summary>
    /// When null, the flow uses the method source's CurrentServerUrl and the client overloads
    /// without a server argument, and PairServerStillActive always passes. When set, every request
    /// names its origin explicitly, and that origin is compared with the live one after each await.
    /// </summary>
    private readonly IServerEndpointProvider? _endpoint;

    /// <summary>
    /// The server the wizard decided to pair with, remembered when the
    /// code is submitted: the code and a replayed request belong to
    /// it, so a concurrent server change cannot redirect them (the code
    /// would go to one server, the token to another).
    /// </summary>
    private Uri? _pairServer;

    private readonly IReauthorizationNotifier _reauthNotifier;

    /// <summary>
    /// Pushes the fact that this device is paired to the rest of the app
    /// (tray menu, settings state) the moment it pairs here, without
    /// waiting for the update-checker to notice the token file.
    /// </summary>
    private readonly IPairingStateNotifier _pairedNotifier;
    private readonly IPairingMethodSource _methodSource;
    private readonly IInstanceModeSource? _instanceMode;
    private readonly string? _serverAddressProblem;
    private readonly PairingOptions _options;
    private readonly ILogger<PairingFlow> _log;
    /// <summary>
    /// The linked source of the approval loop that is currently running. BeginWaitingApprovalAsync
    /// replaces it and CancelWaitingApprovalLoop takes it out, both under _gate, so exactly one
    /// caller ever cancels and disposes a given source.
    /// </summary>
    private CancellationTokenSource? _waitingApprovalCts;

    // Kept locked because the polling loop and CancelWaitingApproval()
    // run on different threads.
    private readonly object _gate = new();

    /// <summary>
    /// Only SetState assigns this, always with a whole new record. A reader outside the lock may
    /// see an older snapshot, but never a half-applied change.
    /// </summary>
    public PairingState State { get; private set; }

    /// <summary>
    /// Raised once per state change. The subscriber (the WPF view-model)
    /// handles marshalling onto its UI thread.
    /// </summary>
    public event EventHandler<PairingState>? StateChanged;

    /// <summary>
    /// Optional dependencies fall back to defaults: a no-op paired notifier, a fixed AdminCode
    /// method source, and the build's AppConstants.Profile. The initial state takes the saved user
    /// name (empty when none was saved) and the method source's current method and bot link.
    /// </summary>
    public PairingFlow(
        IServerClient serverClient,
        IDeviceTokenStore tokenStore,
        ISettingsStore settingsStore,
        IPairingDelay delay,
        IAppVersionProvider appVersion,
        IEnvironmentInfo env,
        IReauthorizationNotifier reauthNotifier,
        IOptions<PairingOptions> options,
        ILogger<PairingFlow> log,
        IPairingStateNotifier? pairedNotifier = null,
        IPairingMethodSource? pairingMethod = null,
        BuildProfile? profile = null,
        IInstanceModeSource? instanceMode = null,
        IDeviceInstallIdStore? installIds = null,
        IServerEndpointProvider? endpoint = null)
    {
        _instanceMode = instanceMode;
        _serverClient = serverClient;
        _tokenStore = tokenStore;
        _installIds = installIds ?? new InMemoryDeviceInstallIdStore();
        _settingsStore = settingsStore;
        _delay = delay;
        _appVersion = appVersion;
        _env = env;
        _endpoint = endpoint;
        _reauthNotifier = reauthNotifier;
        _pairedNotifier = pairedNotifier ?? NoOpPairingStateNotifier.Instance;
        _methodSource = pairingMethod ?? new FixedPairingMethodSource(PairingMethod.AdminCode);
        BuildProfile p = profile ?? AppConstants.Profile;
        _serverAddressProblem = p.ServerUrlProblem;
        _options = options.Value;
        _log = log;
        State = new PairingState
        {
            UserName = settingsStore.Current.UserName ?? "",
            Method = _methodSource.Current,
            MaxBotLink = _methodSource.KnownMaxBotLink ?? "",
        };
    }

    /// <summary>
    /// The mutation runs inside _gate, so the poll loop and a UI command cannot lose each other's
    /// change. The event is raised after the lock is released, so a subscriber that blocks or calls
    /// back into the flow never runs while _gate is held.
    /// </summary>
    private void SetState(Func<PairingState, PairingState> mutate)
    {
        PairingState snapshot;
        lock (_gate)
        {
            snapshot = mutate(State);
            State = snapshot;
        }
        StateChanged?.Invoke(this, snapshot);
    }

    /// <summary>"Далее" for the name field.</summary>
    public Task SubmitNameAsync(string userName, CancellationToken ct)
    {
        // Each command is valid only from its own step. Calling one out of order throws instead of
        // silently jumping the wizard forward.
        if (State.Step != PairingStep.EnterName)
        {
            throw new InvalidOperationException($"{nameof(SubmitNameAsync)} called from invalid step {State.Step}, expected {PairingStep.EnterName}.");
        }

        // A null name counts as empty. Names that are empty or whitespace-only are rejected before
        // any state changes.
        string trimmed = (userName ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            throw new ArgumentException("UserName is required", nameof(userName));
        }

        // Mirror the server's MaxLength(128) client-side so an oversized
        // name can't trigger a 400 round-trip at pair time ("we liked
        // what you sent, please send less").
        if (trimmed.Length > 128)
        {
            trimmed = trimmed[..128];
        }

        // The next screen depends on the method: Max goes to OpenBot so the user can open the bot
        // first, and AdminCode goes straight to EnterCode.
        SetState(s => s with { UserName = trimmed, Step = s.Method == PairingMethod.Max ? PairingStep.OpenBot : PairingStep.EnterCode });

        // Fire-and-forget semantics: a queued update completes (or faults)
        // later — awaiting here would block the wizard for a trivial
        // local write.
        _ = _settingsStore.QueueUpdate(s => s with { UserName = trimmed });

        // Opportunistic server catch-up: while they typed a
        // name the server can have started recommending MAX, or the
        // orchestrator can have changed. Result ignored deliberately.
        _ = Task.Run(() => RefreshPublicConfigAsync(ct));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Catch the wizard up with the currently configured pairing method.
    /// Result deliberately ignored (.<c>_ =</c> / fire-and-forget):
    /// not being able to reach the server here must not block pairing.
    /// </summary>
    public async Task RefreshPublicConfigAsync(CancellationToken ct)
    {
        try
        {
            // `GetPublicConfigAsync()` with no argument would use the live
            // server endpoint, which the operator's Settings page may have
            // changed while this (possibly multi-second) `await` was in
            // flight — `RememberMax(...)` below must be keyed to the origin
            // that was *asked*, so the response is never credited to a
            // different server than the one it came from.
            string? server = _endpoint is null ? _methodSource.CurrentServerUrl : ServerOrigin.Current(_endpoint);
            // A null origin means there is no server to ask. The finally block still sets
            // PairingMethodKnown, so the wizard can show a screen anyway.
            if (server is null)
            {
                return;
            }
            // The overload that names a server is used whenever an endpoint provider exists, so
            // the request goes to the same origin that RememberMax is keyed to below.
            PublicConfigResponse cfg = _endpoint is null
                ? await _serverClient.GetPublicConfigAsync(ct).ConfigureAwait(false)
                : await _serverClient.GetPublicConfigAsync(server, ct).ConfigureAwait(false);
            // The operator moved to a different server while this (possibly
            // multi-second) request was in flight — this response is for
            // the *old* server. Applying it would silently undo that
            // navigation (reverting the method and instance-mode caches for
            // the server just switched to). `PairServerStillActive` guards
            // pairing itself; this guards this same stale response leaking
            // through `ApplyPairingMethod` first.
            if (_endpoint is not null && server != ServerOrigin.Current(_endpoint))
            {
                return;
            }
            // The flags are stored per server, and then Current is read back rather than using cfg
            // directly, so the method source decides the effective method from what it remembered.
            _methodSource.RememberMax(cfg.MaxPairingEnabled, cfg.MaxBotLink, server);
            _instanceMode?.Remember(cfg.InstanceMode, server);
            ApplyPairingMethod(_methodSource.Current);
        }
        catch (Exception ex)
        {
            // Every exception is caught here, cancellation included, so a failed refresh never
            // reaches the fire-and-forget callers; the previous method simply stays in place.
            _log.LogWarning(ex, "Failed to refresh public config from server; keeping the last known pairing method");
        }
        finally
        {
            // Whatever happened above, the wizard may now ask for a
            // screen: it must know the answer was at least attempted.
            if (!State.PairingMethodKnown)
            {
                // Set only on the first completed attempt, so repeated refreshes don't raise
                // StateChanged just for this flag.
                SetState(s => s with { PairingMethodKnown = true });
            }
        }
    }

    /// <summary>
    /// Kicks <see cref="RefreshPublicConfigAsync"/> off on a threadpool
    /// thread and returns the <see cref="Task"/> it runs as.
    /// </summary>
    /// <remarks>
    /// Fire-and-forget from the wizard's point of view (nothing awaits the
    /// result it applies — that is what keeps pairing working while the
    /// server is unreachable), but the returned task exists so a test
    /// can wait for the refresh to *finish* rather than sleep and hope:
    /// the refresh does file I/O and a (possibly multi-second) network
    /// call, long enough that checking state right away — or after a fixed
    /// `Task.Delay` — is a coin flip under load.
    /// </remarks>
    public Task BeginPublicConfigRefresh() =>
        Task.Run(() => RefreshPublicConfigAsync(CancellationToken.None));

    /// <summary>
    /// Example trace: with Method AdminCode on EnterCode and an empty code, switching to Max moves
    /// the step to OpenBot. If "AB12" has already been typed, the step stays EnterCode and only
    /// Method changes. Switching to AdminCode while on OpenBot moves the step to EnterCode.
    /// </summary>
    private void ApplyPairingMethod(PairingMethod method)
    {
        // The link is read outside SetState, so the lambda that runs under _gate makes no calls
        // into the method source.
        string maxLink = _methodSource.KnownMaxBotLink ?? "";
        SetState(s =>
        {
            PairingStep step = s.Step;
            if (method == PairingMethod.AdminCode && step == PairingStep.OpenBot)
            {
                step = PairingStep.EnterCode;
            }
            else if (method != PairingMethod.AdminCode
                     && s.Method == PairingMethod.AdminCode
                     && step == PairingStep.EnterCode
                     // Reached only with no code typed yet: AdminCode has
                     // no OpenBot screen to come back to, so going back one
                     // step from the empty code screen lands here — the
                     // user still has nothing to lose by being put on the
                     // open-the-bot screen instead. Once a code is typed it
                     // stays put (its value belongs to a now-possibly-gone
                     // issuance); SubmitCodeAsync's pair call rejects it
                     // with `invalid_code` at worst, which the user can
                     // retry from the code screen.
                     && string.IsNullOrEmpty(s.PairingCode))
            {
                step = PairingStep.OpenBot;
            }
            return s with { Method = method, Step = step, MaxBotLink = maxLink };
        });
    }

    /// <summary>
    /// Move to the code screen after the MAX bot was opened — explicit,
    /// not a side effect of opening the link, so a failed browser launch
    /// or a second click doesn't skip the step.
    /// </summary>
    public void EnterCodeStep()
    {
        SetState(s => s with { Step = PairingStep.EnterCode });
    }

    /// <summary>
    /// The currently known MAX bot link as a <see cref="Uri"/>, or
    /// <c>null</c> when there isn't one valid enough to open
    /// (<see cref="PairingState.Method"/> is the admin path, or the
    /// server's <c>max_bot_link</c> failed <see cref="MaxBotLinkPolicy"/>'s
    /// minimal checks). The view-model (XAML) binds/checks this; the
    /// code-behind (or an equivalent dependency) does the actual
    /// <c>Process.Start</c> only when it's non-null.
    /// </summary>
    public Uri? MaxLinkToOpen =>
        State.Method == PairingMethod.Max ? MaxBotLinkPolicy.Accept(State.MaxBotLink) : null;

    /// <summary>
    /// The field keeps only the sanitized text, and SubmitCodeAsync later sends State.PairingCode
    /// exactly as stored here.
    /// </summary>
    public void UpdatePairingCode(string raw)
    {
        // Re-sanitize on every keystroke so the field can never hold
        // whitespace even if the view forwards the raw TextBox.Text.
        string sanitized = PairingCodeSanitizer.Sanitize(raw);
        SetState(s => s with { PairingCode = sanitized });
    }

    /// <summary>
    /// Submits the typed pairing code to the server and settles its answer.
    /// </summary>
    public async Task SubmitCodeAsync(CancellationToken ct)
    {
        if (State.Step != PairingStep.EnterCode)
        {
            throw new InvalidOperationException($"{nameof(SubmitCodeAsync)} called from invalid step {State.Step}, expected {PairingStep.EnterCode}.");
        }

        // The step changes before the first await, so a second click lands on the step guard above
        // and throws instead of sending a duplicate request.
        SetState(s => s with { Step = PairingStep.Pairing });

        // A new code belongs to the server the user approves, so the
        // paired state is measured against the same server — and the
        // same token file — as the code request's response.
        string? askedServer = _endpoint is null ? _methodSource.CurrentServerUrl : ServerOrigin.Current(_endpoint);
        // A server text that is not an absolute URI leaves _pairServer null. With an endpoint
        // provider set, PairServerStillActive then reports a change of server.
        _pairServer = Uri.TryCreate(askedServer, UriKind.Absolute, out Uri? asked) ? asked : null;
        // Captured once, so the id that is sent, compared with the response's InstallId, and
        // retired after a lost request is the same value.
        string installId = await CurrentInstallIdAsync(ct).ConfigureAwait(false);
        PairResponse response;
        try
        {
            PairRequest request = new(
                Code: State.PairingCode,
                Platform: _options.Platform,
                DeviceName: _env.MachineName,
                UserName: State.UserName,
                AppVersion: _appVersion.CurrentVersion,
                InstallId: installId);
            response = _endpoint is null
                ? await _serverClient.PairAsync(request, ct).ConfigureAwait(false)
                : await _serverClient.PairAsync(askedServer!, request, ct).ConfigureAwait(false);
            // The MAX flags carried by the pair response are remembered for the server that was
            // asked, even when the step check below then abandons the response.
            _methodSource.RememberMax(response.MaxPairingEnabled, response.MaxBotLink, askedServer);

            // The operator moved to a different server while this request
            // was in flight; `HandlePairResultAsync(...)` must not consume
            // the now-stale response's code/token against it — the
            // server client now answers for a different origin, so the
            // install-id / replacement-flag semantics below would silently
            // mix contexts across two servers. Reset the wizard on the
            // current one instead; the user can re-enter a code for it.
            if (!PairServerStillActive())
            {
                // PairServerStillActive has already cleared the code and set the Failed step, so
                // returning here is enough.
                return;
            }

            // Fast path: a "paired" status in any letter case, together with a non-blank token,
            // goes straight to saving the token.
            if (string.Equals(response.Status, PairStatuses.Paired, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(response.DeviceToken))
            {
                await HandlePairResultAsync(response.Status, response.DeviceToken!, response.Warning, ct);
                return;
            }

            // The checks run in order. First, a non-blank response InstallId that differs from the
            // sent one, ignoring case. Second, any status other than paired or pending. Third, a
            // non-pending status with ReplacementAccepted set. Example: status "paired" with an
            // empty token and no replacement passes all three, then reaches HandlePairResultAsync,
            // whose default branch reports MalformedResponse.
            string? problem = !string.IsNullOrWhiteSpace(response.InstallId) && !string.Equals(response.InstallId, installId, StringComparison.OrdinalIgnoreCase)
                ? "Сервер прислал ответ для другого устройства. Начните подключение заново."
                : !string.IsNullOrWhiteSpace(response.Status)
                    && !string.Equals(response.Status, PairStatuses.Paired, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(response.Status, PairStatuses.Pending, StringComparison.OrdinalIgnoreCase)
                        ? UnsupportedResponseText
                        : !string.Equals(response.Status, PairStatuses.Pending, StringComparison.OrdinalIgnoreCase) && response.ReplacementAccepted
                            ? "Сервер ответил некорректно: новый код принят, но новая сессия ещё не создана. Нажмите «Проверить подключение» или попросите администратора выдать код заново."
                            : null;
            if (problem is not null)
            {
                FailWith(PairingErrorCode.MalformedResponse, problem, null);
                return;
            }

            // The id is kept as active only on the pending path, which goes on to poll with it.
            _activeInstallId = installId;
            await HandlePairResultAsync(response.Status, null, null, ct);
            return;
        }
        catch (ServerHttpException ex)
        {
            // Example mapping: 429 gives TooManyAttempts, 409 and 400 give InvalidRequest, 404 and
            // 410 give InvalidCode, and 501 gives IncompatibleClient.
            PairingErrorCode code;
            string userMessage;

            // Status-code → human-message mapping. The HTTP status is what
            // drives recovery hints; the body is for human reading only.
            switch (ex.StatusCode)
            {
                case System.Net.HttpStatusCode.TooManyRequests:
                    code = PairingErrorCode.TooManyAttempts;
                    userMessage = PairingTexts.TooManyAttempts(_methodSource.Current);
                    break;

                case System.Net.HttpStatusCode.Conflict:
                    code = PairingErrorCode.InvalidRequest;
                    userMessage = "Сервер отклонил запрос. Проверьте введённые данные и попробуйте снова.";
                    break;

                case System.Net.HttpStatusCode.NotFound:
                case System.Net.HttpStatusCode.Gone:
                    code = PairingErrorCode.InvalidCode;
                    userMessage = PairingTexts.CodeNoLongerValid(_methodSource.Current);
                    break;

                case System.Net.HttpStatusCode.NotImplemented:
                    // Any endpoint a build doesn't know answers 501 — a
                    // client too old for the server that issued the code.
                    code = PairingErrorCode.IncompatibleClient;
                    userMessage = "Эта версия приложения устарела. Установите обновление и попробуйте снова.";
                    break;

                default:
                    if (ex.StatusCode is System.Net.HttpStatusCode.BadRequest)
                    {
                        // The one 400 pairing can receive: a name the
                        // client validates but the server refuses — the
                        // server never says which field failed.
                        code = PairingErrorCode.InvalidRequest;
                        userMessage = "Сервер отклонил запрос. Проверьте введённые данные и попробуйте снова.";
                        break;
                    }
                    // Every other status, such as 403 or 500, is reported to the user as a code
                    // that is no longer valid.
                    code = PairingErrorCode.InvalidCode;
                    userMessage = PairingTexts.CodeNoLongerValid(_methodSource.Current);
                    break;
            }

            // Only the mapped code and the numeric status are formatted into the log message, next
            // to the exception object.
            _log.LogError(ex, "Pairing request failed: {Code} (HTTP {Status})", code, (int)ex.StatusCode);
            // DetailOr shows the server's own detail only when it contains Cyrillic letters;
            // otherwise the fixed message above is shown.
            FailWith(code, DetailOr(ex, userMessage), ex);
        }
        catch (Exception ex) when (IsReplayablePairFailure(ex) || ex is HttpRequestException tls && IsCertificateError(tls))
        {
            // Timeout / transport wobble — each was already retried; the
            // request may still have been received, so its install id must
            // never be reused. A certificate error stops the request before it
            // is sent: its id is kept, and it only gets its own text below.
            string retiredId = _options.ReplaceInstallIdAfterRequestLoss && IsReplayablePairFailure(ex) ? Guid.NewGuid().ToString() : installId;
            // With the option on, a fresh GUID replaces the stored id; with it off, the id that
            // was sent is written back unchanged. Either way, the remembered active id is cleared.
            await _installIds.ReplaceWithAsync(retiredId, ct).ConfigureAwait(false);
            _activeInstallId = null;

            // Subtype check only — never the inner exception's Message:
            // it can quote the TLS handshake's remote_certificate_invalid,
            // which is address-space detail.
            bool untrustedCertificate = ex is HttpRequestException hre && IsCertificateError(hre);
            // A socket, DNS or connection-level HttpRequestException gets NetworkMessage's hint. A
            // timeout falls through to the last branch, which names the configured server address.
            string message = untrustedCertificate
                ? UntrustedCertificateMessage(_endpoint is null ? _methodSource.CurrentServerUrl ?? "" : ServerOrigin.Current(_endpoint))
                : ex is HttpRequestException network && IsNoInternet(network)
                    ? NetworkMessage(network)
                    : $"Сервер не ответил. Проверьте сеть и адрес {_methodSource.CurrentServerUrl} или попробуйте ещё раз через минуту.";
            _log.LogError(ex, "Pairing request failed: {Kind}", ex.GetType().Name);
            // Every outcome of a lost request shares the NetworkUnavailable code, whichever
            // message text was chosen.
            FailWith(PairingErrorCode.NetworkUnavailable, message, ex);
        }
        catch (OperationCanceledException)
        {
            // Cancellation: the caller owns it.
            throw;
        }
        catch (Exception ex)
        {
            // A JSON shape drifting away from what `PairResponse`'s
            // serializer expects, or any non-HTTP failure: alarm with the
            // exception type and give a generic recovery message. Low
            // volume by design.
            _log.LogError(ex, "Pairing failed due to an unexpected error: {Kind}", ex.GetType().Name);
            // The user sees only the fixed UnexpectedFailureText, never the exception's message.
            FailWith(PairingErrorCode.Unexpected, UnexpectedFailureText, ex);
        }
    }

    /// <summary>
    /// Settle a pairing submission's response — paired, awaiting approval,
    /// or no session yet but pending (the server denies nothing pre-
    /// approval): shared by the first submission and the fresh-tab
    /// replacement path.
    /// </summary>
    private async Task HandlePairResultAsync(string? status, string? token, string? warning, CancellationToken ct)
    {
        // Status is matched ignoring letter case here. A paired result needs a non-blank token,
        // and a pending result must carry none. Anything else is treated as a malformed response.
        switch (status?.ToLowerInvariant())
        {
            case "paired" when !string.IsNullOrWhiteSpace(token):
                bool saved = await TrySaveTokenAsync(token!, ct);
                // A failed save has already set the Failed step through TrySaveTokenAsync, so
                // nothing more is done here.
                if (!saved)
                {
                    return;
                }
                // The reauthorization notifier is reset only once a token has actually been
                // written.
                _reauthNotifier.Reset();
                if (!string.IsNullOrEmpty(warning))
                {
                    SetState(s => s with { PostPairingWarning = warning });
                }
                _log.LogInformation("Pairing successful");
                SetState(s => s with { Step = PairingStep.Done });
                break;
            case "pending":
                if (!string.IsNullOrEmpty(token))
                {
                    // A pending answer that carries a session token is contradictory, so it fails
                    // instead of waiting for approval.
                    FailWith(PairingErrorCode.MalformedResponse, "Сервер вернул некорректный ответ. Попробуйте ещё раз.", null);
                    break;
                }
                if (!string.IsNullOrEmpty(warning))
                {
                    SetState(s => s with { PostPairingWarning = warning });
                }
                // This awaits the entire polling loop, so SubmitCodeAsync does not complete until
                // approval, failure, timeout or cancellation.
                await BeginWaitingApprovalAsync(ct);
                break;
            default:
                FailWith(PairingErrorCode.MalformedResponse, "Сервер вернул некорректный ответ. Попробуйте ещё раз.", null);
                break;
        }
    }

    /// <summary>
    /// The install id of the server being paired: the one the current request polls under, or
    /// else the stored id for the pair server (the configured server when none is set).
    /// </summary>
    private async Task<string> CurrentInstallIdAsync(CancellationToken ct) =>
        _activeInstallId ?? (_pairServer is { } server
            ? await _installIds.GetOrCreateForServerAsync(server, ct).ConfigureAwait(false)
            : await _installIds.GetOrCreateAsync(ct).ConfigureAwait(false));

    /// <summary>
    /// Only the Pairing step moves back to EnterCode; a record on any other step is returned
    /// unchanged.
    /// </summary>
    private void ReturnToCodeEntryAfterCancel()
    {
        SetState(s => s.Step == PairingStep.Pairing ? s with { Step = PairingStep.EnterCode } : s);
    }

    /// <summary>
    /// Example: a code submitted to server A while the live origin is now B clears the typed code,
    /// fails with InvalidServerAddress, and returns false. Callers then stop without touching state
    /// again. With no endpoint provider, the check always passes.
    /// </summary>
    private bool PairServerStillActive()
    {
        if (_endpoint is null || (_pairServer is not null && ServerOrigin.Normalize(_pairServer.AbsoluteUri) == ServerOrigin.Current(_endpoint)))
        {
            return true;
        }

        SetState(s => s with { PairingCode = "" });
        FailWith(PairingErrorCode.InvalidServerAddress, "Адрес сервера изменился во время подключения. Начните подключение заново.", null);
        return false;
    }

    /// <summary>
    /// The server check runs both before and after the write. A server change during the save still
    /// ends the wizard with the address-changed failure instead of Done.
    /// </summary>
    private async Task<bool> TrySaveTokenAsync(string token, CancellationToken ct)
    {
        try
        {
            if (!PairServerStillActive())
            {
                return false;
            }

            Uri? pairedFor = _pairServer;
            if (pairedFor is not null)
            {
                // When the pair server is known, the token is stored for that server; otherwise it
                // goes through the store's default save.
                await _tokenStore.SaveDeviceTokenForServerAsync(pairedFor, token, ct).ConfigureAwait(false);
            }
            else
            {
                await _tokenStore.SaveDeviceTokenAsync(token, ct).ConfigureAwait(false);
            }
            if (!PairServerStillActive())
            {
                return false;
            }
            // Marking the install id as paired is best-effort: a failure only logs a warning
            // without the exception, and pairing still succeeds.
            try
            {
                Uri? markedFor = _pairServer;
                if (markedFor is not null)
                {
                    await _installIds.MarkPairedForServerAsync(markedFor, ct).ConfigureAwait(false);
                }
                else
                {
                    await _installIds.MarkPairedAsync(ct).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                _log.LogWarning("Install identity migration flag could not be updated");
            }
            // The rest of the app is told only after both server checks and the token write have
            // succeeded.
            _pairedNotifier.NotifyPairingStateChanged(isPaired: true);
            return true;
        }
        catch (Exception ex)
        {
            // The exception is logged but the token never is. Returning false tells both callers
            // to stop, because FailWith has already set TokenSaveFailed.
            _log.LogError(ex, "Device token save failed (no token logged)");
            FailWith(
                PairingErrorCode.TokenSaveFailed,
                "Не удалось сохранить токен. Перезагрузите компьютер и попробуйте снова.",
                ex);
            return false;
        }
    }

    /// <summary>
    /// The linked source lets either the caller's token or CancelWaitingApprovalLoop stop the loop.
    /// The deadline is checked only at the top of each pass, so a poll already in flight can finish
    /// past it by up to one delay plus the request time.
    /// </summary>
    private async Task BeginWaitingApprovalAsync(CancellationToken outerCt)
    {
        CancellationTokenSource combined = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
        CancellationToken ct = combined.Token;

        lock (_gate)
        {
            // Any loop that is still running from an earlier submission is stopped before this one
            // takes over the field.
            _waitingApprovalCts?.Cancel();
            _waitingApprovalCts?.Dispose();
            _waitingApprovalCts = combined;
        }

        SetState(s => s with { Step = PairingStep.WaitingApproval });

        DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(_options.PairingTimeoutSeconds);

        // Exponential backoff with jitter, start by waiting before the
        // user has even seen the code to type on his phone: hammering the
        // server while he's deciding is pure noise.
        TimeSpan delay = TimeSpan.FromSeconds(_options.PollInitialSeconds);

        // Backoff example with initial 2 and max 30: failed polls wait 2, 4, 8, 16, 30 and then 30
        // seconds. A pending answer resets the wait to 2. The first wait happens before the first
        // poll.
        while (!ct.IsCancellationRequested)
        {
            if (DateTime.UtcNow >= deadline)
            {
                FailWith(PairingErrorCode.Timeout, "Время ожидания одобрения истекло. Начните подключение заново.", null);
                return;
            }

            try
            {
                await _delay.DelayAsync(delay, ct).ConfigureAwait(false);

                // The install id is read again on every pass, so a replacement recorded in
                // _activeInstallId is used from the next poll on.
                string installId = await CurrentInstallIdAsync(ct).ConfigureAwait(false);
                // With an endpoint provider, polling targets the server the code was submitted to,
                // not whatever origin is live now.
                PairResultResponse result = _endpoint is null
                    ? await _serverClient.GetPairResultAsync(State.PairingCode, installId, ct).ConfigureAwait(false)
                    : await _serverClient.GetPairResultAsync(_pairServer!.AbsoluteUri, State.PairingCode, installId, ct).ConfigureAwait(false);
                if (!PairServerStillActive())
                {
                    ReturnToCodeEntryAfterCancel();
                    return;
                }
                // A ReplacementInstallId that parses as a GUID is stored in its lowercase
                // hyphenated form; otherwise the active id is kept, or the id that was just sent
                // when nothing is active.
                _activeInstallId = Guid.TryParse(result.ReplacementInstallId, out Guid acceptedId)
                    ? acceptedId.ToString()
                    : _activeInstallId ?? installId;
                // A non-blank replacement id that is not a GUID ends the wait, because the device
                // could not keep polling under that id.
                if (!string.IsNullOrWhiteSpace(result.ReplacementInstallId)
                    && !Guid.TryParse(result.ReplacementInstallId, out _))
                {
                    FailWith(PairingErrorCode.MalformedResponse, "Сервер вернул некорректный идентификатор замены. Начните подключение заново.", null);
                    return;
                }

                if (string.Equals(result.Status, PairStatuses.Pending, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(result.Status, PairStatuses.Paired, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(result.Status, PairStatuses.Paired, StringComparison.OrdinalIgnoreCase))
                    {
                        // Token saving goes through the same server checks as the direct path. A
                        // false result means the state is already Failed.
                        if (!await TrySaveTokenAsync(result.DeviceToken!, ct))
                        {
                            return;
                        }

                        _log.LogInformation("Pairing successful (after approval)");
                        _activeInstallId = null;
                        SetState(s => s with { Step = PairingStep.Done });
                        return;
                    }

                    // A pending answer restarts the interval at the initial value, so a backoff
                    // built up by earlier failures does not carry over.
                    delay = TimeSpan.FromSeconds(_options.PollInitialSeconds);
                }
                else
                {
                    FailWith(
                        PairingErrorCode.MalformedResponse,
                        UnsupportedResponseText,
                        null);
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // User canceled the wait page → back to the code entry
                // step with the code in the field (no retyping); other
                // cases already decided the state, so don't override
                // them. Only when they were canceling *this* flow:
                // once the wizard is already finished a refresh (e.g.
                // the Settings page finishing up right after the user
                // clicked "Done") must not drag a completed step back to
                // the code-entry screen.
                if ((_pairServer is null || !PairServerStillActive()) && State.Step != PairingStep.Done)
                {
                    // The step is rewritten only when no pair server was recorded, or it is no
                    // longer the live one, and never once Done. Only WaitingApproval moves back to
                    // EnterCode, so a state already set by whoever cancelled is left alone.
                    SetState(s => s.Step == PairingStep.WaitingApproval
                        ? s with { Step = PairingStep.EnterCode }
                        : s);
                }
                return;
            }
            catch (ServerHttpException ex) when (IsTerminalPollStatus(ex.StatusCode))
            {
                // The code is dead server-side: polling further cannot
                // help. Recovery is one admin action.
                (PairingErrorCode code, string message) = MapTerminalPollStatus(ex.StatusCode, _methodSource.Current);
                _log.LogError(ex, "Approval wait failed: {Code} (HTTP {Status})", code, (int)ex.StatusCode);
                // Only 404 and 410 reach here, through IsTerminalPollStatus; the code behind them
                // is gone, so polling again cannot help.
                FailWith(code, DetailOr(ex, message), ex);
                return;
            }
            catch (Exception ex)
            {
                // Type only in the log (never the body, which
                // could carry a freshly-minted session token).
                _log.LogWarning(ex, "Pairing poll GET failed (will retry at next interval): {Kind}", ex.GetType().Name);
                // Next interval, doubled (capped) — not the same value
                // forever, which would be a tight loop on a down server
                // (no delay at all at 1 s).
                double seconds = Math.Min(delay.TotalSeconds * 2, _options.PollMaxSeconds);
                // Any other failure, transient HTTP statuses included, keeps the loop alive with a
                // doubled wait capped at PollMaxSeconds.
                delay = TimeSpan.FromSeconds(seconds);
            }
        }
    }

    /// <summary>
    /// Cancel the wait from the wizard's cancel button —
    /// the same effect as the browser tab being closed.
    /// </summary>
    public void CancelWaitingApproval()
    {
        if (State.Step != PairingStep.WaitingApproval)
        {
            throw new InvalidOperationException($"{nameof(CancelWaitingApproval)} called from invalid step {State.Step}, expected {PairingStep.WaitingApproval}.");
        }

        // The loop is stopped first, so its cancellation handler runs against a loop that has
        // already lost its source. The step is then set explicitly, whatever that handler decided.
        CancelWaitingApprovalLoop();
        SetState(s => s with { Step = PairingStep.EnterCode });
    }

    /// <summary>
    /// The source is swapped out under _gate, but Cancel runs outside it, so callbacks registered
    /// on the token never run while the lock is held.
    /// </summary>
    private void CancelWaitingApprovalLoop()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            cts = _waitingApprovalCts;
            _waitingApprovalCts = null;
        }
        try
        {
            cts?.Cancel();
            cts?.Dispose();
        }
        catch
        {
            // Ignore — already disposed by a finishing loop.
        }
    }

    /// <summary>
    /// Last-resort catch for any exception a wizard command did not give a
    /// screen: anything thrown on the UI thread otherwise kills it, and a
    /// dead wizard is a broken update and support path. Bounded and
    /// token-safe — cancellation and "done" pass through untouched (a
    /// refresh must never drag a finished wizard back), everything else
    /// fails the current screen with generic text.
    /// </summary>
    public void ReportUnexpectedFailure(Exception ex)
    {
        // Cancellation is an expected outcome, never a failure.
        if (ex is OperationCanceledException)
        {
            return;
        }

        // A finished wizard stays finished: this may be a poll-loop refresh
        // racing the last approval tick, and shouting "unexpected error"
        // over success would be worse than the crash it replaces.
        if (State.Step == PairingStep.Done)
        {
            _log.LogError(ex, "A wizard command failed after the setup was finished");
            return;
        }

        // Any running wait is stopped first, so a later poll result cannot overwrite the Failed
        // step set below.
        CancelWaitingApprovalLoop();
        FailWith(PairingErrorCode.Unexpected, UnexpectedFailureText, ex);
    }

    private void FailWith(PairingErrorCode code, string userMessage, Exception? ex)
    {
        // Install-wide diagnostics follow the build's configured server,
        // not the wizard's in-progress choice: a pairing error raised
        // after the wizard moved to a *different* server must not be
        // counted against this build's own endpoint. A wizard running for
        // no specific server yet (`_pairServer` still null) counts as this
        // build's own.
        if (_endpoint is null || _pairServer is null || ServerOrigin.Normalize(_pairServer.AbsoluteUri) == ServerOrigin.Current(_endpoint))
        {
            // The error is counted when there is no endpoint provider, no pair server yet, or the
            // pair server matches the live origin.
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
        // FailureCode and FailureMessage stay set until RetryAfterFailure or BackAsync clears
        // them.
        SetState(s => s with { Step = PairingStep.Failed, FailureCode = code, FailureMessage = userMessage });
    }

    public void RetryAfterFailure()
    {
        if (State.Step != PairingStep.Failed)
        {
            throw new InvalidOperationException($"{nameof(RetryAfterFailure)} called from invalid step {State.Step}, expected {PairingStep.Failed}.");
        }

        // Retry always returns to EnterCode, even under MAX, and keeps the typed code so it can be
        // resubmitted.
        SetState(s => s with { Step = PairingStep.EnterCode, FailureCode = null, FailureMessage = null });
    }

    /// <summary>
    /// True while "Back" has somewhere to go: code
    /// entry or the open-the-bot step.
    /// </summary>
    public bool CanGoBack
    {
        get
        {
            PairingStep step = State.Step;
            return step is PairingStep.OpenBot or PairingStep.EnterCode;
        }
    }

    /// <summary>
    /// Go back one step from code entry or the open-the-bot screen;
    /// a no-op anywhere else (<see cref="CanGoBack"/> is the
    /// gate for that).
    /// </summary>
    public Task BackAsync(CancellationToken ct)
    {
        // From EnterCode, Back leads to EnterName under AdminCode or to OpenBot under Max. The
        // typed code is cleared only when leaving EnterCode, so OpenBot to EnterName keeps it.
        PairingStep current = State.Step;
        PairingStep target;
        switch (current)
        {
            case PairingStep.OpenBot:
                target = PairingStep.EnterName;
                break;
            case PairingStep.EnterCode:
                target = State.Method == PairingMethod.AdminCode ? PairingStep.EnterName : PairingStep.OpenBot;
                break;
            default:
                return Task.CompletedTask;
        }

        SetState(s => s with
        {
            Step = target,
            PairingCode = current == PairingStep.EnterCode ? "" : s.PairingCode,
            FailureCode = null,
            FailureMessage = null,
        });
        return Task.CompletedTask;
    }

    /// <summary>Call when the pairing window closes — flushes buffered work.</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancel-side: flush buffered settings changes promptly when the
        // user closes the pairing window, rather than waiting out the rest
        // of the save-debounce window.
        CancelWaitingApprovalLoop();
        // CancellationToken.None is used so closing the window can never cut the flush short.
        await _settingsStore.FlushAsync(CancellationToken.None).ConfigureAwait(false);
    }

    internal static string UntrustedCertificateMessage(string serverUrl)
    {
        // Only the authority of an https address is kept, meaning the host plus any non-default
        // port; its path and query are dropped. An address that is http or cannot be parsed yields
        // the placeholder address instead.
        string downloads = Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? $"https://{uri.Authority}/downloads/"
            : "https://<адрес сервера>/downloads/";
        return UntrustedCertificateText.Replace("{downloads}", downloads);
    }

    /// <summary>
    /// The server's detail is shown only when it is non-blank and contains at least one letter from
    /// А–я, Ё or ё. A detail written only in Latin letters falls back to the fixed text.
    /// </summary>
    private static string DetailOr(ServerHttpException ex, string fallback) =>
        string.IsNullOrWhiteSpace(ex.ServerDetail) || !ex.ServerDetail!.Any(static c => c is >= 'А' and <= 'я' or 'Ё' or 'ё')
            ? fallback
            : ex.ServerDetail!;

    /// <summary>
    /// A name-resolution error reported either way, as an HttpRequestError or as a HostNotFound
    /// socket error, gets the DNS hint. Every other network failure gets the general connectivity
    /// hint.
    /// </summary>
    private static string NetworkMessage(HttpRequestException ex) =>
        ex.HttpRequestError is HttpRequestError.NameResolutionError
            || ex.InnerException is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.HostNotFound }
            ? "Имя сервера не найдено. Проверьте DNS или hosts."
            : "Сервер не отвечает. Проверьте сеть или VPN.";

    /// <summary>
    /// Errors in which the request may have reached the server: server timeouts,
    /// TaskCanceledException, and HttpRequestException other than certificate errors.
    /// </summary>
    private static bool IsReplayablePairFailure(Exception ex) =>
        ex is ServerTimeoutException or TaskCanceledException ||
        (ex is HttpRequestException http && !IsCertificateError(http));

    /// <summary>
    /// A TLS failure shows up either as SecureConnectionError or as an AuthenticationException
    /// inner exception, and both are counted.
    /// </summary>
    private static bool IsCertificateError(HttpRequestException ex) =>
        ex.HttpRequestError is HttpRequestError.SecureConnectionError || ex.InnerException is AuthenticationException;

    /// <summary>
    /// Any socket-level inner exception counts, as well as DNS and connection errors flagged on the
    /// exception itself.
    /// </summary>
    private static bool IsNoInternet(HttpRequestException ex) =>
        ex.InnerException is SocketException ||
        ex.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError;

    /// <summary>
    /// Only 404 and 410 end the approval wait. Every other HTTP status from a poll is retried with
    /// backoff.
    /// </summary>
    private static bool IsTerminalPollStatus(System.Net.HttpStatusCode status) =>
        status is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone;

    /// <summary>
    /// Maps a poll status that ends the approval wait to its error code
    /// and user-facing text.
    /// </summary>
    /// <param name="method">
    /// The wizard's currently configured pairing method: the request that
    /// was just refused under it, which is the one the operator must hear
    /// about (their admin panel issues codes the other kind).
    /// </param>
    private static (PairingErrorCode Code, string Message) MapTerminalPollStatus(System.Net.HttpStatusCode status, PairingMethod method) => status switch
    {
        System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone => (PairingErrorCode.InvalidCode, PairingTexts.CodeNoLongerValid(method)),
        System.Net.HttpStatusCode.TooManyRequests => (PairingErrorCode.TooManyAttempts, "Слишком много попыток. Подождите минуту и попробуйте снова."),
        _ => (PairingErrorCode.MalformedResponse, "Сервер вернул неожиданный ответ. Попробуйте ещё раз."),
    };
}
