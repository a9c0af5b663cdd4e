/*
 * Handles transcript_ready and transcript_failed poll tasks without blocking the polling loop, and
 * both paths return an already completed task. A ready task starts a background sync, passing
 * along a positive integer transcript_id from its JSON payload, or null. Any other task records a
 * processing failure that points at the recordings folder. It can also show a toast, but only when
 * a toast service was supplied and the mode matches the closed value. When a server URL is given,
 * tasks whose normalized origin differs from the current endpoint are skipped.
 */
namespace Ralsavex.Core.Polling;

using System;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.Core.Detection;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Logging;

/// <summary>
/// Owns completion only. The polling loop never awaits upload+download+materialization.
/// </summary>
public sealed class MyTranscriptsPollTaskHandler : IPollTaskHandler
{
    private IMyTranscriptsSync _sync;
    private ILastFailureStore _failures;
    private IClock _clock;
    private ILogger<MyTranscriptsPollTaskHandler> _log;
    private IInstanceModeSource? _mode;
    private IToastNotificationService? _toast;
    private IServerEndpointProvider? _endpoint;
    public MyTranscriptsPollTaskHandler(
        IMyTranscriptsSync sync, ILastFailureStore failures, IClock clock, ILogger<MyTranscriptsPollTaskHandler> log,
        IInstanceModeSource? mode = null, IToastNotificationService? toast = null, IServerEndpointProvider? endpoint = null)
    { _sync = sync; _failures = failures; _clock = clock; _log = log; _mode = mode; _toast = toast; _endpoint = endpoint; }
    public bool CanHandle(string taskType) => taskType is "transcript_ready" or "transcript_failed";
    /// <summary>
    /// Without a server URL the origin check is skipped and the sync targets the current server.
    /// </summary>
    public Task HandleAsync(PollTask task, CancellationToken ct) => DispatchAsync(task, null, ct);
    public Task HandleAsync(PollTask task, string? serverUrl, CancellationToken ct) => DispatchAsync(task, serverUrl, ct);
    private Task DispatchAsync(PollTask task, string? serverUrl, CancellationToken ct)
    {
        // The check runs only when both a URL and an endpoint provider are present; if either is
        // missing, every task is processed.
        if (serverUrl != null && _endpoint != null && ServerOrigin.Normalize(serverUrl) != ServerOrigin.Current(_endpoint))
            return Task.CompletedTask; // old-server completion intentionally left unacknowledged
        if (task.Type == "transcript_ready")
        {
            int? id = null;
            // Example: {"transcript_id": 42} gives 42, while a string, 0, a negative or fractional
            // number, a value outside Int32, or a non-object payload gives null.
            if (task.Payload is { ValueKind: System.Text.Json.JsonValueKind.Object } p &&
                p.TryGetProperty("transcript_id", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number &&
                v.TryGetInt32(out var value) && value > 0) id = value;
            // Fire-and-forget: the poll loop moves on while the sync runs, and the same token can
            // still cancel it.
            _ = SyncInBackgroundAsync(id, serverUrl, ct);
            return Task.CompletedTask;
        }
        // Every type other than transcript_ready is treated as a failure here.
        _failures.Set(new LastFailureInfo(
            LastFailureKind.Processing,
            "Сервер не смог обработать запись. Аудио сохранено; откройте папку записей.",
            _clock.UtcNow,
            RalsavexPaths.RecordingsDir));
        // Unlike the announcer, this mode check does not trim, and it ignores busy, call and quiet
        // state; the toast tag is built from the task id.
        if (_toast != null && string.Equals(_mode?.Current, "закрытый", StringComparison.OrdinalIgnoreCase)) _ = NotifyFailureAsync(task.Id);
        return Task.CompletedTask;
    }
    private async Task SyncInBackgroundAsync(int? id, string? serverUrl, CancellationToken ct)
    {
        try
        {
            // A null URL syncs the current server; otherwise the sync is directed at the given
            // server.
            if (serverUrl == null) await _sync.SyncAsync(MyTranscriptsTrigger.TranscriptReady, id, ct).ConfigureAwait(false);
            else await _sync.SyncForServerAsync(serverUrl, MyTranscriptsTrigger.TranscriptReady, id, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { _log.LogWarning("Ready transcript sync failed ({Kind})", ex.GetType().Name); }
    }
    private async Task NotifyFailureAsync(int id)
    {
        // _toast is non-null here because DispatchAsync calls this only after checking it.
        try { await _toast!.ShowAsync(ToastTemplates.ServerTranscriptFailed("server-transcript-failed:" + id)).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning("Server failure announcement failed ({Kind})", ex.GetType().Name); }
    }
}
