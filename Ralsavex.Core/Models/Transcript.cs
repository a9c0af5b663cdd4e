/*
 * Holds a transcript's segment list, keeping the caller's list reference as given without copying
 * or checking it.
 */
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Models;

/// <summary>The saved transcript: its timestamped segments.</summary>
public sealed class Transcript
{
    public IReadOnlyList<TranscriptSegment> Segments { get; }

    public Transcript(IReadOnlyList<TranscriptSegment> segments)
    {
        Segments = segments;
    }
}
