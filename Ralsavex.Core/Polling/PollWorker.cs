using System.Net.Http;
using Ralsavex.Core.Calendar;
using Ralsavex.Core.Detection;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Power;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Polling;

/// <summary>
/// Hosted worker that polls the paired server. At most one poll runs at a time, guarded by
/// _pollGate. A trigger that arrives mid-poll is recorded in _pollRequested and runs once the gate
/// is released.
/// </summary>
public sealed class PollWorker : IHostedService, IDisposable, IServerStatusRefresher
{
    private readonly IServerClient _server;
    private readonly ICalendarEventStore _calendar;
    private readonly IPollTaskHandlerRegistry _handlers;
    private readonly IPendingTranscriptDrain _drain;
    private readonly ProductionServerStatusFeed _status;
    private readonly IPowerEvents _power;
    private readonly IClock _clock;
    private readonly PollWorkerOptions _opts;
    private readonly ILogger<PollWorker> _log;
    private readonly IPairingStateNotifier? _pairing;
    private readonly IServerRecognitionState? _serverAsr;
    private readonly IServerRecognitionUploader? _audioQueue;
    private readonly IPendingTranscriptQueue? _pendingTranscripts;
    /// <summary>
    /// Set to 1 when the server rejects the device token. Only a pairing event clears it, and until
    /// then every poll returns at once.
    /// </summary>
    private int _awaitingRepair;
    private readonly IDeviceTokenStore? _tokens;
    private readonly IServerEndpointProvider? _endpoint;
    private readonly IServerDiagnosticsPolicy? _diagnostics;
    private readonly IUpdateHealthSignalStore? _health;
    private readonly IMyTranscriptsSync? _myTranscripts;

    internal bool IsAwaitingRepair => Volatile.Read(ref _awaitingRepair) == 1;

    // Waits for a drain already in flight; StopAsync does not wait on it.
    internal Task WaitForDrainAsync(CancellationToken ct) => Volatile.Read(ref _drainTask).WaitAsync(ct);

    // True while polling is held off because there is no valid device token.
    private int _skippedNoToken;
    internal bool IsSkippingForNoToken => Volatile.Read(ref _skippedNoToken) == 1;

    /// <summary>
    /// Holds the latest transcript drain. Only ScheduleDrain replaces it, and WaitForDrainAsync
    /// reads it.
    /// </summary>
    private Task _drainTask = Task.CompletedTask;
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    /// <summary>
    /// Set to 1 while a drain loop runs. _drainRequested marks work that arrived during it, so the
    /// loop goes round again instead of starting a second drain.
    /// </summary>
    private int _draining;
    private int _drainRequested;
    private int _disposed;
    private CancellationToken _runToken;
    private int _consecutiveFailures;
    /// <summary>
    /// Written only from a poll, which runs under the gate, so it is read without a lock.
    /// </summary>
    private TimeSpan _currentInterval;
    internal TimeSpan CurrentInterval => _currentInterval;
    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    private PeriodicTimer? _timer;
    /// <summary>
    /// 1 means another poll must run as soon as the gate frees. PollOnceAsync clears it on entry.
    /// </summary>
    private int _pollRequested;

    public PollWorker(
        IServerClient server,
        ICalendarEventStore calendar,
        IPollTaskHandlerRegistry handlers,
        IPendingTranscriptDrain drain,
        ProductionServerStatusFeed status,
        IPowerEvents power,
        IClock clock,
        PollWorkerOptions opts,
        ILogger<PollWorker> log,
        IPairingStateNotifier? pairing = null,
        IServerRecognitionState? serverAsr = null,
        IServerRecognitionUploader? audioQueue = null,
        IPendingTranscriptQueue? pendingTranscripts = null,
        IDeviceTokenStore? tokens = null,
        IServerEndpointProvider? endpoint = null,
        IServerDiagnosticsPolicy? diagnostics = null,
        IUpdateHealthSignalStore? health = null,
        IMyTranscriptsSync? myTranscripts = null)
    {
        _tokens = tokens;
        _endpoint = endpoint;
        _diagnostics = diagnostics;
        _health = health;
        _myTranscripts = myTranscripts;
        _pendingTranscripts = pendingTranscripts;
        _pairing = pairing;
        _serverAsr = serverAsr;
        _audioQueue = audioQueue;
        _server = server;
        _calendar = calendar;
        _handlers = handlers;
        _drain = drain;
        _status = status;
        _power = power;
        _clock = clock;
        _opts = opts;
        _log = log;
        _currentInterval = opts.NormalInterval;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Linked to the host token, so either host shutdown or StopAsync/Dispose cancels the loop
        // and every poll started from it.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _runToken = _runCts.Token;
        // Runs on the thread pool so StartAsync returns before the first poll finishes.
        _runTask = Task.Run(() => RunAsync(_runToken));
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        _power.Resuming += OnResume;
        if (_pairing is not null) _pairing.PairingStateChanged += OnPairingStateChanged;
        return Task.CompletedTask;
    }

