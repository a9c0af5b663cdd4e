/*
 * Contract for a local speech-to-text engine. By default, TranscribeObservedAsync raises
 * OnDecodeStarted, runs TranscribeAsync and tags the result as GigaAm, and warm-up does nothing.
 * Implementers override only what they need.
 */
namespace Ralsavex.Core.Transcription;

public interface ILocalTranscriber
{
    Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string wavPath,
        string language,
        string? speaker,
        IProgress<double>? progress,
        CancellationToken cancellationToken);

    async Task<TranscriptionRunResult> TranscribeObservedAsync(
        string wavPath, string language, string? speaker,
        IProgress<double>? progress, TranscriptionRequestContext context, CancellationToken cancellationToken)
    {
        context.OnDecodeStarted?.Invoke();
        return new(await TranscribeAsync(wavPath, language, speaker, progress, cancellationToken).ConfigureAwait(false), LocalEngine.GigaAm);
    }
    Task WarmUpAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
