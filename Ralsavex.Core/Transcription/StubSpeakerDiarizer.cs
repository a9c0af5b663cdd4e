/*
 * Gives every segment the same fixed speaker label, returning copies in input order; the token is
 * never consulted.
 */
namespace Ralsavex.Core.Transcription;

public sealed class StubSpeakerDiarizer : ISpeakerDiarizer
{
    public Task<IReadOnlyList<TranscriptSegment>> DiarizeAsync(IReadOnlyList<TranscriptSegment> segments, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<TranscriptSegment>>(segments.Select(s => s with { Speaker = "они:" }).ToArray());
}