    private void OnPairingStateChanged(object? sender, bool isPaired)
    {
        // Only a (re)pairing can unblock polling.
        if (!isPaired) return;

        // The exchange clears the flag even when it was already 0, so two pairing events never
        // both count as a resume.
        var resumeFromRepair = Interlocked.Exchange(ref _awaitingRepair, 0) == 1;
        // Being reset out of "skipping for missing token" has the same cure: poll
        // now rather than waiting out the no-token skip.
        var unblockFromSkip = IsSkippingForNoToken;

        if (!resumeFromRepair && !unblockFromSkip) return;

        _log.LogInformation(resumeFromRepair
            ? "PollWorker: device paired again — resuming polling"
            : "PollWorker: device paired — polling now");
        Volatile.Write(ref _pollRequested, 1);
        // Poll now rather than waiting out the current interval.
        _ = TriggerImmediatePollAsync();
    }

    public async Task StopAsync(CancellationToken ct)
    {
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        _power.Resuming -= OnResume;
        if (_pairing is not null) _pairing.PairingStateChanged -= OnPairingStateChanged;

        // Dispose may already have run and disposed the source. Cancelling it then throws, and
        // that is ignored here.
        try { _runCts?.Cancel(); } catch (ObjectDisposedException) { }
        if (_runTask is not null)
            await Task.WhenAny(_runTask, Task.Delay(2000, ct)).ConfigureAwait(false);
    }

    /// <summary>Stop polling for good — dispose, as opposed to StopAsync.</summary>
    public void Dispose()
    {
        // Makes Dispose idempotent. The first call wins and later calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        if (_pairing is not null) _pairing.PairingStateChanged -= OnPairingStateChanged;
        _power.Resuming -= OnResume;

        try { _runCts?.Cancel(); } catch (ObjectDisposedException) { }
        _runCts?.Dispose();
        _timer?.Dispose();
    }

    public Task TriggerImmediatePollAsync()
    {
        // Captured before the gate, so the poll runs under the worker's run token and not any
        // caller token.
        var ct = _runToken;
        if (ct.IsCancellationRequested || Volatile.Read(ref _disposed) != 0) return Task.CompletedTask;
        // Non-blocking try. Event-driven triggers must never queue up behind a running poll.
        if (!_pollGate.Wait(0))
        {
            // A poll is already running. A recorded request runs right after it
            // (see ReleaseGate); an unrecorded trigger is skipped.
            _log.LogDebug(Volatile.Read(ref _pollRequested) == 1
                ? "PollWorker: poll already in progress, the requested poll runs after it"
                : "PollWorker: poll already in progress, skipping immediate trigger");
            return Task.CompletedTask;
        }
        // CancellationToken.None keeps the delegate starting, so the finally always releases the
        // gate once taken.
        return Task.Run(async () =>
        {
            try { await PollOnceAsync(ct).ConfigureAwait(false); }
            finally { ReleaseGate(); }
        }, CancellationToken.None);
    }

    /// <summary>Run one poll now and wait for it. For a "refresh" server request.</summary>
    /// <remarks>
    /// Goes through the same gate as the timer, so it waits for a poll already in
    /// flight instead of running alongside it.
    /// </remarks>
    public async Task RefreshAsync(CancellationToken ct)
    {
        var token = _runToken;
        if (token.IsCancellationRequested || Volatile.Read(ref _disposed) != 0) return;
        // Waits on the caller's token, but the poll itself runs on the run token, so cancelling
        // the caller only abandons the wait.
        await _pollGate.WaitAsync(ct).ConfigureAwait(false);
        try { await PollOnceAsync(token).ConfigureAwait(false); }
        finally { ReleaseGate(); }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The timer starts at the current interval. Later changes adjust its Period instead of
        // replacing it.
        _timer = new PeriodicTimer(_currentInterval);
        // Polls once straight away, before the first tick.
        await RunGuardedPollAsync(ct).ConfigureAwait(false);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // False means the timer was disposed, as Dispose does, and that ends the loop.
                if (!await _timer.WaitForNextTickAsync(ct).ConfigureAwait(false)) break;
            }
            catch (OperationCanceledException) { break; }

