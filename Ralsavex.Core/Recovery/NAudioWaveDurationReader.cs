/*
 * WAV duration through NAudio's reader: the data size over the byte rate of the 'fmt ' chunk.
 */
using NAudio.Wave;

namespace Ralsavex.Core.Recovery;

public sealed class NAudioWaveDurationReader : IWaveDurationReader
{
    public TimeSpan? ReadDuration(string wavPath)
    {
        try
        {
            using var reader = new WaveFileReader(wavPath);
            return reader.TotalTime;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException
                                       or InvalidDataException or ArgumentException)
        {
            return null;
        }
    }
}
