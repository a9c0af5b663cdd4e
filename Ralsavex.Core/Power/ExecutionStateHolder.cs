/*
 * Keeps the idle-sleep request in step with callers by turning each SetRequired change into a
 * numbered request that one background thread applies through the injected API. Callers and that
 * thread share _held, _requested and _completed under one monitor. The thread wakes on Pulse,
 * reads the latest held flag, calls the API outside the lock, then records the request number it
 * applied and completes the current progress task. FlushAsync waits until the applied number
 * reaches what it saw at the call. Shutdown enqueues a final release that the thread applies
 * before exiting.
 */
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Power;

/// <summary>
/// Owns the one Win32 thread-execution request. A background thread serializes every native SetThreadExecutionState
/// call and keeps the most recent requested state applied.
/// </summary>
public sealed class ExecutionStateHolder : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Run sends EsContinuous alone to release and EsContinuous with EsSystemRequired to hold; a
    /// continuous call stays in effect until the next continuous call replaces it.
    /// </summary>
    public const uint EsContinuous = 0x80000000;
    public const uint EsSystemRequired = 0x00000001;

    private readonly object _gate = new();
    private readonly IExecutionStateApi _api;
    private readonly ILogger<ExecutionStateHolder>? _log;
    /// <summary>
    /// Swapped for a fresh source after each applied request. Asynchronous continuations stop
    /// waiters from running inline on the worker thread when it completes this.
    /// </summary>
    private TaskCompletionSource _progress = NewCompletion();
    private readonly TaskCompletionSource _stopped = NewCompletion();
    private bool _held;
    private bool _applied;
    private bool _disposed;
    /// <summary>
    /// Counts accepted changes. _completed holds the request number last applied, so equal counters
    /// mean nothing is pending.
    /// </summary>
    private long _requested;
    private long _completed;

    private static TaskCompletionSource NewCompletion()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ExecutionStateHolder(IExecutionStateApi api, ILogger<ExecutionStateHolder>? log = null)
    {
        _api = api;
        _log = log;
        // The thread starts in the constructor and, being a background thread, does not keep the
        // process alive.
        new Thread(Run)
        {
            IsBackground = true,
            Name = "Ralsavex execution state"
        }.Start();
    }

    public bool IsHeld
    {
        get
        {
            lock (_gate)
            {
                return _held;
            }
        }
    }

    public void SetRequired(bool required, string reason)
    {
        lock (_gate)
        {
            // A repeated value or any call after disposal changes nothing and is not logged.
            if (_disposed || _held == required)
            {
                return;
            }

            _held = required;
            _requested++;
            Monitor.Pulse(_gate);
        }

        _log?.LogInformation("Idle sleep {Action} ({Reason})", required ? "blocked" : "allowed", reason);
    }

    public Task SetRequiredAsync(bool required, string reason, CancellationToken ct = default)
    {
        SetRequired(required, reason);
        return FlushAsync(ct);
    }

    /// <summary>
    /// Example: _requested is 4 and _completed 3 at the call, so it awaits the current progress
    /// task. The worker sets _completed to 4 and completes it, and the next pass returns. Later
    /// requests are not awaited. Cancelling ends only the wait.
    /// </summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        long target;
        lock (_gate)
        {
            target = _requested;
        }

        while (true)
        {
            Task wait;
            lock (_gate)
            {
                if (_completed >= target)
                {
                    return;
                }

                // The task is re-read on each pass because every completion replaces it.
                wait = _progress.Task;
            }
            await wait.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    private void Run()
    {
        try
        {
            while (true)
            {
                bool held;
                long target;
                uint flags;
                lock (_gate)
                {
                    while (!_disposed && _completed == _requested)
                    {
                        Monitor.Wait(_gate);
                    }
                    // Exits only with nothing pending, so a release enqueued by BeginShutdown is
                    // applied first.
                    if (_disposed && _completed == _requested)
                    {
                        return;
                    }
                    // Only the latest state is applied. If requests 5 and 6 arrive during one
                    // native call, the next round applies request 6 only.
                    held = _held;
                    target = _requested;
                }

                flags = held
                    ? EsContinuous | EsSystemRequired
                    : EsContinuous;
                try
                {
                    if (_api.SetThreadExecutionState(flags) == 0 && OperatingSystem.IsWindows())
                    {
                        _log?.LogWarning("SetThreadExecutionState(0x{Flags:X}) failed", flags);
                    }
                }
                catch (Exception ex)
                {
                    // Best effort: a throwing native call is logged and does not stop this thread.
                    _log?.LogWarning(ex, "SetThreadExecutionState threw");
                }

                TaskCompletionSource completed;
                lock (_gate)
                {
                    _applied = held;
                    // Recording the snapshot rather than _requested leaves changes made during the
                    // native call pending for another round.
                    _completed = target;
                    completed = _progress;
                    _progress = NewCompletion();
                }
                completed.TrySetResult();
            }
        }
        finally
        {
            _stopped.TrySetResult();
        }
    }

    private void BeginShutdown()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Shutdown goes through the same ordered signaling thread as SetRequired. If contrary state changes
            // preceded it, an explicit release request is enqueued after those changes rather than
            // depending on a cross-thread interrupt observing disposal between two transitions.
            if (_held || _applied || _completed != _requested)
            {
                // If nothing was ever held and nothing is pending, no request is added and the
                // thread simply exits.
                _held = false;
                _requested++;
            }
            // Later SetRequired calls become no-ops, and the pulse wakes the worker to apply the
            // release or return.
            _disposed = true;
            Monitor.Pulse(_gate);
        }
    }

    public Task ShutdownAsync(CancellationToken ct = default)
    {
        BeginShutdown();
        // Completes when the thread has exited; the token cancels only this wait.
        return _stopped.Task.WaitAsync(ct);
    }

    public void Dispose()
        => BeginShutdown();

    public async ValueTask DisposeAsync()
    {
        // Bounds the wait to two seconds; on timeout it logs and returns while the thread finishes
        // alone.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await ShutdownAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _log?.LogWarning("Execution state owner is still stopping; background thread retains its resources");
        }
    }
}
