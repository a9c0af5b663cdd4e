/*
 * Disk space the audio preparation steps need before they start writing.
 */
namespace Ralsavex.Core.Audio;

internal static class AudioPreparationSpacePolicy
{
    /// <summary>Headroom on top of the encoded size, for the container and the .part copy.</summary>
    internal const long HeadroomBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Bytes the merged AAC of a recording this long needs: its bitrate times its length, plus
    /// headroom. Example: one hour at 128 kbit/s is 57.6 MB, plus 16 MiB.
    /// </summary>
    public static long RequiredAacBytes(TimeSpan duration)
    {
        var seconds = Math.Max(0, duration.TotalSeconds);
        return (long)Math.Ceiling(seconds * AacAudioMerger.DesiredBitRate / 8) + HeadroomBytes;
    }
}
