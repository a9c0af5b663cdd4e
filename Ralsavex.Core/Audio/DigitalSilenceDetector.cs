/*
 * Adds up the duration of consecutive all-zero packets and flags once the total reaches the
 * threshold.
 */
namespace Ralsavex.Core.Audio;

/// <summary>
/// Reports a microphone whose frames have been all zero for the threshold's length. Only exact zeros count, and
/// a single packet with sound ends the watch.
/// </summary>
internal sealed class DigitalSilenceDetector
{
    public static readonly TimeSpan Threshold = TimeSpan.FromSeconds(30);

    private readonly long _thresholdTicks;
    private long _zeroTicks;
    private bool _heardSound;
    private bool _reported;

    public DigitalSilenceDetector() : this(Threshold) { }
    public DigitalSilenceDetector(TimeSpan threshold) => _thresholdTicks = threshold.Ticks;

    /// <summary>True exactly once: for the packet that completes the zero run, never again for this run.</summary>
    public bool Observe(ReadOnlySpan<byte> packet, int averageBytesPerSecond)
    {
        // _heardSound and _reported are never cleared, so after either is set every call returns
        // false; watching again needs a new instance.
        if (_heardSound || _reported || packet.IsEmpty || averageBytesPerSecond <= 0) return false;

        if (packet.IndexOfAnyExcept((byte)0) >= 0)
        {
            _heardSound = true;
            return false;
        }

        // Example: 3,840 bytes at 384,000 bytes per second add 100,000 ticks (10 ms), so 3,000
        // such packets reach 30 s.
        _zeroTicks += packet.Length * TimeSpan.TicksPerSecond / averageBytesPerSecond;
        if (_zeroTicks < _thresholdTicks) return false;

        _reported = true;
        return true;
    }
}
