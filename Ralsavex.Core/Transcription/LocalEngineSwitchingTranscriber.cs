/*
 * Sends each transcription request to one local engine and records diagnostics around it.
 * TranscribeObservedAsync wraps RunObservedAsync with counters and error reports. RunObservedAsync
 * takes the engine forced by the request context, or otherwise asks GigaAmEnginePolicy.Choose
 * using the dictation or general preference and install checks, then delegates and stamps the
 * engine on the result. Only a GigaAmLoadException, with Whisper installed and no forced engine,
 * retries on Whisper. The only mutable state is the empty-dictation streak, updated with
 * Interlocked because calls may overlap.
 */
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.App;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Transcription;

// Routes recognition to the local engine chosen in Settings (GigaAM, Parakeet or Whisper) and
// falls back to Whisper when GigaAM fails to load.
public sealed class LocalEngineSwitchingTranscriber : IWhisperTranscriber {
    private readonly IWhisperTranscriber _gigaAm;
    private readonly IWhisperTranscriber _whisper;
    /// <summary>
    /// Preference and install checks are delegates read on every request, so Settings changes apply
    /// to the next call.
    /// </summary>
    private readonly Func<LocalEngine> _preferred;
    private readonly Func<bool> _gigaAmInstalled;
    private readonly Func<bool> _whisperInstalled;
    private readonly ILogger<LocalEngineSwitchingTranscriber>? _log;
    private readonly IDiagnosticsReporter? _diagnostics;
    private readonly IWhisperTranscriber? _parakeetV3;
    private readonly IWhisperTranscriber? _parakeetUltra;
    /// <summary>
    /// Consulted only for Dictation priority; when it is null, dictation uses _preferred.
    /// </summary>
    private readonly Func<LocalEngine>? _dictationPreferred;
    private readonly Func<ParakeetVariant, bool>? _parakeetInstalled;
    /// <summary>
    /// Counts consecutive empty dictation results.
    /// </summary>
    private int _emptyDictations;

    public LocalEngineSwitchingTranscriber(
        IWhisperTranscriber gigaAm, IWhisperTranscriber whisper,
        Func<LocalEngine> preferred, Func<bool> gigaAmInstalled, Func<bool> whisperInstalled,
        ILogger<LocalEngineSwitchingTranscriber>? log = null, IDiagnosticsReporter? diagnostics = null,
        IWhisperTranscriber? parakeetV3 = null, IWhisperTranscriber? parakeetUltra = null,
        Func<LocalEngine>? dictationPreferred = null, Func<ParakeetVariant, bool>? parakeetInstalled = null) {
        _gigaAm = gigaAm;
        _whisper = whisper;
        _preferred = preferred;
        _gigaAmInstalled = gigaAmInstalled;
        _whisperInstalled = whisperInstalled;
        _log = log;
        _diagnostics = diagnostics;
        _parakeetV3 = parakeetV3;
        _parakeetUltra = parakeetUltra;
        _dictationPreferred = dictationPreferred;
        _parakeetInstalled = parakeetInstalled;
    }

    private IWhisperTranscriber? ParakeetFor(LocalEngine engine) =>
        engine switch {
            LocalEngine.ParakeetV3 => _parakeetV3,
            LocalEngine.ParakeetUltra => _parakeetUltra,
            _ => null,
        };

