/*
 * Lets a new launch tell "the running copy is going away" apart from "the running copy is
 * running". The owner marks a per-user named event when its host begins stopping; a launch that
 * finds the instance mutex taken and the event set waits for the mutex instead of handing off to
 * a window that is about to close.
 */
using System.Threading;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// The owner's "I am exiting" mark, and the waits a later launch makes on it.
/// </summary>
public sealed class InstanceExitGate : IDisposable
{
    /// <summary>
    /// How long a new launch waits for an exiting owner: the host's whole shutdown deadline plus
    /// the time the process needs after it.
    /// </summary>
    public static readonly TimeSpan ExitingOwnerWait =
        RalsavexHostOptions.ShutdownTimeout + TimeSpan.FromSeconds(15);

    private readonly EventWaitHandle _exiting;

    private InstanceExitGate(EventWaitHandle exiting) => _exiting = exiting;

    /// <summary>True when the instance that owns the mutex has begun shutting down.</summary>
    /// <param name="name">Kernel object name, from <c>ProcessInstanceNames.Exiting</c>.</param>
    public static bool OwnerIsExiting(string name)
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(name, out var exiting))
            {
                return false;
            }

            using (exiting)
            {
                return exiting.WaitOne(0);
            }
        }
        catch (Exception)
        {
            // Unreadable counts as "not exiting": the launch then hands off as usual.
            return false;
        }
    }

    /// <summary>
    /// Waits up to <paramref name="wait"/> to own <paramref name="mutex"/>. An owner that ended
    /// without releasing it leaves it abandoned, which still makes this thread the owner.
    /// </summary>
    public static bool WaitForOwner(Mutex mutex, TimeSpan wait)
    {
        try
        {
            return mutex.WaitOne(wait);
        }
        catch (AbandonedMutexException)
        {
            return true;
        }
    }

    /// <summary>
    /// The gate of the instance that owns the mutex. It starts unmarked: an exiting previous
    /// owner that still holds the event open may have left it set.
    /// </summary>
    public static InstanceExitGate ForOwner(string name)
    {
        var exiting = new EventWaitHandle(false, EventResetMode.ManualReset, name);
        exiting.Reset();
        return new InstanceExitGate(exiting);
    }

    /// <summary>Marks this owner as exiting; stays marked until the process lets the event go.</summary>
    public void MarkExiting()
    {
        try
        {
            _exiting.Set();
        }
        catch (ObjectDisposedException)
        {
            // The run is already over.
        }
    }

    public void Dispose() => _exiting.Dispose();
}
