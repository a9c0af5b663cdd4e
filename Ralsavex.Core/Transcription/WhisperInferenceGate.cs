/*
 * A single-holder async lock with two FIFO queues. Release hands the slot straight to the first
 * dictation waiter, or else the first meeting waiter, and frees it only when both queues are
 * empty. During a handoff _held stays true, so a newcomer cannot slip in between. Cancellation
 * removes a still-queued waiter, Dispose faults all waiters, and the extensions wrap a granted
 * slot in a handle that releases it once.
 */
namespace Ralsavex.Core.Transcription;

/// <summary>
/// Cross-engine admission control. A dictation request outranks queued meeting transcripts; an
/// already-running decode is never interrupted.
/// </summary>
public interface IWhisperInferenceGate
{
    Task WaitAsync(CancellationToken cancellationToken);
    void Release();

    /// <summary>
    /// By default, implementations ignore the priority and never call onWaiting.
    /// </summary>
    Task WaitAsync(TranscriptionPriority priority, Action? onWaiting, CancellationToken cancellationToken) =>
        WaitAsync(cancellationToken);
}

/// <summary>
/// Cross-engine admission control. A dictation request outranks queued meeting transcripts; an
/// already-running decode is never interrupted.
/// </summary>
public sealed class WhisperInferenceGate : IWhisperInferenceGate, IDisposable
{
    private readonly object _sync = new();
    private readonly LinkedList<Waiter> _dictation = new();
    private readonly LinkedList<Waiter> _meetings = new();
    private bool _held;
    private bool _disposed;

    public Task WaitAsync(CancellationToken cancellationToken) =>
        WaitAsync(TranscriptionPriority.Meeting, null, cancellationToken);

    public Task WaitAsync(TranscriptionPriority priority, Action? onWaiting, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Waiter waiter;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The fast path returns a completed task and never calls onWaiting.
            if (!_held)
            {
                _held = true;
                return Task.CompletedTask;
            }
            waiter = new Waiter(cancellationToken);
            LinkedList<Waiter> queue = priority == TranscriptionPriority.Dictation ? _dictation : _meetings;
            // Node records the queue position for direct removal; null means the waiter is no
            // longer queued.
            waiter.Node = queue.AddLast(waiter);
            // If the token is already cancelled, Register runs Cancel at once on this thread; the
            // lock is re-entrant, so the waiter is dequeued immediately.
            waiter.Registration = cancellationToken.Register(() => Cancel(waiter));
        }
        // Called only when the caller actually queues, outside the lock; its exceptions are
        // ignored.
        try { onWaiting?.Invoke(); } catch { }
        return CompleteAsync(waiter);
    }

    /// <summary>
    /// Disposes the cancellation registration whether the wait succeeds, is cancelled or faults.
    /// </summary>
    private static async Task CompleteAsync(Waiter waiter)
    {
        try { await waiter.Completion.Task.ConfigureAwait(false); }
        finally { waiter.Registration.Dispose(); }
    }

    /// <summary>
    /// Does nothing once Node is null, so a cancellation arriving after a handoff leaves the caller
    /// owning the gate.
    /// </summary>
    private void Cancel(Waiter waiter)
    {
        lock (_sync)
        {
            LinkedList<Waiter>? queue = waiter.Node?.List;
            if (queue is null)
                return;
            queue.Remove(waiter.Node!);
            waiter.Node = null;
            waiter.Completion.TrySetCanceled(waiter.Token);
        }
    }

    /// <summary>
    /// After disposal this does nothing; releasing an unheld gate throws SemaphoreFullException.
    /// </summary>
    public void Release()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            if (!_held)
                throw new SemaphoreFullException();
            LinkedListNode<Waiter>? next = _dictation.First ?? _meetings.First;
            if (next is null)
            {
                _held = false;
                return;
            }
            // Ownership passes directly to the waiter while _held stays true.
            next.List!.Remove(next);
            next.Value.Node = null;
            next.Value.Completion.TrySetResult(true);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            // Pending waiters fail with ObjectDisposedException; the current holder's later
            // Release does nothing.
            foreach (Waiter waiter in _dictation.Concat(_meetings))
            {
                waiter.Node = null;
                waiter.Completion.TrySetException(new ObjectDisposedException(nameof(WhisperInferenceGate)));
            }
            _dictation.Clear();
            _meetings.Clear();
        }
    }

    private sealed class Waiter
    {
        public Waiter(CancellationToken token) => Token = token;
        /// <summary>
        /// Continuations run asynchronously, so a resumed waiter never runs inside Release's or
        /// Cancel's lock.
        /// </summary>
        public TaskCompletionSource<bool> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationToken Token { get; }
        public CancellationTokenRegistration Registration;
        public LinkedListNode<Waiter>? Node;
    }
}

/// <summary>
/// Enters the inference gate; the returned handle releases it exactly once.
/// </summary>
public static class WhisperInferenceGateExtensions
{
    /// <summary>
    /// Defaults to meeting priority with no waiting callback.
    /// </summary>
    public static Task<IDisposable> EnterAsync(this IWhisperInferenceGate gate, CancellationToken ct)
        => EnterAsync(gate, TranscriptionPriority.Meeting, null, ct);

    public static async Task<IDisposable> EnterAsync(
        this IWhisperInferenceGate gate,
        TranscriptionPriority priority,
        Action? onWaiting,
        CancellationToken ct)
    {
        // The handle is created only after the slot is granted; a cancelled or faulted wait throws
        // and returns no handle.
        await gate.WaitAsync(priority, onWaiting, ct).ConfigureAwait(false);
        return new Held(gate);
    }

    private sealed class Held : IDisposable
    {
        private readonly IWhisperInferenceGate _gate;
        private int _released;
        public Held(IWhisperInferenceGate gate) => _gate = gate;
        /// <summary>
        /// Only the first Dispose releases the gate; repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                _gate.Release();
        }
    }
}
