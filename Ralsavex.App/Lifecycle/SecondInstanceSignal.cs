/*
 * The per-user named event through which a second launch asks the running copy to show its
 * window. Both sides create it with the same name before the instance mutex is decided: the
 * second launch sets it, the owner listens for it on a pool thread.
 */
using System.Threading;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// Named auto-reset event shared by the running instance and later launches of the same build
/// and user.
/// </summary>
public sealed class SecondInstanceSignal : IDisposable
{
    private readonly EventWaitHandle _event;
    private RegisteredWaitHandle? _listening;
    private int _disposed;

    /// <param name="name">Kernel object name, from <c>ProcessInstanceNames.Signal</c>.</param>
    public SecondInstanceSignal(string name)
    {
        // Opens the event when the running instance already created it.
        _event = new EventWaitHandle(false, EventResetMode.AutoReset, name);
    }

    /// <summary>Asks the running instance to show its window.</summary>
    public void RaiseToExistingInstance() => _event.Set();

    /// <summary>
    /// Calls <paramref name="onRaised"/> on a pool thread each time a later launch raises the
    /// signal. A raise that came before this call is delivered at once, since the event stays set
    /// until a wait takes it.
    /// </summary>
    public void Listen(Action onRaised)
    {
        _listening = ThreadPool.RegisterWaitForSingleObject(
            _event,
            (_, _) => onRaised(),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _listening?.Unregister(null);
        _event.Dispose();
    }
}
