namespace Ralsavex.Core.Transcription;

/// <summary>Stub diarizer: labels every segment as the other party («они:»).</summary>
public sealed class StubSpeakerDiarizer : ISpeakerDiarizer
{
    /// <summary>
    /// Returns new copies; the input segments are left unchanged, and an empty input gives an empty
    /// result.
    /// </summary>
    public Task<IReadOnlyList<TranscriptSegment>> DiarizeAsync(
        IReadOnlyList<TranscriptSegment> segments, CancellationToken cancellationToken)
    {
        IReadOnlyList<TranscriptSegment> result = segments
            .Select(s => s with { Speaker = "они:" })
            .ToArray();
        return Task.FromResult(result);
    }
}
