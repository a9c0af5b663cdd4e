/*
 * Merges microphone and system-audio segments into one list ordered by Start, folding
 * near-identical pairs that both sources captured. The sort is stable, so on equal starts mic
 * segments come first. Each segment is compared only with the last one kept.
 */
namespace Ralsavex.Core.Transcription;

public static class TranscriptMerger
{
    private const double OverlapToleranceSeconds = 0.05;

    public static IReadOnlyList<TranscriptSegment> Merge(
        IReadOnlyList<TranscriptSegment> mic,
        IReadOnlyList<TranscriptSegment> system)
    {
        if (mic.Count == 0 && system.Count == 0)
        {
            return [];
        }

        var ordered = mic.Concat(system).OrderBy(s => s.Start).ToList();
        var deduped = new List<TranscriptSegment>(ordered.Count);

        foreach (var current in ordered)
        {
            if (deduped.Count == 0)
            {
                deduped.Add(current);
                continue;
            }

            var last = deduped[^1];
            // A pair counts as a duplicate only with different speakers and both start and end
            // within 0.05 s, inclusive; same-speaker segments are always kept.
            var overlapping =
                !string.Equals(last.Speaker, current.Speaker, StringComparison.Ordinal) &&
                Math.Abs(last.Start - current.Start) <= OverlapToleranceSeconds &&
                Math.Abs(last.End - current.End) <= OverlapToleranceSeconds;

            // Longer text wins and ties keep the earlier segment. Mic 1.00–2.00 s with 10
            // characters against system 1.03–2.04 s with 14 characters keeps the system segment.
            if (overlapping && current.Text.Length > last.Text.Length)
            {
                deduped[^1] = current;
            }
            else if (!overlapping)
            {
                deduped.Add(current);
            }
        }

        return deduped;
    }
}
