/*
 * Counts overlapping uploads with interlocked arithmetic and raises Changed only on the
 * idle-to-busy and busy-to-idle edges. Each Enter returns a lease whose Dispose releases exactly
 * one count.
 */
namespace Ralsavex.Core.Polling;

/// <summary>
/// Counts active uploads and raises Changed when uploading starts or stops.
/// </summary>
public sealed class UploadActivityTracker : IUploadActivity
{
    private int _active;

    public bool IsUploading => Volatile.Read(ref _active) != 0;

    public event EventHandler? Changed;

    public IDisposable Enter()
    {
        // Only the 0-to-1 transition notifies; a second concurrent upload that raises the count to
        // 2 stays silent.
        if (Interlocked.Increment(ref _active) == 1) Notify();
        return new Lease(this);
    }

    private void Exit()
    {
        if (Interlocked.Decrement(ref _active) == 0) Notify();
    }

    private void Notify()
    {
        // Copying the delegate first stops a concurrent unsubscribe from nulling it between the
        // check and the loop.
        var subscribers = Changed;
        if (subscribers is null) return;
        // A failing subscriber must not break the upload lease or prevent
        // another subscriber from observing the edge.
        foreach (EventHandler subscriber in subscribers.GetInvocationList())
            try { subscriber(this, EventArgs.Empty); }
            catch { }
    }

    private sealed class Lease : IDisposable
    {
        private UploadActivityTracker? _owner;
        // Interlocked exchange gives racing disposals a single decrement.
        public Lease(UploadActivityTracker owner) => _owner = owner;

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.Exit();
        }
    }
}
