/*
 * One recovery or rebuild at a time per recording. Each recording gets its own epoch; a holder
 * releases with the epoch it entered under, so work left over from an earlier recording can
 * neither release nor replay into a later one. Device changes that arrive while the gate is
 * held are marked for the epoch and taken (replayed) when the holder releases.
 */
namespace Ralsavex.Core.Audio;

internal sealed class RecoveryGate
{
    private readonly object _lock = new();
    private int _epoch;
    private bool _held;
    private bool _renderChange;
    private bool _micChange;
    private string? _micChangeId;

    /// <summary>The epoch of the current recording.</summary>
    public int CurrentEpoch
    {
        get { lock (_lock) return _epoch; }
    }

    /// <summary>True while some recovery or rebuild owns the capture.</summary>
    public bool IsHeld
    {
        get { lock (_lock) return _held; }
    }

    /// <summary>Starts a new recording's epoch: the gate is free and no change is pending.</summary>
    public int BeginEpoch()
    {
        lock (_lock)
        {
            _epoch++;
            _held = false;
            _renderChange = false;
            _micChange = false;
            _micChangeId = null;
            return _epoch;
        }
    }

    /// <summary>Takes the gate for the current epoch; false when it is already held.</summary>
    public bool TryEnter(out int epoch)
    {
        lock (_lock)
        {
            epoch = _epoch;
            if (_held) return false;
            _held = true;
            return true;
        }
    }

    /// <summary>Releases the gate if it was taken in the current epoch; an older epoch's release does nothing.</summary>
    public void Exit(int epoch)
    {
        lock (_lock)
        {
            if (epoch == _epoch) _held = false;
        }
    }

    public void MarkRenderChange(int epoch)
    {
        lock (_lock)
        {
            if (epoch == _epoch) _renderChange = true;
        }
    }

    /// <summary>True once for a render change marked in this epoch; clears the mark.</summary>
    public bool TakeRenderChange(int epoch)
    {
        lock (_lock)
        {
            if (epoch != _epoch || !_renderChange) return false;
            _renderChange = false;
            return true;
        }
    }

    /// <summary>Marks a default-microphone change; the latest device id wins.</summary>
    public void MarkMicChange(int epoch, string? deviceId)
    {
        lock (_lock)
        {
            if (epoch != _epoch) return;
            _micChange = true;
            _micChangeId = deviceId;
        }
    }

    public bool TakeMicChange(int epoch, out string? deviceId)
    {
        lock (_lock)
        {
            deviceId = null;
            if (epoch != _epoch || !_micChange) return false;
            deviceId = _micChangeId;
            _micChange = false;
            _micChangeId = null;
            return true;
        }
    }
}
