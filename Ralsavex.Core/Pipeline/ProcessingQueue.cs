using System.Threading.Channels;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Pipeline;

/// <summary>
/// Single-consumer processing queue: jobs run strictly one at a time
/// on one worker, in submission order.
/// </summary>
public sealed class ProcessingQueue : IProcessingQueue
{
    // Accessed from UI-facing queue commands and the single worker; the lock
    // keeps enqueue/cancel/read mutations atomic and thread-safe during recovery.
    private readonly List<ProcessingJob> _snapshot = new();
    private readonly object _snapshotLock = new();
    private readonly Channel<ProcessingJob> _channel;
    private readonly ILogger<ProcessingQueue>? _log;
    private ProcessingJob? _currentJob;
    private int _activeWorkCount;
    private readonly Ralsavex.Core.Storage.IRecordingsOwnershipStore? _ownership;

    public ProcessingQueue(ILogger<ProcessingQueue>? log = null, IRecordingsOwnershipStore? ownership = null)
    {
        _log = log;
        _ownership = ownership;
        _channel = Channel.CreateUnbounded<ProcessingJob>(new UnboundedChannelOptions
        {
            SingleReader = true, // this queue is worker-only
            SingleWriter = false // queue.json recovery and UI diagnostics can enqueue in tests/app wiring
        });
    }

    /// <summary>Set when the queue or runtime-pending count changes.</summary>
    public event EventHandler? QueueChanged;

    /// <summary>Delta-compatible pending-count notification for existing consumers.</summary>
    public event EventHandler<int>? PendingCountChanged;

    /// <summary>The job the worker is currently processing, null when idle.</summary>
    public ProcessingJob? CurrentJob => _currentJob;

    /// <summary>Active worker stages include cleanup and metadata repair after the channel is drained.</summary>
    public bool HasActiveWork =>
        Volatile.Read(ref _activeWorkCount) > 0 || PendingCount > 0 || CurrentJob is not null;

    public event EventHandler<ProcessingJob?>? CurrentJobChanged;

    /// <summary>Pending runtime jobs plus the runtime job currently held by the worker.</summary>
    public int PendingCount
    {
        get
        {
            lock (_snapshotLock)
                return _snapshot.Count;
        }
    }

    /// <summary>
    /// Current state of all queued and processing jobs, in submission order —
    /// the source of truth for the queue window when it (re)opens.
    /// </summary>
    public IReadOnlyList<ProcessingJob> Snapshot()
    {
        lock (_snapshotLock)
            return _snapshot.ToList();
    }

    /// <summary>
    /// Request cancellation of a queued or processing job. A cancelled
    /// job ends in <see cref="PipelineStage.Cancelled"/> and its WAVs stay on
    /// disk. Returns false when the job is unknown or already finished.
    /// </summary>
    public bool Cancel(Guid jobId)
    {
        // The lookup runs under the lock, but everything after it runs outside the lock, so slow
        // disk writes never block other snapshot readers.
        ProcessingJob? job;
        lock (_snapshotLock)
        {
            job = _snapshot.FirstOrDefault(item => item.Id == jobId);
        }

        // Cheap early exit; RequestCancellation below still decides the race between two
        // concurrent Cancel calls.
        if (job is null || job.IsCancellationRequested)
        {
            return false;
        }
        // Cancelling writes files, so it is refused outright while maintenance holds the gate,
        // instead of racing the recordings being moved.
        var activity = UpdateMaintenanceGate.TryEnterActivity()
            ?? throw new InvalidOperationException("Ralsavex переносит записи. Повторите отмену после завершения.");
        try
        {
            var sidecars = RecordingSidecars.ForMicPath(job.MicPath);
            if (sidecars is not null)
            {
                // The durable cancel marker is written before the in-memory request, so a crash
                // between the two still leaves the job recoverable as cancelled.
                RecordingCancellation.Write(sidecars, job.Id);
            }

            if (!job.RequestCancellation())
            {
                return false;
            }
            // Ownership of the activity passes to the tracking task, which disposes it when done;
            // clearing the local stops the finally block from disposing it a second time.
            _ = TrackCancellationAsync(job, sidecars, activity);
            activity = null;
            RaiseCountChanged();
            return true;
        }
        finally
        {
            activity?.Dispose();
        }
    }

