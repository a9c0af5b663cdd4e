/*
 * Wraps WaitAsync so that a successful wait returns a disposable whose Dispose calls Release once.
 * A failed or cancelled wait returns nothing to dispose. The short overload queues at Meeting
 * priority with no waiting callback.
 */
namespace Ralsavex.Core.Transcription;

/// <summary>
/// <c>using</c>-friendly acquire: the disposable releases the lane exactly once, so a doubled Dispose
/// cannot release the lane twice (the second one is a no-op).
/// </summary>
public static class InferenceGateExtensions
{
    public static Task<IDisposable> EnterAsync(this IInferenceGate gate, CancellationToken ct) =>
        gate.EnterAsync(TranscriptionPriority.Meeting, null, ct);

    public static async Task<IDisposable> EnterAsync(
        this IInferenceGate gate,
        TranscriptionPriority priority,
        Action? onWaiting,
        CancellationToken ct)
    {
        // Cancellation observed while waiting throws before anything was acquired - nothing to release in that case
        // (the InferenceGate waiter removed itself from the queue when its token fired).
        await gate.WaitAsync(priority, onWaiting, ct).ConfigureAwait(false);
        return new Held(gate);
    }

    private sealed class Held(IInferenceGate gate) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            // Only the first Dispose, even among concurrent ones, sees 0 and releases; every later
            // call sees 1.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                gate.Release();
            }
        }
    }
}