            await RunGuardedPollAsync(ct).ConfigureAwait(false);
        }
    }

    // Shares the gate with RefreshAsync and TriggerImmediatePollAsync, so a timer
    // tick never polls alongside another poll.
    private async Task RunGuardedPollAsync(CancellationToken ct)
    {
        await _pollGate.WaitAsync(ct).ConfigureAwait(false);
        try { await PollOnceAsync(ct).ConfigureAwait(false); }
        finally { ReleaseGate(); }
    }

    // A request that arrived mid-poll is run straight away rather than left pending:
    // nothing retries it, so dropping it would lose the change outright.
    private void ReleaseGate()
    {
        _pollGate.Release();
        // A poll already in flight reads this only after releasing, so a request recorded at any
        // point during it is not lost.
        if (Volatile.Read(ref _pollRequested) != 1) return;
        _ = TriggerImmediatePollAsync();
    }

    internal async Task PollOnceAsync(CancellationToken ct)
    {
        // Consume any pending trigger up front, so a request recorded while this
        // poll is in flight is what makes it run again.
        Interlocked.Exchange(ref _pollRequested, 0);

        if (IsAwaitingRepair)
        {
            _log.LogDebug("PollWorker tick skipped — waiting for the device to be paired again");
            return;
        }

        string? server = null;

        try
        {
            // With an endpoint provider, the origin comes from it. Without one, it falls back to
            // the recognition state's URL, which may be null, and then the default-server
            // overloads are used.
            server = _endpoint is null ? _serverAsr?.CurrentServerUrl : ServerOrigin.Current(_endpoint);
            if (_endpoint is not null && server is null)
                throw new ServerResponseException("Неверный адрес сервера: требуется HTTPS.", null);

            var hasToken = await HasDeviceTokenAsync(server, ct).ConfigureAwait(false);
            // Only a definite false skips. Null, meaning the token is unknown or there is no
            // store, goes on to poll.
            if (hasToken is false)
            {
                NoteSkippedForNoToken();
                return;
            }
            if (hasToken is true) Interlocked.Exchange(ref _skippedNoToken, 0);

            // Capture-and-clear so a failed send is retried on the next tick.
            var signal = _health?.Capture();
            var response = server is null
                ? signal is null ? await _server.PollAsync(ct).ConfigureAwait(false)
                    : await _server.PollAsync(signal.UpdatedFrom, signal.RolledBackFrom, ct).ConfigureAwait(false)
                : await _server.PollAsync(signal?.UpdatedFrom, signal?.RolledBackFrom, server, ct).ConfigureAwait(false);
            // Cleared only after the poll call returned, so an exception keeps the signal for the
            // next tick.
            if (signal is not null) _health!.ClearSent(signal);
            // The origin moved during the request, so the response belongs to the old server. It
            // is dropped and a fresh poll is requested.
            if (_endpoint is not null && server != ServerOrigin.Current(_endpoint))
            {
                Volatile.Write(ref _pollRequested, 1);
                return;
            }
            if (server is not null) _diagnostics?.Remember(response.DiagnosticsEnabled, server);

            // Catch transcripts up when the server comes back from a non-online state.
            if (_status.Current != ServerStatus.Online && _myTranscripts is not null)
                _ = CatchUpTranscriptsAsync(ct);

            _calendar.Replace(response.CalendarEvents);
            if (_serverAsr is not null && server is not null)
                _serverAsr.Remember(response.ServerAsrEnabled, server);

            foreach (var task in response.Tasks)
            {
                try
                {
                    // Rechecked before each task, so no handler runs against a server that is no
                    // longer current.
                    if (OriginChanged(server)) return;
                    if (server is null) await _handlers.HandleAsync(task, ct).ConfigureAwait(false);
                    else await _handlers.HandleAsync(task, server, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Poll task {Id} ({Type}) handler threw", task.Id, task.Type);
                }
            }

            if (OriginChanged(server)) return;
            // Runs after the handlers so the drain starts once this poll's tasks are done. It
            // coalesces with any drain already running.
            ScheduleDrain(ct);

            // Fire-and-forget on purpose: the upload drain can block for the full
            // upload timeout and must not hold this tick open.
            if (_audioQueue is not null)
            {
                var queue = _audioQueue;
                _ = Task.Run(async () =>
                {
                    try { await queue.DrainAsync(ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { /* shutdown */ }
                    catch (Exception ex) { _log.LogWarning(ex, "Pending audio upload drain failed"); }
                }, CancellationToken.None);
            }

            // A successful poll resets the failure count and the interval. Backoff only builds up
            // across consecutive failures.
            _consecutiveFailures = 0;
            _status.SetSuccess(_clock.UtcNow);
            ResetIntervalToNormal();
            _log.LogInformation(
                "PollWorker tick OK ({TaskCount} tasks, {EventCount} events)",
                response.Tasks.Count,
                response.CalendarEvents.Count);
        }
        catch (NotPairedException)
        {
            // The origin changed, so this error belongs to the old server and leaves the current
            // state alone.
            if (OriginChanged(server)) return;

            NoteSkippedForNoToken();
        }
        catch (UnauthorizedServerException ex)
        {
            if (OriginChanged(server)) return;

            // The stored device token is no longer accepted: stop polling until the
            // user pairs again.
            _log.LogWarning("PollWorker: device token revoked by server, pausing polls until the device is paired again");
            _status.SetError(UserFacing.Describe(ex), requiresPairing: true);
            // Polling stays paused until OnPairingStateChanged sees isPaired and clears this.
            Interlocked.Exchange(ref _awaitingRepair, 1);
        }
        catch (CredentialStoreUnavailableException storageEx)
        {
            if (OriginChanged(server)) return;

            // A read failure is not a missing token. Keep the current pairing untouched.
            Interlocked.Exchange(ref _skippedNoToken, 0);
            _status.SetError(UserFacing.Describe(storageEx), requiresPairing: false);
            _log.LogWarning("PollWorker: Credential Manager unavailable; pairing retained");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // graceful shutdown
        }
        catch (Exception ex)
        {
            if (OriginChanged(server)) return;

            // With the default options, the third consecutive failure in a row is the one that can
            // switch to the 15-minute backoff.
            _consecutiveFailures++;
            _status.SetError(UserFacing.Describe(ex), requiresPairing: false);
            _log.LogWarning(
                ex,
                "PollWorker tick failed (consecutive={Count})",
                _consecutiveFailures);

            // Re-evaluated on every failure past the threshold. Once the pending work empties, the
            // next failure backs off.
            if (_consecutiveFailures >= _opts.FailuresBeforeBackoff)
            {
                // While unsent transcripts are waiting, keep the normal interval
                // instead of backing off.
                if (await HasPendingTranscriptsAsync(ct).ConfigureAwait(false)) ResetIntervalToNormal();
                else BumpIntervalToBackoff();
            }
        }
    }

    private bool OriginChanged(string? captured)
    {
        if (_endpoint is null || captured == ServerOrigin.Current(_endpoint)) return false;
        // Records a follow-up poll so the new origin is polled straight after this one.
        Volatile.Write(ref _pollRequested, 1);
        return true;
    }

    /// <summary>Tri-state, and that is the point: only "provably no token" may stop polling.</summary>
    /// <remarks>
    /// A read that found nothing is the only "false" result. Any other read failure
    /// gives null so polling goes on; an unavailable credential store is rethrown.
    /// </remarks>
    private async Task<bool?> HasDeviceTokenAsync(string? serverUrl, CancellationToken ct)
    {
        // Without a token store, no token decision can be made, so the answer is unknown.
        if (_tokens is null) return null;
        try
        {
            var token = serverUrl is null
                ? await _tokens.GetDeviceTokenAsync(ct).ConfigureAwait(false)
                : await _tokens.GetDeviceTokenForServerAsync(new Uri(serverUrl), ct).ConfigureAwait(false);
            // An empty or whitespace token counts as no token.
            return string.IsNullOrWhiteSpace(token) is false;
        }
        catch (CredentialStoreUnavailableException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "Device token could not be read before the poll");
            return null;
        }
    }

    private void NoteSkippedForNoToken()
    {
        // Warns only on the transition into skipping, not on every skipped tick.
        if (Interlocked.Exchange(ref _skippedNoToken, 1) == 0)
            _log.LogWarning("PollWorker: poll skipped — no device token");
    }

    /// <summary>Whether any transcript or audio upload is still waiting.</summary>
    /// <remarks>
    /// A count failure is logged and treated as nothing pending.
    /// </remarks>
    private async Task<bool> HasPendingTranscriptsAsync(CancellationToken ct)
    {
        try
        {
            // HasPending is read inside try because the uploader may throw. A failure falls
            // through to the transcript count.
            if (_audioQueue?.HasPending == true) return true;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Pending audio count failed");
        }

        if (_pendingTranscripts is null) return false;
        try { return await _pendingTranscripts.CountAsync(ct).ConfigureAwait(false) > 0; }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Pending transcript count failed; backoff decided without it");
            return false;
        }
    }

    private void BumpIntervalToBackoff()
    {
        if (_currentInterval == _opts.BackoffInterval) return;
        _currentInterval = _opts.BackoffInterval;
        // Changing Period affects the next tick. The timer is not recreated.
        if (_timer is not null) _timer.Period = _currentInterval;
        _log.LogInformation("PollWorker backoff to {Interval}", _currentInterval);
    }

    private void ResetIntervalToNormal()
    {
        if (_currentInterval == _opts.NormalInterval) return;
        _currentInterval = _opts.NormalInterval;
        if (_timer is not null) _timer.Period = _currentInterval;
        _log.LogInformation("PollWorker restored interval to {Interval}", _currentInterval);
    }

    private void ScheduleDrain(CancellationToken ct)
    {
        if (ct.IsCancellationRequested || Volatile.Read(ref _disposed) != 0) return;
        Interlocked.Exchange(ref _drainRequested, 1);
        // Only the caller that flips _draining from 0 to 1 starts a drain loop. Other callers just
        // leave _drainRequested set.
        if (Interlocked.CompareExchange(ref _draining, 1, 0) != 0) return;

        Volatile.Write(ref _drainTask, Task.Run(async () =>
        {
            try
            {
                do
                {
                    // Cleared before each pass, so a request made during DrainAsync forces another
                    // pass.
                    Interlocked.Exchange(ref _drainRequested, 0);
                    await _drain.DrainAsync(ct).ConfigureAwait(false);
                }
                while (Volatile.Read(ref _drainRequested) == 1 && !ct.IsCancellationRequested);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex) { _log.LogWarning(ex, "Pending transcript drain failed"); }
            finally
            {
                // Released before the recheck. A request landing between the loop's last check and
                // this write is picked up by the recursive call.
                Volatile.Write(ref _draining, 0);
                if (Volatile.Read(ref _drainRequested) == 1 && !ct.IsCancellationRequested) ScheduleDrain(ct);
            }
        }, CancellationToken.None));
    }

    /// <summary>Refresh transcript history after the server was not online.</summary>
    private async Task CatchUpTranscriptsAsync(CancellationToken ct)
    {
        try
        {
            await _myTranscripts!.SyncAsync(MyTranscriptsTrigger.Catchup, ct: ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Never log ex.Message raw. The type name is enough.
            _log.LogWarning("Transcript catch-up failed ({Kind})", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Goes through TriggerImmediatePollAsync after setting the flag. When the gate is busy,
    /// ReleaseGate runs the recorded poll.
    /// </summary>
    internal Task NetworkAvailableAsync()
    {
        // Record the request first so it still runs if a poll is already in flight.
        if (_runToken.IsCancellationRequested || Volatile.Read(ref _disposed) != 0) return Task.CompletedTask;
        Volatile.Write(ref _pollRequested, 1);
        return TriggerImmediatePollAsync();
    }

    /// <summary>
    /// async void because it is an event handler. All exceptions are caught here, so none escape to
    /// the thread pool.
    /// </summary>
    private async void OnNetworkAvailabilityChanged(
        object? sender,
        System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        if (!e.IsAvailable) return;
        try
        {
            await NetworkAvailableAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Network-triggered poll failed");
        }
    }

    // Async void necessary: event handler signature contract — caller
    // cannot await event-driven computation, so the only failure path
    // is a void return. Do NOT convert to async Task.
    private async void OnResume(object? sender, EventArgs e)
    {
        try
        {
            await TriggerImmediatePollAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Resume-triggered poll failed");
        }
    }
}
