/*
 * Estimates the audio data bytes in a WAV file. It takes the data size from the header when that
 * can be read; otherwise it subtracts 44 header bytes from the file length and floors the result
 * at zero, so a 30-byte file gives 0.
 */
using Ralsavex.Core.Recovery;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// Оценка объёма звука в WAV-файле.
/// </summary>
internal static class AudioPresence
{
    internal const long MinAudioBytes = 1024;

    /// <summary>Размер данных из заголовка; если его не прочесть — размер файла без заголовка.</summary>
    internal static long MeasureAudioBytes(string wavPath) =>
        WavHeaderRepair.ReadDataBytes(wavPath) is { } data
            ? data
            : Math.Max(0L, new FileInfo(wavPath).Length - 44L);
}
