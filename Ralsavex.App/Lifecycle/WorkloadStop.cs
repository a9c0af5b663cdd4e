/*
 * Produces a token that cancels when the caller's token does, or when recording or processing
 * turns true. The Stopped flag records that the busy signal caused the cancellation. It is checked
 * once on construction and again on every Changed event until disposal.
 */
using System.Threading;
using Ralsavex.Core.App;

namespace Ralsavex.App.Lifecycle;

/// <summary>Links a CancellationTokenSource to an IBusyState's recording+processing signal: either one
/// turning true while subscribed cancels the source (and remembers it happened — callers need to tell
/// "work stopped this download" apart from "the app is shutting down", which pass the same token type).</summary>
internal sealed class WorkloadStop : IDisposable
{
    private readonly IBusyState _busy;
    private readonly CancellationTokenSource _cts;
    private int _stopped;

    public WorkloadStop(IBusyState busy, CancellationToken ct)
    {
        _busy = busy;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _busy.Changed += OnChanged;
        // Runs the check once right away, because work that was already running would never raise
        // Changed.
        OnChanged(this, EventArgs.Empty);
    }

    public CancellationToken Token => _cts.Token;

    public bool Stopped => Volatile.Read(in _stopped) != 0;

    private void OnChanged(object? sender, EventArgs e)
    {
        if (!_busy.IsRecording && !_busy.IsProcessing)
        {
            return;
        }

        // The flag is set before Cancel, because Cancel runs registered callbacks synchronously.
        // Code that reacts to the cancellation then already sees Stopped as true.
        Interlocked.Exchange(ref _stopped, 1);
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Disposed concurrently: nothing left to stop.
        }
    }

    /// <summary>
    /// Unsubscribes first so that no new events arrive. An event already in progress can still
    /// reach Cancel after the dispose, which is why OnChanged catches ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _busy.Changed -= OnChanged;
        _cts.Dispose();
    }
}
