using System;
using System.Threading;

namespace Ralsavex.Core.Updates;

/// <summary>
/// Process-wide rendezvous between the background update flow and the
/// model-download surfaces.
///
/// The maintenance gate can only be claimed while no activities are in flight,
/// and no new activity can start while it is held. Once
/// <see cref="HoldUntilExit"/> has been called, releasing the maintenance lease
/// no longer reopens the gate.
/// </summary>
public static class UpdateMaintenanceGate
{
    private static readonly GateState ProcessWide = new();
    private static readonly AsyncLocal<GateState?> Isolated = new();

    /// <summary>
    /// An isolated scope set through AsyncLocal flows into async continuations, so test code in
    /// that flow sees its own fresh state. Everything else shares ProcessWide.
    /// </summary>
    private static GateState Current => Isolated.Value ?? ProcessWide;

    public static bool IsHeld
    {
        get
        {
            var state = Current;
            lock (state.Sync)
                return state.Held;
        }
    }

    public static IDisposable? TryEnterActivity()
    {
        var state = Current;
        lock (state.Sync)
        {
            if (state.Held)
                return null;
            state.Activities++;
            return new Lease(state, maintenance: false);
        }
    }

    public static IDisposable? TryEnter()
    {
        var state = Current;
        lock (state.Sync)
        {
            // Both checks run under the same lock that TryEnterActivity takes. No activity can
            // start between the check and setting Held.
            if (state.Held || state.Activities != 0)
                return null;
            state.Held = true;
            return new Lease(state, maintenance: true);
        }
    }

    public static void HoldUntilExit()
    {
        var state = Current;
        // This only changes what release does. Held itself is set only by TryEnter.
        lock (state.Sync)
            state.Exiting = true;
    }

    internal static IDisposable BeginIsolatedScope()
    {
        // The previous value is kept so nested scopes unwind to the enclosing state.
        var previous = Isolated.Value;
        Isolated.Value = new GateState();
        return new Scope(previous);
    }

    private sealed class GateState
    {
        public readonly object Sync = new();
        public bool Held;
        public bool Exiting;
        public int Activities;
    }

    private sealed class Scope : IDisposable
    {
        private readonly GateState? _previous;
        private int _disposed;

        public Scope(GateState? previous) => _previous = previous;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Isolated.Value = _previous;
        }
    }

    private sealed class Lease(GateState state, bool maintenance) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A second Dispose does nothing, so a lease never decrements Activities twice or
            // clears Held twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            lock (state.Sync)
            {
                if (maintenance)
                {
                    // After the handoff is committed, keep the release path
                    // from reopening the race while the updater exits.
                    if (!state.Exiting)
                        state.Held = false;
                }
                else
                {
                    // Activities only start while the gate is open, but they may still end while
                    // it is held. The count then drains toward zero.
                    state.Activities--;
                }
            }
        }
    }
}
