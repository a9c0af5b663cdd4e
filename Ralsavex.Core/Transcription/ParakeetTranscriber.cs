/*
 * Transcribes a WAV file locally with a Parakeet transducer model run by sherpa-onnx. A request
 * checks the file, returns no segments for audio under 1024 bytes, registers with the update
 * maintenance gate and gets a prepared file from the preparer. On a pool thread it reads 16 kHz
 * mono samples in blocks, splits them into speech pieces with a Silero VAD, merges the pieces into
 * windows and decodes each window through the shared decode throttle. Loaded recognizers live in
 * an idle cache keyed by thread count and model directory; each run leases one, and a one-minute
 * timer prunes idle entries unless maintenance holds the gate. After Dispose, any call that
 * reaches the model check throws ObjectDisposedException.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using SherpaOnnx;

namespace Ralsavex.Core.Transcription;

/// <summary>Local NVIDIA Parakeet recognition, run by sherpa-onnx in this process.</summary>
public sealed class ParakeetTranscriber : IWhisperTranscriber, IDisposable
{
    private const int BlockSeconds = 10;
    /// <summary>
    /// The prepared file must have this rate, and the recognizer's features use it; it also turns
    /// sample counts into seconds, e.g. 160000 samples are 10 s.
    /// </summary>
    private const int SampleRate = 16000;

    private readonly IPcmAudioPreparer _preparer;
    private readonly ParakeetVariant _variant;
    private readonly Func<string> _modelDirectoryProvider;
    private readonly Func<string> _vadDirectoryProvider;
    private readonly int _numThreads;
    private readonly ILogger<ParakeetTranscriber>? _log;
    private readonly OnnxRuntimeTelemetryGuard _telemetry;
    /// <summary>
    /// Recognizers stay cached between runs and use the same idle timeout as GigaAm; the key
    /// includes the thread count, so one model loaded with 1 thread and with 4 threads makes two
    /// entries.
    /// </summary>
    private readonly IdleModelCache<LoadedModel> _models = new(GigaAmTranscriber.IdleUnloadAfter);
    /// <summary>
    /// One throttle per instance, so decodes from concurrent runs of this transcriber pass through
    /// the same gate.
    /// </summary>
    private readonly RecordingDecodeThrottle _throttle = new();
    private readonly Timer _idleTimer;
    /// <summary>
    /// Stays 0 while the instance is live; Dispose sets it to 1 with Interlocked, and
    /// RequireInstalledModel reads it with Volatile.Read.
    /// </summary>
    private int _disposed;

    public ParakeetTranscriber(
        IPcmAudioPreparer preparer,
        ParakeetVariant variant,
        Func<string>? modelDirectoryProvider = null,
        Func<string>? vadDirectoryProvider = null,
        int? numThreads = null,
        ILogger<ParakeetTranscriber>? log = null,
        OnnxRuntimeTelemetryGuard? telemetry = null)
    {
        _preparer = preparer;
        _variant = variant;
        _modelDirectoryProvider = modelDirectoryProvider ?? (() => ParakeetModel.Directory(variant));
        // The VAD model defaults to the Parakeet model directory, and a null directory becomes an
        // empty string.
        _vadDirectoryProvider = vadDirectoryProvider ?? (() => _modelDirectoryProvider() ?? "");
        // Unless a thread count is given, it is derived from the processor count by the same rule
        // GigaAm uses.
        _numThreads = numThreads ?? GigaAmTranscriber.DefaultThreads(Environment.ProcessorCount);
        _log = log;
        _telemetry = telemetry ?? OnnxRuntimeTelemetryGuard.Process;
        // The timer first fires after one minute and then every minute. It skips pruning while
        // update maintenance holds the gate, and it logs failures instead of letting them escape
        // the timer callback.
        _idleTimer = new Timer(_ =>
        {
            try
            {
                if (!UpdateMaintenanceGate.IsHeld)
                    _models.Prune();
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "Parakeet idle unload failed");
            }
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Ultra maps to ParakeetUltra, and any other variant maps to ParakeetV3.
    /// </summary>
    public LocalEngine Engine =>
        _variant == ParakeetVariant.Ultra ? LocalEngine.ParakeetUltra : LocalEngine.ParakeetV3;

    /// <summary>
    /// Uses a default context: Meeting priority, no callbacks and no engine override. It returns
    /// only the segments.
    /// </summary>
    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string wavPath, string language, string? speaker, IProgress<double>? progress, CancellationToken cancellationToken)
        => (await TranscribeObservedAsync(wavPath, language, speaker, progress, new TranscriptionRequestContext(), cancellationToken).ConfigureAwait(false)).Segments;

    /// <summary>
    /// Loads the recognizer into the cache on a pool thread and releases the lease at once, so the
    /// model stays cached until the idle timer prunes it. The thread count follows the current
    /// recording state.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken)
    {
        using var activity = await EnterActivityAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() =>
        {
            using var unused = Acquire();
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TranscriptionRunResult> TranscribeObservedAsync(
        string wavPath, string language, string? speaker, IProgress<double>? progress,
        TranscriptionRequestContext context, CancellationToken cancellationToken)
    {
        if (!File.Exists(wavPath))
            throw new FileNotFoundException("Audio file not found: " + wavPath, wavPath);
        // Files with under 1024 bytes of audio finish at once: completion is reported and an empty
        // result is returned, without waiting for the gate or loading a model.
        if (AudioPresence.MeasureAudioBytes(wavPath) < 1024)
        {
            progress?.Report(1.0);
            return new TranscriptionRunResult(Array.Empty<TranscriptSegment>(), Engine);
        }

        // The activity covers preparation, decoding and cleanup of the prepared file.
        using var activity = await EnterActivityAsync(cancellationToken).ConfigureAwait(false);
        // Checked before preparation, so a missing model fails before any audio is converted.
        RequireInstalledModel();
        var prepared = await _preparer.PrepareAsync(wavPath, cancellationToken).ConfigureAwait(false);
        try
        {
            // Native decoding is synchronous, so it runs on a pool thread.
            return await Task.Run(() => Run(prepared, speaker, progress, context, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The prepared file is deleted only when it is a different path from the input
            // (case-insensitive), so the caller's own file is kept.
            if (!string.Equals(prepared, wavPath, StringComparison.OrdinalIgnoreCase))
                TryDelete(prepared);
        }
    }

    /// <summary>Waits until no update maintenance holds the gate, then registers an activity.</summary>
    private static async Task<IDisposable> EnterActivityAsync(CancellationToken ct)
    {
        // Polls every 200 ms. Cancellation ends the wait with an OperationCanceledException,
        // either from the check or from Task.Delay.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var activity = UpdateMaintenanceGate.TryEnterActivity();
            if (activity != null)
                return activity;
            await Task.Delay(200, ct).ConfigureAwait(false);
        }
    }

    private TranscriptionRunResult Run(
        string preparedPath, string? speaker,
        IProgress<double>? progress, TranscriptionRequestContext context, CancellationToken ct)
    {
        using var reader = new WaveFileReader(preparedPath);
        if (reader.WaveFormat.SampleRate != SampleRate || reader.WaveFormat.Channels != 1)
            throw new AudioFormatException("Parakeet ждёт 16 кГц моно.");
        // Used to cap the end of the last window, e.g. 480000 samples give 30 s.
        var totalDuration = reader.SampleCount / (double)SampleRate;

        // Kept in a local because the throttle may swap it for a lease with another thread count
        // through ref; the outer finally disposes whichever lease is current.
        var model = Acquire();
        try
        {
            // Each run creates its own VAD and disposes it when the run ends.
            using var vad = new GigaAmTranscriber.SherpaVad(CreateVad());
            ct.ThrowIfCancellationRequested();

            // The priority scope captures this pool thread, and Update must later be called on it.
            // decodeStarted records whether any native inference has begun.
            bool decodeStarted = false; var priority = new SynchronousNativePriority();
            try
            {
                // Runs before every native inference. It lowers or restores the thread priority to
                // match the recording state and fires OnDecodeStarted only the first time.
                Action beforeInference = () =>
                {
                    priority.Update(RecordingWorkload.IsRecording);
                    if (!decodeStarted) { decodeStarted = true; context.OnDecodeStarted?.Invoke(); }
                };
                // Progress is wrapped so the pipeline can never report completion; 1.0 is reported
                // only after the last window.
                var pieces = GigaAmPipeline.Pieces(
                    ReadBlocks(reader.ToSampleProvider()), reader.SampleCount, vad,
                    progress == null ? null : new BelowDone(progress), ct, SampleRate, window: GigaAmTranscriber.VadWindow,
                    beforeNativeInference: beforeInference);
                var segments = new List<TranscriptSegment>();
                foreach (var window in ParakeetWindows.Merge(pieces))
                {
                    ct.ThrowIfCancellationRequested();
                    // Waits for the gate, swaps the lease if the recording state now calls for a
                    // different thread count, then decodes the window's samples.
                    var result = _throttle.Decode(
                        ref model, _numThreads, m => m.Threads, threads => Acquire(threads),
                        decodeStarted, context, beforeInference,
                        m => Decode(m.Recognizer, window.Samples), ct);
                    // Window times come from sample offsets. For example, a window at sample
                    // 320000 with 160000 samples spans 20–30 s, and its end is capped at the
                    // recording's duration.
                    var start = window.StartSample / (double)SampleRate;
                    var end = Math.Min(totalDuration, start + window.Samples.Length / (double)SampleRate);
                    segments.AddRange(ParakeetPhrases.Build(result, start, end, speaker));
                }
                progress?.Report(1.0);
                return new TranscriptionRunResult(segments, Engine);
            }
            finally { priority?.Dispose(); }
        }
        finally { model.Dispose(); }
    }

    /// <summary>Reads the recording in blocks of up to 10 seconds of samples.</summary>
    private static IEnumerable<float[]> ReadBlocks(ISampleProvider provider)
    {
        // 160000 floats hold 10 s at 16 kHz. Each read is copied into its own array because the
        // buffer is reused by the next read; the last block may be shorter, and a read of 0 ends
        // the sequence.
        var buffer = new float[160000];
        while (true)
        {
            int n = provider.Read(buffer, 0, buffer.Length);
            if (n <= 0) yield break;
            var block = new float[n];
            Array.Copy(buffer, block, n);
            yield return block;
        }
    }

    private static ParakeetDecodeResult Decode(OfflineRecognizer recognizer, float[] samples)
    {
        // A fresh stream is used per window. Null text, tokens, timestamps or durations from the
        // native result become empty values.
        using var stream = recognizer.CreateStream();
        stream.AcceptWaveform(SampleRate, samples);
        recognizer.Decode(stream);
        var result = stream.Result;
        return new ParakeetDecodeResult(
            result.Text ?? string.Empty,
            result.Tokens ?? Array.Empty<string>(),
            result.Timestamps ?? Array.Empty<float>(),
            result.Durations ?? Array.Empty<float>());
    }

    private IdleModelCache<LoadedModel>.Lease Acquire(int? requestedThreads = null)
    {
        var dir = RequireInstalledModel();
        // An explicit thread count wins; otherwise 1 thread is used while recording and the
        // configured count otherwise.
        var threads = requestedThreads ?? (RecordingWorkload.IsRecording ? 1 : _numThreads);
        // The key is "threads:dir", so a change of thread count or model directory selects a
        // different cached recognizer.
        return _models.Acquire(
            $"{threads}:{dir}", () => new LoadedModel(Load(dir, threads), threads));
    }

    private string RequireInstalledModel()
    {
        // Called on every run and every load. It rejects use after Dispose and makes sure ONNX
        // Runtime telemetry is disabled before native code is used.
        ObjectDisposedException.ThrowIf(
            Volatile.Read(ref _disposed) != 0, this);
        _telemetry.EnsureDisabled(_log);
        var dir = _modelDirectoryProvider();
        // A blank directory or an incomplete install raises ParakeetModelMissingException for this
        // variant.
        if (string.IsNullOrWhiteSpace(dir) || !ParakeetModel.IsInstalled(_variant, dir))
            throw new ParakeetModelMissingException(_variant);
        return dir;
    }

    private OfflineRecognizer Load(string dir, int threads)
    {
        var watch = Stopwatch.StartNew();
        // Configures 128-dim features at 16 kHz, the int8 encoder, decoder and joiner, CPU
        // execution and greedy search.
        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = SampleRate;
        config.FeatConfig.FeatureDim = 128;
        config.ModelConfig.Transducer.Encoder = NativeFile(dir, "encoder.int8.onnx");
        config.ModelConfig.Transducer.Decoder = NativeFile(dir, "decoder.int8.onnx");
        config.ModelConfig.Transducer.Joiner = NativeFile(dir, "joiner.int8.onnx");
        config.ModelConfig.Tokens = NativeFile(dir, "tokens.txt");
        config.ModelConfig.NumThreads = threads;
        config.ModelConfig.Provider = "cpu";
        config.ModelConfig.Debug = 0;
        config.ModelConfig.ModelType = "nemo_transducer";
        config.DecodingMethod = "greedy_search";

        OfflineRecognizer recognizer;
        // Only native-loading failures are turned into ParakeetLoadException with a reinstall
        // message; other exceptions pass through unchanged.
        try { recognizer = new OfflineRecognizer(config); }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException
                                      or EntryPointNotFoundException or SEHException)
        {
            _log?.LogError(ex, "Parakeet: native runtime (sherpa-onnx / onnxruntime) failed to load");
            throw new ParakeetLoadException(
                "Не удалось запустить локальное распознавание Parakeet. Переустановите Ralsavex.", ex);
        }
        // A null native handle means sherpa-onnx did not accept the model files, so the user is
        // asked to download the model again.
        if (GigaAmTranscriber.NativeHandleIsNull(recognizer))
        {
            _log?.LogError("Parakeet: sherpa-onnx rejected the model in {Dir}", dir);
            throw new ParakeetLoadException(
                $"Не удалось загрузить модель {ParakeetModel.DisplayName(_variant)}. " +
                "Скачайте её заново в Настройках → Модель.");
        }
        _log?.LogInformation(
            "Parakeet: {Model} loaded in {Elapsed:F2}s, threads={Threads}, provider=cpu",
            ParakeetModel.DisplayName(_variant), watch.Elapsed.TotalSeconds, threads);
        return recognizer;
    }

    private VoiceActivityDetector CreateVad()
    {
        // The VAD reads silero_vad.onnx from the VAD directory, and a null native handle becomes a
        // load exception.
        var vad = GigaAmTranscriber.CreateSileroVad(NativeFile(_vadDirectoryProvider(), "silero_vad.onnx"));
        if (GigaAmTranscriber.NativeHandleIsNull(vad))
            throw new ParakeetLoadException("Не удалось загрузить детектор речи. Переустановите Ralsavex.");
        return vad;
    }

    private static string NativeFile(string dir, string file) =>
        GigaAmModel.NativePath(Path.Combine(dir, file));

    public void Dispose()
    {
        // Only the first call disposes the timer and the cache; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _idleTimer.Dispose();
        _models.Dispose();
    }

    private static void TryDelete(string path)
    {
        // Only IO and access errors are ignored, which can leave the temporary file on disk.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Stores the thread count the recognizer was built with, so the throttle can tell whether it
    /// needs a reload.
    /// </summary>
    private sealed record LoadedModel(OfflineRecognizer Recognizer, int Threads) : IDisposable
    {
        public void Dispose() => Recognizer.Dispose();
    }

    /// <summary>Keeps reported progress below completion; completion is reported once all
    /// windows are decoded.</summary>
    private sealed class BelowDone : IProgress<double>
    {
        private readonly IProgress<double> _inner;
        public BelowDone(IProgress<double> inner) => _inner = inner;
        /// <summary>
        /// Any value is capped at 0.99, e.g. a report of 1.0 becomes 0.99.
        /// </summary>
        public void Report(double value) => _inner.Report(Math.Min(value, 0.99));
    }
}
