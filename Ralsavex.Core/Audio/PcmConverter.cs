/*
 * Sample-level conversions for captured packets: bytes to float samples, and channel layouts to
 * stereo or mono. Interleaved float arrays in and out.
 */
using NAudio.Wave;

namespace Ralsavex.Core.Audio;

internal static class PcmConverter
{
    /// <summary>
    /// Reads 32-bit float or 16-bit PCM bytes as interleaved floats in -1..1. Trailing bytes that
    /// do not fill a whole sample are ignored.
    /// </summary>
    public static float[] ReadAsFloatSamples(byte[] buffer, int count, WaveFormat format)
    {
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            var floats = new float[count / sizeof(float)];
            Buffer.BlockCopy(buffer, 0, floats, 0, floats.Length * sizeof(float));
            return floats;
        }
        if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
        {
            var shorts = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(buffer.AsSpan(0, count));
            var floats = new float[shorts.Length];
            for (int i = 0; i < shorts.Length; i++)
                floats[i] = shorts[i] / 32768f;
            return floats;
        }
        throw new NotSupportedException(
            $"Unsupported capture format: {format.Encoding} {format.BitsPerSample}-bit");
    }

    /// <summary>
    /// Folds three or more channels to stereo. Channels 0 and 1 stay left and right; a centre
    /// (channel 2) goes to both at -3 dB; with six or more channels channel 3 is the LFE and is
    /// dropped; every further channel goes to the left when even, to the right when odd, at -3 dB.
    /// </summary>
    public static float[] FoldDownToStereo(float[] samples, int channels)
    {
        const float Minus3Db = 0.7071f;
        int frames = samples.Length / channels;
        var stereo = new float[frames * 2];
        for (int frame = 0; frame < frames; frame++)
        {
            int at = frame * channels;
            float left = samples[at];
            float right = samples[at + 1];
            for (int channel = 2; channel < channels; channel++)
            {
                float value = samples[at + channel];
                if (channel == 2)
                {
                    left += value * Minus3Db;
                    right += value * Minus3Db;
                }
                else if (channel == 3 && channels >= 6)
                {
                    continue;
                }
                else if (channel % 2 == 0)
                {
                    left += value * Minus3Db;
                }
                else
                {
                    right += value * Minus3Db;
                }
            }
            stereo[frame * 2] = left;
            stereo[frame * 2 + 1] = right;
        }
        return stereo;
    }

    /// <summary>Copies each mono sample to both channels.</summary>
    public static float[] UpmixToStereo(float[] mono)
    {
        var stereo = new float[mono.Length * 2];
        for (int i = 0; i < mono.Length; i++)
        {
            stereo[i * 2] = mono[i];
            stereo[i * 2 + 1] = mono[i];
        }
        return stereo;
    }

    /// <summary>Means every frame's channels into one sample.</summary>
    public static float[] MeanToMono(float[] samples, int channels)
    {
        if (channels == 1) return samples;
        int frames = samples.Length / channels;
        var mono = new float[frames];
        for (int frame = 0; frame < frames; frame++)
        {
            float sum = 0;
            for (int channel = 0; channel < channels; channel++)
                sum += samples[frame * channels + channel];
            mono[frame] = sum / channels;
        }
        return mono;
    }
}
