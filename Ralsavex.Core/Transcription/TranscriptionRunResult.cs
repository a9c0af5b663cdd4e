namespace Ralsavex.Core.Transcription;

/// <summary>What came out of <see cref="ILocalTranscriber.TranscribeObservedAsync"/>, engine determined at the call.</summary>
public sealed record TranscriptionRunResult(
    IReadOnlyList<TranscriptSegment> Segments,
    LocalEngine Engine);
