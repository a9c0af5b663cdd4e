/*
 * Accumulates per-server counts of newly ready transcripts and shows a single toast for them once
 * the instance mode is the closed value, nothing is recording, no call is active and the
 * notification center is not quiet. Ready adds to the pending count for the current origin and
 * then tries a flush. FlushAsync drains that count and is retried on busy-state and mode changes,
 * when a call ends, and on a five-second timer. _gate guards both dictionaries, _flushing lets one
 * flush run at a time, and _disposed stops new work after Dispose.
 */
namespace Ralsavex.Core.Polling;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.Core.App;
using Ralsavex.Core.Detection;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Server;
using Microsoft.Extensions.Logging;

/// <summary>
/// Debounces newly materialized transcript batches until the local workflow is quiet.
/// </summary>
public sealed class MyTranscriptsAnnouncements : IDisposable
{
    private readonly IToastNotificationService _toast;
    private readonly IInstanceModeSource _mode;
    private readonly IServerEndpointProvider _endpoint;
    private readonly IBusyState _busy;
    private readonly ICallDetector _calls;
    private readonly IClock _clock;
    private readonly ILogger<MyTranscriptsAnnouncements> _log;
    private readonly Timer _timer;
    private readonly object _gate = new();
    private readonly Dictionary<string, int> _pending = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _lastShown = new(StringComparer.Ordinal);
    /// <summary>
    /// Interlocked flags used as booleans: _flushing is 1 while a flush runs, and _disposed becomes
    /// 1 once Dispose starts.
    /// </summary>
    private int _flushing, _disposed;
    public MyTranscriptsAnnouncements(
        IToastNotificationService toast, IInstanceModeSource mode, IServerEndpointProvider endpoint,
        IBusyState busy, ICallDetector calls, IClock clock, ILogger<MyTranscriptsAnnouncements> log)
    {
        _toast = toast;
        _mode = mode;
        _endpoint = endpoint;
        _busy = busy;
        _calls = calls;
        _clock = clock;
        _log = log;
        _busy.Changed += OnChanged;
        _mode.Changed += OnChanged;
        _calls.CallEnded += OnCallEnded;
        // Periodic retry, first after 5 s and then every 5 s, so a batch held back by a recording
        // or a call is still announced if no event fires; the returned task is discarded.
        _timer = new Timer(_ => _ = FlushAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }
    public void Ready(string origin, int count)
    {
        // Non-positive counts, counts for another server, and counts that arrive outside closed
        // mode are dropped rather than queued.
        if (count <= 0 || origin != ServerOrigin.Current(_endpoint) || !IsClosed || Volatile.Read(ref _disposed) != 0) return;
        lock (_gate)
        {
            _pending.TryGetValue(origin, out var existing);
            // Batches for the same origin add up, so 3 then 2 gives one pending 5; checked makes
            // an overflow throw out of Ready instead of wrapping.
            _pending[origin] = checked(existing + count);
        }
        _ = FlushAsync();
    }
    private bool IsClosed => string.Equals(_mode.Current?.Trim(), "закрытый", StringComparison.OrdinalIgnoreCase);
    internal async Task FlushAsync()
    {
        // A flush that finds another one running returns at once and leaves the pending counts for
        // the next event or timer tick.
        if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0 || Volatile.Read(ref _disposed) != 0) return;
        try
        {
            var origin = ServerOrigin.Current(_endpoint);
            if (origin == null || !IsClosed || _busy.IsRecording || _calls.CurrentCall != null
                || _toast is INotificationCenter { IsQuiet: true }) return;
            int count;
            lock (_gate)
            {
                if (!_pending.TryGetValue(origin, out count)) return;
                // Per-origin cooldown: if a toast for this origin was shown less than 10 minutes
                // ago, the count stays pending and keeps growing until a later flush.
                if (_lastShown.TryGetValue(origin, out var last) && _clock.UtcNow - last < TimeSpan.FromMinutes(10)) return;
                _pending.Remove(origin); // stale deliveries remain ineligible even if Action Center fails
                _lastShown[origin] = _clock.UtcNow;
            }
            // The tag ends in a fresh GUID, so every announcement gets a tag of its own.
            await _toast.ShowAsync(ToastTemplates.MyTranscriptsReady(
                count,
                $"my-transcripts:{ToastTags.Hash(origin)}:{Guid.NewGuid():N}")).ConfigureAwait(false);
        }
        catch (Exception ex) { _log.LogWarning("Transcript announcement failed ({Kind})", ex.GetType().Name); }
        finally { Volatile.Write(ref _flushing, 0); }
    }
    private void OnChanged(object? sender, EventArgs e) => _ = FlushAsync();
    private void OnCallEnded(object? sender, DetectedCall call) => _ = FlushAsync();
    public void Dispose()
    {
        // Exchange makes the teardown run only once; later calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _timer.Dispose();
        _busy.Changed -= OnChanged;
        _mode.Changed -= OnChanged;
        _calls.CallEnded -= OnCallEnded;
        // Pending counts are discarded, so nothing queued before disposal is announced later.
        lock (_gate) _pending.Clear();
    }
}
