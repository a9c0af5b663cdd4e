/*
 * Turns a packet's first-frame stamp into where the packet ends on the receipt clock. It subtracts
 * the stamped gap between first frame and receipt from the receipt time, then adds the packet's
 * duration. Implausible stamps give null.
 */
using System.Diagnostics;

namespace Ralsavex.Core.Audio;

/// <summary>
/// Places the end of a captured packet on the receipt clock, using the packet's own QPC stamp in 100 ns units.
/// </summary>
internal static class CapturePacketTimestamp
{
    internal const uint TimestampError = 0x4;

    /// <summary>Current value of the clock the packet stamps measure by.</summary>
    public static ulong CurrentQpc100ns() => (ulong)(Stopwatch.GetTimestamp() * 10_000_000m / Stopwatch.Frequency);

    /// <summary>The end of a packet, or null when its stamp says nothing.</summary>
    public static TimeSpan? ResolveEnd(
        ulong firstFrameQpc100ns, ulong receiptQpc100ns,
        TimeSpan receiptClock, uint frames, int sampleRate, uint flags)
    {
        // The flag bit, a zero stamp, a non-positive rate or an empty packet each leave nothing to
        // place.
        if ((flags & TimestampError) != 0 || firstFrameQpc100ns == 0 || sampleRate <= 0 || frames == 0) return null;

        // Decimal keeps the difference signed when the first frame is stamped after receipt, where
        // unsigned subtraction would wrap.
        decimal stampedSpan = receiptQpc100ns - (decimal)firstFrameQpc100ns;
        decimal length = frames * 10_000_000m / sampleRate;

        // A first frame stamped more than `Slack` after the receipt, or more than five seconds before it, is a
        // stamp the receipt clock cannot verify.
        if (stampedSpan < -Slack || stampedSpan > 50_000_000) return null;

        // Example: 480 frames at 48 kHz last 100,000 ticks, and a first frame 200,000 ticks before
        // a receipt at 50,000,000 gives an end of 49,900,000.
        decimal end = receiptClock.Ticks - stampedSpan + length;

        // And an end before zero or more than `Slack` past the receipt is not where the packet took place.
        return end is >= 0 and <= long.MaxValue && end <= receiptClock.Ticks + Slack
            ? TimeSpan.FromTicks((long)end) : null;
    }

    /// <summary>
    /// 1,000,000 ticks of 100 ns is 0.1 s.
    /// </summary>
    const decimal Slack = 1_000_000;
}
