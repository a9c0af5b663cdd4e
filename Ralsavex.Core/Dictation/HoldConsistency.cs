/*
 * Watches for a hold the mode machine still believes in after the keyboard hook has let it go
 * (a release that never arrived). A mismatch must last MismatchLimit before a reset is asked for,
 * so a release that is only on its way is not taken for a lost one.
 */
namespace Ralsavex.Core.Dictation;

/// <summary>Whether the mode machine's hold should be ended because the hook no longer holds.</summary>
public sealed class HoldConsistency
{
    /// <summary>How long the machine may hold alone before it is reset.</summary>
    public static readonly TimeSpan MismatchLimit = TimeSpan.FromSeconds(2);

    private long _mismatchSinceMs = -1;

    /// <summary>True once the machine has held without the hook for <see cref="MismatchLimit"/>.</summary>
    public bool ShouldReset(bool machineHolding, bool hookHolding, long nowMs)
    {
        if (!machineHolding || hookHolding)
        {
            _mismatchSinceMs = -1;
            return false;
        }
        if (_mismatchSinceMs < 0)
        {
            _mismatchSinceMs = nowMs;
            return false;
        }
        if (nowMs - _mismatchSinceMs < (long)MismatchLimit.TotalMilliseconds) return false;
        _mismatchSinceMs = -1;
        return true;
    }
}

/// <summary>Counters of the keyboard hook, for the log: how many hook callbacks arrived.</summary>
public sealed record HookDiagnosticsSnapshot(long Callbacks);