    /// <summary>
    /// Plain calls are treated as Meeting priority, so they use _preferred and leave the dictation
    /// streak alone.
    /// </summary>
    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string wavPath, string language, string speaker,
        IProgress<double>? progress, CancellationToken cancellationToken) =>
        (await TranscribeObservedAsync(
                wavPath,
                language,
                speaker,
                progress,
                new TranscriptionRequestContext(TranscriptionPriority.Meeting),
                cancellationToken)
            .ConfigureAwait(false))
        .Segments;

    public async Task<TranscriptionRunResult> TranscribeObservedAsync(
        string wavPath, string language, string speaker,
        IProgress<double>? progress, TranscriptionRequestContext context, CancellationToken cancellationToken) {
        try {
            var result = await RunObservedAsync(
                wavPath, language, speaker, progress, context, cancellationToken).ConfigureAwait(false);
            Metric("recognitions");
            // Three empty dictations in a row report the streak exactly once, when the count
            // reaches 3; a fourth makes it 4 with no report, and any non-empty dictation resets it
            // to 0. Meeting results never touch it.
            if (context.Priority == TranscriptionPriority.Dictation && result.Segments.Count == 0) {
                Metric("empty_dictations");
                if (Interlocked.Increment(ref _emptyDictations) == 3) {
                    Error("empty_recognition_streak");
                }
            } else if (context.Priority == TranscriptionPriority.Dictation) {
                Interlocked.Exchange(ref _emptyDictations, 0);
            }
            return result;
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception error) {
            // GigaAM load failures that fell back to Whisper never reach this handler.
            Error("recognition_failed", error);
            throw;
        }
    }

    private async Task<TranscriptionRunResult> RunObservedAsync(
        string wavPath, string language, string speaker,
        IProgress<double>? progress, TranscriptionRequestContext context, CancellationToken cancellationToken) {
        // Read once, so the engine choice and the fallback decision agree.
        var whisperInstalled = _whisperInstalled();
        var forced = context.ForceEngine;
        var userPreference = (context.Priority == TranscriptionPriority.Dictation
                                 && _dictationPreferred is not null)
            ? _dictationPreferred()
            : _preferred();
        string? reason;
        LocalEngine engine;
        // A forced engine bypasses the policy and, through the catch filter below, also disables
        // the Whisper fallback.
        if (forced is { } explicitEngine) {
            engine = explicitEngine;
            reason = null;
        } else {
            (engine, reason) = GigaAmEnginePolicy.Choose(
                userPreference, language, _gigaAmInstalled(), whisperInstalled, _parakeetInstalled);
        }
        if (reason is not null) _log?.LogWarning("Using {Engine}: {Reason}", engine, reason);
        var parakeet = ParakeetFor(engine);
        if (parakeet is not null) {
            var parakeetResult = await parakeet.TranscribeObservedAsync(
                wavPath, language, speaker, progress, context, cancellationToken).ConfigureAwait(false);
            // The record copy overwrites Engine with the engine that actually ran.
            return parakeetResult with { Engine = engine };
        }
        if (engine == LocalEngine.Whisper) {
            var whisperResult = await _whisper.TranscribeObservedAsync(
                wavPath, language, speaker, progress, context, cancellationToken).ConfigureAwait(false);
            return whisperResult with { Engine = LocalEngine.Whisper };
        }
        try {
            var gigaResult = await _gigaAm.TranscribeObservedAsync(
                wavPath, language, speaker, progress, context, cancellationToken).ConfigureAwait(false);
            return gigaResult with { Engine = LocalEngine.GigaAm };
        } catch (GigaAmLoadException error) when (whisperInstalled && forced is null) {
            _log?.LogWarning(error, "GigaAM failed to load, using Whisper");
            var whisperResult = await _whisper.TranscribeObservedAsync(
                wavPath, language, speaker, progress, context, cancellationToken).ConfigureAwait(false);
            return whisperResult with { Engine = LocalEngine.Whisper };
        }
    }

    public async Task WarmUpAsync(CancellationToken cancellationToken) {
        // Contour always warms GigaAM; otherwise GigaAM is warmed when it is preferred and
        // installed, and Whisper is warmed unless the preference maps to a present Parakeet
        // transcriber, which gets no warm-up here.
        if (AppConstants.Profile.Name == "contour"
            || (_preferred() == LocalEngine.GigaAm && _gigaAmInstalled()))
            await _gigaAm.WarmUpAsync(cancellationToken).ConfigureAwait(false);
        else if (ParakeetFor(_preferred()) is null)
            await _whisper.WarmUpAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Failures in diagnostics are swallowed so that reporting cannot change a recognition's
    /// outcome.
    /// </summary>
    private void Metric(string counter) {
        try { _diagnostics?.Increment(counter); } catch { }
    }

    private void Error(string code, Exception? error = null) {
        try { _diagnostics?.RecordError(code, error); } catch { }
    }
}
