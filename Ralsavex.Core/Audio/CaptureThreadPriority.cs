/*
 * Helpers a capture pump calls on its own thread. One raises that thread's priority at most once
 * per caller-held flag. The other builds an object with the synchronization context cleared, then
 * puts the context back.
 */
using System.Security;
using System.Threading;

namespace Ralsavex.Core.Audio;

/// <summary>
/// Thread priority of a capture pump, and creation of device interfaces outside the caller's synchronization context.
/// </summary>
internal static class CaptureThreadPriority
{
    /// <summary>Once per flag, and never on a pool thread.</summary>
    public static void PromoteOnce(ref int promoted)
    {
        // The flag is set before the pool-thread check, so a first call from a pool thread uses it
        // up.
        if (Interlocked.Exchange(ref promoted, 1) != 0 || Thread.CurrentThread.IsThreadPoolThread) return;
        try
        {
            // AboveNormal: faster packet pickup without starving the threads that actually render.
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
        }
        catch (Exception ex) when (ex is SecurityException or ThreadStateException)
        {
            // Unchanged priority is the fallback.
        }
    }

    /// <summary>Runs <paramref name="create"/> on the current thread with no synchronization context, then
    /// restores the previous one.</summary>
    public static T WithoutSynchronizationContext<T>(Func<T> create)
    {
        var saved = SynchronizationContext.Current;
        try
        {
            SynchronizationContext.SetSynchronizationContext(null);
            return create();
        }
        finally
        {
            // Restored in finally, so an exception from create still leaves the caller's context
            // in place.
            SynchronizationContext.SetSynchronizationContext(saved);
        }
    }
}
