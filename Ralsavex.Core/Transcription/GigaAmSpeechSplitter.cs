/*
 * Recursively splits a speech region longer than a maximum duration, cutting it at the
 * lowest-energy window in its middle third. Each resulting piece keeps its absolute start sample.
 */
namespace Ralsavex.Core.Transcription;
public static class GigaAmSpeechSplitter
{
    public const double MaxSegmentSeconds = 30;

    public static IReadOnlyList<GigaAmSpeechPiece> Split(
        float[] samples,
        long startSample,
        int sampleRate = 16000,
        int window = 512,
        double maxSeconds = MaxSegmentSeconds)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        if (window <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(window));
        }

        if (maxSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxSeconds));
        }

        var pieces = new List<GigaAmSpeechPiece>();
        // At the defaults the limit is 30 × 16000 = 480000 samples.
        SplitInto(pieces, samples, startSample, (int)(maxSeconds * sampleRate), window);
        return pieces;
    }

    private static void SplitInto(List<GigaAmSpeechPiece> into, float[] samples, long startSample, int limit, int window)
    {
        // A region shorter than two windows stays whole even above the limit, which also ends the
        // recursion.
        if (samples.Length <= limit || samples.Length < 2 * window)
        {
            into.Add(new GigaAmSpeechPiece(startSample, samples));
            return;
        }

        var from = samples.Length / 3;
        var to = samples.Length * 2 / 3;
        var cut = samples.Length / 2;
        var quietest = double.PositiveInfinity;
        // Scans window-aligned steps from one third to two thirds of the region. For example,
        // 600000 samples are scanned from 200000 to 400000. If no window fits in that span, the
        // cut stays at the midpoint.
        for (var start = from; start + window <= to; start += window)
        {
            double energy = 0;
            for (var i = start; i < start + window; i++)
            {
                energy += (double)samples[i] * samples[i];
            }

            if (energy < quietest)
            {
                quietest = energy;
                cut = start;
            }
        }

        var left = samples.AsSpan(0, cut).ToArray();
        var right = samples.AsSpan(cut).ToArray();
        // The right part keeps its absolute position because startSample is offset by cut.
        SplitInto(into, left, startSample, limit, window);
        SplitInto(into, right, startSample + cut, limit, window);
    }
}
