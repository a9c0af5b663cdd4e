namespace Ralsavex.Core.Transcription;

/// <summary>
/// One replaceable transcription adapter.
/// </summary>
public interface IWhisperTranscriber
{
    Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string wavPath,
        string language,
        string speaker,
        IProgress<double> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reports that decode actually began before running the transcription.
    /// </summary>
    async Task<TranscriptionRunResult> TranscribeObservedAsync(
        string wavPath, string language, string speaker, IProgress<double>? progress,
        TranscriptionRequestContext context, CancellationToken cancellationToken)
    {
        // Fires before the awaited decode, so observers learn decode started even if transcription
        // later throws or is cancelled.
        context.OnDecodeStarted?.Invoke();
        // The default adapter always reports Whisper as the engine, whatever it actually ran.
        return new TranscriptionRunResult(
            await TranscribeAsync(wavPath, language, speaker, progress, cancellationToken)
                .ConfigureAwait(false),
            LocalEngine.Whisper);
    }

    /// <summary>
    /// Prepares the model ahead of the first decode. Does nothing by default.
    /// </summary>
    System.Threading.Tasks.Task WarmUpAsync(CancellationToken cancellationToken)
        => System.Threading.Tasks.Task.CompletedTask;
}
