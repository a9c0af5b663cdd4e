/*
 * Holds the current failure in one field that is swapped with atomic operations instead of a lock.
 * Changed is raised only when the stored value really changes, and it is always raised after the
 * swap.
 */
using System.Threading;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// Thread-safe, non-persistent failure state. Convenient for tests and for the
/// early composition phase before the data directory is available.
/// </summary>
public sealed class InMemoryLastFailureStore : ILastFailureStore
{
    private LastFailureInfo? _current;

    public event EventHandler? Changed;

    public LastFailureInfo? Get() => Volatile.Read(ref _current);

    public void Set(LastFailureInfo failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        var previous = Interlocked.Exchange(ref _current, failure);
        // Record equality compares values. Setting an equal failure again replaces the reference
        // but raises no event.
        if (!Equals(previous, failure))
            Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool ClearIfCurrent(LastFailureInfo failure)
    {
        var current = Volatile.Read(ref _current);
        if (!Equals(current, failure) || current is null)
            return false;
        // The field is cleared only if it still holds the instance read above. If another thread
        // swapped it in between, nothing changes and the method returns false.
        if (!ReferenceEquals(Interlocked.CompareExchange(ref _current, null, current), current))
            return false;

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Clear()
    {
        if (Interlocked.Exchange(ref _current, null) is not null)
            Changed?.Invoke(this, EventArgs.Empty);
    }
}
