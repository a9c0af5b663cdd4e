/*
 * A captured packet that also says where it ends on the capture clock, when the device stamped
 * it; the WAV session uses that to keep the track in step with wall time.
 */
using NAudio.Wave;

namespace Ralsavex.Core.Audio;

public sealed class TimestampedCapturePacket(byte[] buffer, int bytesRecorded, TimeSpan? capturedEnd)
    : WaveInEventArgs(buffer, bytesRecorded)
{
    /// <summary>The end of the packet on <see cref="CaptureClock"/>, or null when unknown.</summary>
    public TimeSpan? CapturedEnd { get; } = capturedEnd;
}
