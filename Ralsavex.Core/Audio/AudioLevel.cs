/*
 * Reads a packet either as 32-bit floats or as 16-bit integers scaled to -1..1, and feeds every
 * sample to one accumulator; other formats measure (0, 0).
 */
using NAudio.Wave;

namespace Ralsavex.Core.Audio;

/// <summary>
/// Level of one captured packet, in 0..1, for 32-bit float and 16-bit PCM formats.
/// </summary>
internal static class AudioLevel
{
    /// <summary>
    /// RMS and peak of one packet in one pass. The sum of squares is accumulated in double so long packets keep
    /// their precision.
    /// </summary>
    public static (float Rms, float Peak) Measure(ReadOnlySpan<byte> packet, WaveFormat format)
    {
        double sum = 0;
        float peak = 0;
        int samples;

        void Add(float v)
        {
            float a = Math.Abs(v);
            if (a > peak) peak = a;
            sum += (double)v * v;
        }

        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            // The cast reinterprets the bytes in place; trailing bytes that do not fill a whole
            // sample are ignored.
            var floats = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(packet);
            samples = floats.Length;
            foreach (var v in floats) Add(v);
        }
        else if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
        {
            var shorts = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(packet);
            samples = shorts.Length;
            // Dividing by 32768 maps -32768 to exactly -1.
            foreach (var v in shorts) Add(v / 32768f);
        }
        else
        {
            return (0, 0);
        }

        // Example: samples 0.5 and -0.5 give RMS 0.5 and peak 0.5. Min caps float peaks above 1;
        // RMS is not capped.
        return samples == 0 ? (0, 0) : ((float)Math.Sqrt(sum / samples), Math.Min(peak, 1f));
    }
}
