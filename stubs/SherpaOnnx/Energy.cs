/*
 * STAND-IN, not the sherpa-onnx binding (org.k2fsa.sherpa.onnx is not served here): shared signal
 * measure of this stand-in. Speech is told from silence by the root-mean-square level of a short
 * frame; nothing here recognizes words.
 */
namespace SherpaOnnx;

internal static class Energy
{
    /// <summary>RMS level (0–1 for float PCM) of samples[offset..offset+count).</summary>
    public static double Rms(float[] samples, int offset, int count)
    {
        if (count <= 0) return 0;
        double sum = 0;
        for (var i = offset; i < offset + count; i++) sum += (double)samples[i] * samples[i];
        return Math.Sqrt(sum / count);
    }

    /// <summary>Opaque non-zero value standing in for a native object pointer.</summary>
    public static IntPtr NextHandle() => new(Interlocked.Increment(ref _next));

    private static long _next;
}
