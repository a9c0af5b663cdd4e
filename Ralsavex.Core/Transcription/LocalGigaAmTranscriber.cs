/*
 * Runs every decode and warm-up of an inner transcriber inside the inference lane. The lane is
 * taken with the request's priority and waiting callback and released by a using scope.
 * TranscribeAsync forwards with a default Meeting context. TranscribeObservedAsync adds
 * diagnostics around the gated run: it counts successes, tracks streaks of empty dictation
 * results, and records non-cancellation failures before rethrowing them.
 */
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Recognition;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// GigaAM transcriber wired via <see cref="InferenceGateExtensions.EnterAsync(IInferenceGate, TranscriptionPriority, Action?, CancellationToken)"/>,
/// so serialized inference does not depend on every caller pairing Wait, try and Release.
/// </summary>
public sealed class LocalGigaAmTranscriber(
    ILocalTranscriber gigaAm,
    IInferenceGate? inferenceGate = null,
    IDiagnosticsReporter? diagnostics = null) : ILocalTranscriber
{
    // Shared default when no gate is supplied: the same process-wide guarantee, so
    // dictation and meeting tails queue behind each other instead of racing the shared session.
    private static readonly IInferenceGate DefaultGate = new InferenceGate();

    private readonly ILocalTranscriber _gigaAm = gigaAm;
    /// <summary>
    /// Instances built without a gate all share DefaultGate, so they still serialize against each
    /// other.
    /// </summary>
    private readonly IInferenceGate _inferenceGate = inferenceGate ?? DefaultGate;
    private readonly IDiagnosticsReporter? _diagnostics = diagnostics;
    /// <summary>
    /// Counts consecutive empty dictation results. Any non-empty dictation resets it, and meeting
    /// runs never touch it. It changes after the lane has been released, so completions can
    /// overlap, hence the Interlocked calls.
    /// </summary>
    private int _emptyDictations;

    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string wavPath,
        string language,
        string? speaker,
        IProgress<double>? progress,
        CancellationToken cancellationToken) =>
        (await TranscribeObservedAsync(wavPath, language, speaker, progress,
            new TranscriptionRequestContext(), cancellationToken).ConfigureAwait(false)).Segments;

    public async Task<TranscriptionRunResult> TranscribeObservedAsync(
        string wavPath, string language, string? speaker,
        IProgress<double>? progress, TranscriptionRequestContext context, CancellationToken cancellationToken)
    {
        try
        {
            var result = await RunObservedAsync(wavPath, language, speaker, progress, context, cancellationToken)
                .ConfigureAwait(false);
            Metric("recognitions");
            if (context.Priority == TranscriptionPriority.Dictation)
            {
                // An empty dictation is normal (silence, a stray keypress), but several in a row on a healthy model
                // mean something upstream broke.
                if (result.Segments.Count == 0)
                {
                    Metric("empty_dictations");
                    // Reports only when the count reaches exactly 3. Three empties in a row give
                    // one report and a fourth gives none; a non-empty dictation must reset the
                    // streak before it can report again.
                    if (Interlocked.Increment(ref _emptyDictations) == 3)
                    {
                        Error("empty_recognition_streak");
                    }
                }
                else
                {
                    Interlocked.Exchange(ref _emptyDictations, 0);
                }
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            // Not a failure: a superseded dictation leg is the expected case and needs no diagnostics record.
            throw;
        }
        catch (Exception ex)
        {
            Error("recognition_failed", ex);
            throw;
        }
    }

    private async Task<TranscriptionRunResult> RunObservedAsync(
        string wavPath, string language, string? speaker,
        IProgress<double>? progress, TranscriptionRequestContext context, CancellationToken cancellationToken)
    {
        // The lane stays held across the whole inner call. The inner default raises
        // OnDecodeStarted only after the lane has been granted.
        using var gate = await _inferenceGate.EnterAsync(context.Priority, context.OnGateWaiting, cancellationToken)
            .ConfigureAwait(false);
        // The inner call always receives the fixed "ru" code, whatever language was requested, and
        // the returned engine is overwritten with GigaAm.
        return await _gigaAm.TranscribeObservedAsync(
                wavPath, "ru", speaker, progress, context, cancellationToken)
            .ConfigureAwait(false) with { Engine = LocalEngine.GigaAm };
    }

    public async Task WarmUpAsync(CancellationToken cancellationToken)
    {
        // Warm-up takes the lane at Meeting priority, so any queued dictation requests are granted
        // before it.
        using var gate = await _inferenceGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        await _gigaAm.WarmUpAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Reporter failures are swallowed, so diagnostics can neither fail a successful recognition
    /// nor replace the exception being rethrown.
    /// </summary>
    private void Metric(string counter) { try { _diagnostics?.Increment(counter, 1); } catch { /* metrics best-effort */ } }
    private void Error(string code, Exception? error = null)
    { try { _diagnostics?.RecordError(code, error); } catch { /* best-effort */ } }
}
