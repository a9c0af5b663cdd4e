/*
 * Keeps at most one current loaded value plus any replaced values that still have leases. Acquire
 * loads a new value whenever the key differs, ignoring case, and marks the old one retired; each
 * lease pins its entry until disposed. Release, Prune and Dispose all dispose retired entries with
 * no pins, all under one lock.
 */
using System.Linq;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// Value-keyed idle cache with one active native model generation. A changed key cannot be unloaded
/// until all leases for the old value are released.
/// </summary>
internal sealed class IdleModelCache<T> : IDisposable where T : IDisposable
{
    private readonly TimeProvider _clock;
    private readonly TimeSpan _idle;
    private readonly object _sync = new();
    private readonly List<Entry> _entries = [];
    private Entry? _current;
    private bool _disposed;

    public IdleModelCache(TimeSpan idle, TimeProvider? clock = null)
    {
        _idle = idle;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// load() runs inside the lock, so concurrent callers wait while it loads. If it throws, the
    /// current entry is left unchanged.
    /// </summary>
    public Lease Acquire(string key, Func<T> load)
    {
        Entry entry;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_current is null || !string.Equals(_current.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                var replacement = new Entry(key, load());
                if (_current is not null)
                    _current.Retired = true;
                _entries.Add(replacement);
                _current = replacement;
                // Disposes the old value right away if nothing still holds it.
                RetireReleased();
            }
            entry = _current;
            entry.Pins++;
            // Each lease captures its own entry, so releasing it unpins that generation even after
            // a replacement.
            return new Lease(entry.Value, () => Release(entry));
        }
    }

    private void Release(Entry entry)
    {
        lock (_sync)
        {
            entry.Pins--;
            // Stamped on every release, so idle time is measured from the most recent release.
            entry.ReleasedAt = _clock.GetTimestamp();
            RetireReleased();
        }
    }

    /// <summary>
    /// Retires the current entry only if it has no pins and has been idle for at least the
    /// configured span; a later Acquire reloads it.
    /// </summary>
    public void Prune()
    {
        lock (_sync)
        {
            Entry? current = _current;
            if (current is not null
                && current.Pins == 0
                && _clock.GetElapsedTime(current.ReleasedAt) >= _idle)
            {
                current.Retired = true;
                _current = null;
            }
            RetireReleased();
        }
    }

    private void RetireReleased()
    {
        // A snapshot is taken first because entries are removed from the list while iterating.
        Entry[] released = _entries.Where(e => e.Retired && e.Pins == 0).ToArray();
        foreach (Entry entry in released)
        {
            _entries.Remove(entry);
            entry.Value.Dispose();
        }
    }

    /// <summary>
    /// Marks every entry retired; pinned entries are disposed when their last lease is released.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            _current = null;
            foreach (Entry entry in _entries)
                entry.Retired = true;
            RetireReleased();
        }
    }

    private sealed class Entry(string key, T value)
    {
        public string Key { get; } = key;
        public T Value { get; } = value;
        public int Pins;
        public long ReleasedAt;
        public bool Retired;
    }

    /// <summary>
    /// Dispose swaps the callback out atomically, so releasing twice unpins only once.
    /// </summary>
    internal sealed class Lease : IDisposable
    {
        private Action? _release;

        public Lease(T value, Action release)
        {
            Value = value;
            _release = release;
        }

        public T Value { get; }

        public void Dispose() =>
            Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
