/*
 * Turns a stream of audio blocks into transcript segments. Pieces regroups samples into fixed
 * windows for the voice activity detector, drains each speech region it emits and splits long ones
 * with GigaAmSpeechSplitter. Run then decodes each piece and converts sample positions to seconds.
 * Pieces is lazy, so the detector is fed only as the caller enumerates, and cancellation is
 * checked before each native detector call.
 */
namespace Ralsavex.Core.Transcription;
public static class GigaAmPipeline
{
    public static IReadOnlyList<TranscriptSegment> Run(
        IEnumerable<float[]> blocks,
        long totalSamples,
        IGigaAmVad vad,
        Func<float[], string> decode,
        string? speaker,
        IProgress<double>? progress,
        CancellationToken cancellationToken,
        int sampleRate = 16000,
        int window = 512,
        Action? beforeNativeInference = null)
    {
        var segments = new List<TranscriptSegment>();
        foreach (var piece in Pieces(blocks, totalSamples, vad, progress, cancellationToken, sampleRate, window,
                     beforeNativeInference))
        {
            // A null or whitespace-only decode is dropped and leaves no segment.
            var text = (decode(piece.Samples) ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // Example at 16000 Hz: a piece starting at sample 32000 with 8000 samples spans 2.0 to
            // 2.5 seconds.
            var start = piece.StartSample / (double)sampleRate;
            segments.Add(new TranscriptSegment(start, start + (double)piece.Samples.Length / sampleRate, speaker, text));
        }

        return segments;
    }

    public static IEnumerable<GigaAmSpeechPiece> Pieces(
        IEnumerable<float[]> blocks,
        long totalSamples,
        IGigaAmVad vad,
        IProgress<double>? progress,
        CancellationToken cancellationToken,
        int sampleRate = 16000,
        int window = 512,
        Action? beforeNativeInference = null)
    {

        // Yields each non-empty piece of every region the detector has ready, and pops a region
        // only after all its pieces are yielded, so an enumeration stopped early leaves that
        // region queued.
        IEnumerable<GigaAmSpeechPiece> DrainEmitted()
        {
            while (!vad.IsEmpty())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (offset, samples) = vad.Front();
                foreach (var piece in GigaAmSpeechSplitter.Split(samples, offset, sampleRate, window))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (piece.Samples.Length > 0)
                    {
                        yield return piece;
                    }
                }

                vad.Pop();
            }
        }

        var current = new float[window];
        var filled = 0;
        long fed = 0;
        foreach (var block in blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var offset = 0;
            while (offset < block.Length)
            {
                // Partial windows carry across block boundaries: with window 512, a 700-sample
                // block fills one window and leaves 188 samples waiting for the next block.
                var take = Math.Min(window - filled, block.Length - offset);
                Array.Copy(block, offset, current, filled, take);
                filled += take;
                offset += take;
                if (filled == window)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    beforeNativeInference?.Invoke();
                    vad.AcceptWaveform(current);
                    fed += window;
                    filled = 0;
                }
            }

            foreach (var piece in DrainEmitted())
            {
                yield return piece;
            }

            if (totalSamples > 0)
            {
                // Capped at 0.99 so the value 1 is reported only after the final flush; fed counts
                // only full windows.
                progress?.Report(Math.Clamp(fed / (double)totalSamples, 0, 0.99));
            }
        }

        if (filled > 0)
        {
            // The trailing partial window is zero-padded to full length before it is fed, and
            // these samples are not added to fed.
            Array.Clear(current, filled, window - filled);
            cancellationToken.ThrowIfCancellationRequested();
            beforeNativeInference?.Invoke();
            vad.AcceptWaveform(current);
        }

        cancellationToken.ThrowIfCancellationRequested();
        beforeNativeInference?.Invoke();
        vad.Flush();
        foreach (var piece in DrainEmitted())
        {
            yield return piece;
        }

        progress?.Report(1);
    }
}
