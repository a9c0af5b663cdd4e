/*
 * Lets one caller at a time hold a single inference lane and parks everyone else in two FIFO
 * queues, dictation ahead of meetings. WaitAsync either grants a free lane at once or queues a
 * Waiter whose task ends in one of three ways: Release hands it the lane, its token fires and
 * Cancel unlinks it, or Dispose faults it. All queue and flag changes happen under _sync. Every
 * successful wait must be matched by exactly one Release.
 */
namespace Ralsavex.Core.Transcription;

/// <summary>
/// Single-lane admission control for GigaAM, which is allocated and called through a non-thread-safe shared session.
/// Dictation waiters are served before meeting waiters; releasing the lane hands it straight to the next waiter (no barging).
/// </summary>
/// <remarks>
/// Unlike <see cref="System.Threading.Semaphore"/>, cancelling the pending <see cref="WaitAsync(CancellationToken)"/> removes the
/// waiter from the queue when it has not yet been granted the lane.
/// </remarks>
public sealed class InferenceGate : IInferenceGate, IDisposable
{
    private readonly object _sync = new();
    private readonly LinkedList<Waiter> _meetings = new();
    private readonly LinkedList<Waiter> _dictation = new();
    /// <summary>
    /// True from the first grant until a Release finds both queues empty; handing the lane to a
    /// waiter keeps it true the whole time.
    /// </summary>
    private bool _held;
    private bool _disposed;

    public Task WaitAsync(CancellationToken cancellationToken) =>
        WaitAsync(TranscriptionPriority.Meeting, null, cancellationToken);

    public Task WaitAsync(
        TranscriptionPriority priority,
        Action? onWaiting,
        CancellationToken cancellationToken)
    {
        // An already-cancelled token throws here even when the lane is free, so a cancelled caller
        // never acquires it.
        cancellationToken.ThrowIfCancellationRequested();
        Waiter? waiter;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Fast path: no waiter, no registration, and onWaiting is not raised.
            if (!_held)
            {
                _held = true;
                return Task.CompletedTask;
            }
            // Dictation waiters get their own queue, which Release drains before the meeting queue.
            waiter = new Waiter(cancellationToken);
            // Each queue is FIFO. If the lane is held, meeting B queues, and then dictation C
            // queues, the next Release grants C and the one after grants B.
            waiter.Node = (priority == TranscriptionPriority.Dictation ? _dictation : _meetings).AddLast(waiter);
            // Node is already set at this point. If the token fires now, Register runs Cancel
            // synchronously on this thread, which re-enters the same Monitor and must find the
            // node in order to unlink it.
            waiter.Registration = cancellationToken.Register(() => Cancel(waiter));
        }
        // Outside the lock, and before the caller enters its own lane-held try/finally: a throwing notification must
        // neither break queue ordering nor leak the lane.
        try { onWaiting?.Invoke(); }
        catch { }
        return CompleteAsync(waiter);
    }

    /// <summary>
    /// The registration is disposed whether the wait succeeds, is cancelled or faults on Dispose,
    /// so the token stops referencing the waiter.
    /// </summary>
    private static async Task CompleteAsync(Waiter waiter)
    {
        try
        {
            // RunContinuationsAsynchronously on the waiter: the releaser never runs the waiter's continuation inline
            // under the gate lock.
            await waiter.Completion.Task.ConfigureAwait(false);
        }
        finally
        {
            waiter.Registration.Dispose();
        }
    }

    /// <summary>
    /// Fires under the caller's token and removes the waiter from its queue if it has not been granted the lane yet.
    /// </summary>
    private void Cancel(Waiter waiter)
    {
        lock (_sync)
        {
            var node = waiter.Node;
            // Release, Dispose or an earlier Cancel clears Node. A token that fires after the
            // grant therefore leaves the caller holding the lane, and that caller must still
            // release it.
            if (node?.List is null)
            {
                return; // already granted or already canceled: whoever removed it decides its fate
            }
            node.List.Remove(node);
            waiter.Node = null;
            // Cancelling with the caller's own token makes the awaiting code see a cancellation
            // tied to that token.
            waiter.Completion.TrySetCanceled(waiter.Token);
        }
    }

    public void Release()
    {
        lock (_sync)
        {
            // After Dispose, Release is a no-op, so callers leaving their using blocks do not
            // throw.
            if (_disposed)
            {
                return;
            }
            if (!_held)
            {
                // Unbalanced use is a caller bug, not something to paper over:
                // the next dictation would start two jobs on the non-thread-safe session.
                throw new SemaphoreFullException();
            }
            // Only when the dictation queue is empty does the oldest meeting waiter get the lane.
            var node = _dictation.First ?? _meetings.First;
            if (node is null)
            {
                _held = false;
                return;
            }
            node.List!.Remove(node);
            // Node is cleared before completing, so a late Cancel for this waiter returns early
            // instead of cancelling a task that now owns the lane.
            node.Value.Node = null;
            // Direct handoff: the lane stays held, nothing between the two holders can slip in.
            node.Value.Completion.TrySetResult(true);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Every pending waiter is faulted and _held is left unchanged. After this, WaitAsync
            // throws ObjectDisposedException and Release is ignored.
            foreach (var waiter in _dictation.Concat(_meetings))
            {
                waiter.Node = null;
                waiter.Completion.TrySetException(new ObjectDisposedException(nameof(InferenceGate)));
            }
            _dictation.Clear();
            _meetings.Clear();
        }
    }

    /// <summary>
    /// Node is non-null only while the waiter sits in a queue. Registration is kept so that
    /// CompleteAsync can dispose it.
    /// </summary>
    private sealed class Waiter
    {
        public Waiter(CancellationToken token)
        {
            Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Token = token;
        }

        public TaskCompletionSource<bool> Completion { get; }
        public CancellationToken Token { get; }
        public CancellationTokenRegistration Registration;
        public LinkedListNode<Waiter>? Node;
    }
}