    private async Task TrackCancellationAsync(ProcessingJob job, RecordingSidecars? sidecars, IDisposable activity)
    {
        try
        {
            // Tracking needs all three pieces; if any is missing the method skips tracking, but
            // the finally block still releases the activity.
            if (_ownership is null || sidecars is null || job.OwnershipContext is null) return;
            var ctx = job.OwnershipContext;
            var rel = Path.GetRelativePath(ctx.RecordingsRoot, sidecars.TerminalCanceledPath);
            await _ownership.TrackAsync(
                ctx.RecordingsRoot, rel,
                ctx.Owner.ServerOrigin == "" && ctx.Owner.InstallId == "private-profile:" + ctx.Owner.ProfilePrefix ? "private_capture" : "capture",
                ctx.Owner, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A tracking failure is only logged, because the cancellation is already durable on
            // disk.
            _log?.LogWarning(ex, "Could not refresh canceled recording ownership");
        }
        finally { activity.Dispose(); }
    }

    /// <summary>Enqueue a stopped recording for processing — returns immediately.</summary>
    public void Enqueue(ProcessingJob job)
    {
        var sidecars = RecordingSidecars.ForMicPath(job.MicPath);
        // A marker already on disk, for example on a recovered job, makes the job start out
        // cancelled before the worker can pick it up.
        if (sidecars is not null && File.Exists(sidecars.TerminalCanceledPath) && !job.IsCancellationRequested)
            job.RequestCancellation();
        // The job goes into the snapshot before the channel, so the worker never dequeues a job
        // that Cancel cannot find.
        lock (_snapshotLock)
            _snapshot.Add(job);
        if (!_channel.Writer.TryWrite(job))
        {
            // The add is rolled back when the channel is closed, so PendingCount never counts a
            // job that no worker will see.
            lock (_snapshotLock)
                _snapshot.Remove(job);
            throw new InvalidOperationException("ProcessingQueue channel closed");
        }

        RaiseCountChanged();
    }

    /// <summary>
    /// Pull the next job; null when the queue is completed (shutdown) or the
    /// wait is cancelled.
    /// </summary>
    internal async ValueTask<ProcessingJob?> DequeueAsync(CancellationToken ct)
    {
        try
        {
            // Only safe with one caller at a time, because the channel was created with
            // SingleReader set.
            return await _channel.Reader.ReadAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (ChannelClosedException)
        {
            return null;
        }
    }

    internal void MarkCurrent(ProcessingJob job)
    {
        if (ReferenceEquals(_currentJob, job))
        {
            return;
        }

        // CurrentJob is never cleared here; it only changes to the next job.
        _currentJob = job;
        Raise(CurrentJobChanged, job, nameof(CurrentJobChanged));
    }

    internal void RemoveFromSnapshot(ProcessingJob job)
    {
        lock (_snapshotLock)
            _snapshot.Remove(job);
        // The finished job stops being current, so an idle queue reports no active work.
        if (Interlocked.CompareExchange(ref _currentJob, null, job) == job)
            Raise(CurrentJobChanged, null, nameof(CurrentJobChanged));
        RaiseCountChanged();
    }

    internal IDisposable BeginActiveWork()
    {
        // The increment happens before the notification, so HasActiveWork is already true when
        // subscribers run.
        Interlocked.Increment(ref _activeWorkCount);
        RaiseCountChanged();
        return new ActiveWorkLease(this);
    }

    private void RaiseCountChanged()
    {
        if (QueueChanged is { } queueChanged)
        {
            // Each subscriber is called on its own, so one that throws cannot stop the others or
            // the queue.
            foreach (var subscriber in queueChanged.GetInvocationList().Cast<EventHandler>())
            {
                try { subscriber(this, EventArgs.Empty); }
                catch (Exception ex) { LogSubscriberFailure(ex, nameof(QueueChanged)); }
            }
        }

        Raise(PendingCountChanged, PendingCount, nameof(PendingCountChanged));
    }

    private void Raise<T>(EventHandler<T>? handler, T args, string name)
    {
        if (handler is null) return;
        foreach (var subscriber in handler.GetInvocationList().Cast<EventHandler<T>>())
        {
            try { subscriber(this, args); }
            catch (Exception ex) { LogSubscriberFailure(ex, name); }
        }
    }

    private void LogSubscriberFailure(Exception ex, string eventName)
    {
        _log?.LogError(ex, "A {Event} subscriber threw — ignored, the queue goes on", eventName);
    }

    private sealed class ActiveWorkLease : IDisposable
    {
        private ProcessingQueue? _owner;

        public ActiveWorkLease(ProcessingQueue owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: repeated or concurrent disposal decrements the
            // count only once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null)
            {
                return;
            }

            Interlocked.Decrement(ref owner._activeWorkCount);
            owner.RaiseCountChanged();
        }
    }
}
