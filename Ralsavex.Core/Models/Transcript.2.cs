/*
 * Holds a transcript as the segment list handed to the constructor, kept as is.
 */
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Models;

public sealed class Transcript
{
    public IReadOnlyList<TranscriptSegment> Segments { get; }

    public Transcript(IReadOnlyList<TranscriptSegment> segments)
    {
        Segments = segments;
    }
}
