namespace Ralsavex.Core.Transcription;

/// <summary>
/// Merges adjacent speech pieces into one offline decode window. Each decode call into the
/// native model has a fixed overhead, so decoding every one-second VAD piece separately spends
/// half the run on overhead; joining pieces across short pauses (measured: 0.45s mean / 0.65s
/// p90 inside phrases, 3.0s median across phrases) decodes the same speech in a fraction of the
/// calls and keeps every word's context instead of cutting it at a fixed second boundary. The
/// <see cref="MaxWindowSeconds"/> cap bounds the length of each window.
/// </summary>
public static class ParakeetWindows
{
    public const double MaxMergeGapSeconds = 0.8;
    public const double MaxWindowSeconds = 20;

    public static IEnumerable<GigaAmSpeechPiece> Merge(IEnumerable<GigaAmSpeechPiece> pieces)
    {
        var pending = new List<GigaAmSpeechPiece>();
        foreach (var piece in pieces)
        {
            if (pending.Count > 0)
            {
                var first = pending[0];
                var previous = pending[^1];
                // Sample offsets assume 16 kHz audio, so 0.8 s is 12,800 samples and 20 s is
                // 320,000 samples.
                var gap = piece.StartSample - (previous.StartSample + previous.Samples.Length);
                var span = piece.StartSample + piece.Samples.Length - first.StartSample;
                // Either a long pause or a window that would pass the cap closes the pending group
                // before this piece starts a new one. A single piece longer than the cap is still
                // passed through whole.
                if (gap > MaxMergeGapSeconds * 16_000 || span > MaxWindowSeconds * 16_000)
                {
                    yield return Join(pending);
                    pending.Clear();
                }
            }
            pending.Add(piece);
        }
        if (pending.Count > 0) yield return Join(pending);
    }

    private static GigaAmSpeechPiece Join(List<GigaAmSpeechPiece> pieces)
    {
        // A lone piece is returned as is, with no copy.
        if (pieces.Count == 1) return pieces[0];
        var first = pieces[0];
        var last = pieces[^1];
        // The buffer spans from the first piece's start to the last piece's end; gaps between
        // pieces stay zero, i.e. silence.
        var samples = new float[last.StartSample + last.Samples.Length - first.StartSample];
        foreach (var piece in pieces)
        {
            Array.Copy(piece.Samples, 0, samples, piece.StartSample - first.StartSample, piece.Samples.Length);
        }
        return new GigaAmSpeechPiece(first.StartSample, samples);
    }
}
