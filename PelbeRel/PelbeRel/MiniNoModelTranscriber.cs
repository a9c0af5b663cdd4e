/*
 * Both methods return an already-faulted task carrying ModelNotAvailableException, so the failure
 * appears when the task is awaited, not at the call.
 */
using Ralsavex.Core.Transcription;

namespace PelbeRel;

/// <summary>
/// Stands in when the chosen recognition model is not available: every transcription
/// fails with ModelNotAvailableException naming that model.
/// </summary>
public sealed class MiniNoModelTranscriber : IWhisperTranscriber
{
    /// <summary>
    /// Evaluated on each call, so the exception names whatever model is chosen at that moment.
    /// </summary>
    private readonly Func<LocalEngine> _choice;

    public MiniNoModelTranscriber(Func<LocalEngine> choice) => _choice = choice;

    public Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string wavPath, string? language, string? speaker,
        IProgress<double>? progress, CancellationToken cancellationToken) =>
        Task.FromException<IReadOnlyList<TranscriptSegment>>(
            new ModelNotAvailableException(MiniModels.DisplayName(_choice())));

    public Task<TranscriptionRunResult> TranscribeObservedAsync(
        string wavPath, string? language, string? speaker,
        IProgress<double>? progress, TranscriptionRequestContext context,
        CancellationToken cancellationToken) =>
        Task.FromException<TranscriptionRunResult>(
            new ModelNotAvailableException(MiniModels.DisplayName(_choice())));
}
