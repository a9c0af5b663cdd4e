namespace Ralsavex.Core.Transcription;

/// <summary>Labels the speakers of the system-audio channel's segments.</summary>
public interface ISpeakerDiarizer
{
    Task<IReadOnlyList<TranscriptSegment>> DiarizeAsync(
        IReadOnlyList<TranscriptSegment> segments, CancellationToken cancellationToken);
}
