/*
 * Transcribes a WAV file into segments for one speaker, using a local sherpa-onnx transducer
 * recognizer and a Silero voice-activity detector. TranscribeObservedAsync checks the file and its
 * audio size, then waits until UpdateMaintenanceGate admits activity. It then verifies the model
 * files, has the preparer produce the input for decoding, and runs Run on a pool thread. Run
 * streams 10-second sample blocks into GigaAmPipeline, which feeds the detector and hands each
 * speech piece to RecordingDecodeThrottle for decoding with a leased recognizer. Recognizers live
 * in an IdleModelCache keyed by thread count and directory, and a one-minute timer prunes a model
 * left unused for 15 minutes.
 */
using System.Diagnostics;
using System.IO;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using SherpaOnnx;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// Local Russian transcriber on GigaAM transducer (official sherpa-onnx int8).
/// </summary>
public sealed class GigaAmTranscriber : IWhisperTranscriber, IDisposable
{
    /// <summary>
    /// The single rate used in four places: the format check, the block size, the recognizer and
    /// detector configs, and every AcceptWaveform call.
    /// </summary>
    public const int SampleRate = 16000;

    /// <summary>silero_vad.onnx reads 512-sample windows.</summary>
    public const int VadWindow = 512;

    /// <summary>GigaAM encoder input features are 64-bin log-mel.</summary>
    public const int FeatureDim = 64;

    /// <summary>
    /// One block is SampleRate * BlockSeconds = 160000 floats.
    /// </summary>
    private const int BlockSeconds = 10;

    /// <summary>
    /// Because the timer ticks once a minute, a model is unloaded between 15 and about 16 minutes
    /// after its last lease is released.
    /// </summary>
    public static readonly TimeSpan IdleUnloadAfter = TimeSpan.FromMinutes(15);

    private readonly IPcmAudioPreparer _preparer;
    private readonly Func<string> _modelDirectoryProvider;
    private readonly int _numThreads;
    private readonly ILogger<GigaAmTranscriber>? _log;
    private readonly OnnxRuntimeTelemetryGuard _telemetry;
    /// <summary>
    /// Keys have the form "threads:dir", so a change in either the thread count or the model
    /// directory loads a new recognizer.
    /// </summary>
    private readonly IdleModelCache<LoadedModel> _models = new(IdleUnloadAfter);
    private readonly RecordingDecodeThrottle _throttle = new();
    /// <summary>
    /// Fires first after one minute and then every minute; Dispose stops it.
    /// </summary>
    private readonly Timer _idleTimer;
    /// <summary>
    /// Nonzero once Dispose has run; it is an int so Interlocked.Exchange can set it and
    /// Volatile.Read can check it.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Set to true by Load or CreateVad when the native runtime or a model fails to load; nothing
    /// here resets it.
    /// </summary>
    private volatile bool _loadFailed;

    public bool LoadFailed => _loadFailed;

    public GigaAmTranscriber(
        IPcmAudioPreparer preparer,
        Func<string>? modelDirectoryProvider = null,
        int? numThreads = null,
        ILogger<GigaAmTranscriber>? log = null,
        OnnxRuntimeTelemetryGuard? telemetry = null)
    {
        _preparer = preparer;
        _modelDirectoryProvider = modelDirectoryProvider ?? GigaAmModel.ResolveForLoad;
        // For example, 8 logical cores give 4 threads, 6 give 3, and 2 give the floor of 2.
        _numThreads = numThreads ?? DefaultThreads(Environment.ProcessorCount);
        _log = log;
        _telemetry = telemetry ?? OnnxRuntimeTelemetryGuard.Process;
        _idleTimer = new Timer(
            _ =>
            {
                try
                {
                    // Pruning is skipped while the update maintenance gate is held, and the next
                    // tick tries again.
                    if (!UpdateMaintenanceGate.IsHeld)
                        _models.Prune();
                }
                catch (Exception ex)
                {
                    // Exceptions are caught and logged so that a failure inside the timer callback
                    // does not go unhandled on the timer thread.
                    _log?.LogWarning(ex, "GigaAM idle unload failed");
                }
            },
            null,
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Halves the logical core count and clamps the result to the range 2 to 4: 1 core gives 2, 6
    /// give 3, 16 give 4.
    /// </summary>
    public static int DefaultThreads(int logicalCores) =>
        Math.Max(2, Math.Min(4, logicalCores / 2));

    /// <summary>
    /// Accepts null, blank, "ru" or "auto", ignoring case; any other value only triggers a warning
    /// in TranscribeObservedAsync, and transcription still proceeds.
    /// </summary>
    public static bool SupportsLanguage(string? language) =>
        string.IsNullOrWhiteSpace(language)
        || string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase)
            || string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs at meeting priority and returns only the segments, dropping the engine tag.
    /// </summary>
    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string wavPath,
        string? language,
        string speaker,
        IProgress<double>? progress,
        CancellationToken cancellationToken) =>
        (await TranscribeObservedAsync(
                wavPath,
                language,
                speaker,
                progress,
                new TranscriptionRequestContext(TranscriptionPriority.Meeting),
                cancellationToken)
            .ConfigureAwait(false)).Segments;

    /// <summary>
    /// Acquires a lease and disposes it at once, so the recognizer gets loaded and stays cached
    /// until it goes idle. Acquire picks 1 thread while recording, so a warm-up during recording
    /// loads that variant.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken)
    {
        using IDisposable? activity = await EnterActivityAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(
                () =>
                {
                    using IdleModelCache<LoadedModel>.Lease _ = Acquire();
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<TranscriptionRunResult> TranscribeObservedAsync(
        string wavPath,
        string? language,
        string speaker,
        IProgress<double>? progress,
        TranscriptionRequestContext context,
        CancellationToken cancellationToken)
    {
        // This check runs before any gate, model or preparer work.
        if (!File.Exists(wavPath))
            throw new FileNotFoundException("Audio file not found: " + wavPath, wavPath);
        // With under 1024 bytes of audio, the method reports full progress and returns an empty
        // result without loading anything.
        if (AudioPresence.MeasureAudioBytes(wavPath) < 1024L)
        {
            progress?.Report(1.0);
            return new TranscriptionRunResult([], LocalEngine.GigaAm);
        }
        if (!SupportsLanguage(language))
            _log?.LogWarning("GigaAM: Russian-only model requested for {Language}", language);

        using IDisposable? activity = await EnterActivityAsync(cancellationToken).ConfigureAwait(false);
        // Verifying before preparing means a missing or damaged model fails before any audio
        // conversion happens.
        await Task.Run(RequireVerifiedModel, cancellationToken).ConfigureAwait(false);
        // The prepared path may equal the input path; only a different path is deleted afterwards.
        string prepared = await _preparer.PrepareAsync(wavPath, cancellationToken).ConfigureAwait(false);
        try
        {
            // Decoding is synchronous native work, so it runs on the thread pool.
            return await Task.Run(() => Run(prepared, speaker, progress, context, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            if (!string.Equals(prepared, wavPath, StringComparison.OrdinalIgnoreCase))
                TryDelete(prepared);
        }
    }

    /// <summary>
    /// Polls every 200 ms until the maintenance gate admits activity. Cancellation surfaces as
    /// OperationCanceledException, and the caller disposes the returned handle to leave.
    /// </summary>
    private static async Task<IDisposable> EnterActivityAsync(CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            IDisposable? entered = UpdateMaintenanceGate.TryEnterActivity();
            if (entered is not null)
                return entered;
            await Task.Delay(200, ct).ConfigureAwait(false);
        }
    }

    private TranscriptionRunResult Run(
        string preparedPath,
        string speaker,
        IProgress<double>? progress,
        TranscriptionRequestContext context,
        CancellationToken ct)
    {
        using var reader = new WaveFileReader(preparedPath);
        // Accepts only 16 kHz mono input; any other prepared format raises AudioFormatException.
        if (reader.WaveFormat.SampleRate != SampleRate || reader.WaveFormat.Channels != 1)
            throw new AudioFormatException("GigaAM ждёт 16 кГц моно.");

        // The lease sits in a local variable because the throttle receives it by ref and may
        // replace it; finally disposes whichever lease is current at the end.
        IdleModelCache<LoadedModel>.Lease model = Acquire();
        try
        {
            // A fresh detector is built for each run from the leased model's directory.
            using var vad = new SherpaVad(CreateVad(model.Value.Directory));
            ct.ThrowIfCancellationRequested();

            // Both callbacks share this flag, so OnDecodeStarted fires at most once per run.
            bool decodeStarted = false;
            using var priority = new SynchronousNativePriority();
            IReadOnlyList<TranscriptSegment> segments = GigaAmPipeline.Run(
                ReadBlocks(reader.ToSampleProvider()),
                reader.SampleCount,
                vad,
                piece =>
                {
                    ct.ThrowIfCancellationRequested();
                    // The throttle gets the configured thread count, a reader for a lease's thread
                    // count and a factory that acquires a lease for a given count; passing the
                    // lease by ref lets it swap leases.
                    return _throttle.Decode(
                        ref model,
                        _numThreads,
                        static loaded => loaded.Threads,
                        threads => Acquire(threads),
                        decodeStarted,
                        context,
                        () =>
                        {
                            // Refreshes the native priority from the current recording state and
                            // raises OnDecodeStarted the first time either callback runs.
                            priority.Update(RecordingWorkload.IsRecording);
                            if (!decodeStarted)
                            {
                                decodeStarted = true;
                                context.OnDecodeStarted?.Invoke();
                            }
                        },
                        loaded => Decode(loaded.Recognizer, piece),
                        ct);
                },
                speaker,
                progress,
                ct,
                SampleRate,
                VadWindow,
                () =>
                {
                    // The same priority refresh and first-decode notification, invoked by the
                    // pipeline instead of the throttle.
                    priority.Update(RecordingWorkload.IsRecording);
                    if (!decodeStarted)
                    {
                        decodeStarted = true;
                        context.OnDecodeStarted?.Invoke();
                    }
                });
            return new TranscriptionRunResult(segments, LocalEngine.GigaAm);
        }
        finally
        {
            // Releases the pin only; the recognizer stays cached until it goes idle or is
            // replaced.
            model.Dispose();
        }
    }

    /// <summary>
    /// Lazily reuses one buffer and copies each read into an array of the exact size, so yielded
    /// blocks stay valid after the next read. For example, 25 s of audio yields 160000, 160000 and
    /// 80000 samples.
    /// </summary>
    private static IEnumerable<float[]> ReadBlocks(ISampleProvider provider)
    {
        var buffer = new float[SampleRate * BlockSeconds];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            var piece = new float[read];
            Array.Copy(buffer, piece, read);
            yield return piece;
        }
    }

    /// <summary>
    /// Creates a new stream for each piece; a null result text becomes an empty string.
    /// </summary>
    private static string Decode(OfflineRecognizer recognizer, float[] samples)
    {
        using OfflineStream stream = recognizer.CreateStream();
        stream.AcceptWaveform(SampleRate, samples);
        recognizer.Decode(stream);
        return stream.Result.Text ?? string.Empty;
    }

    /// <summary>
    /// An explicit thread count wins; otherwise the count is 1 while recording and _numThreads when
    /// not. Every call re-verifies the model files, and load runs only when the key "threads:dir"
    /// differs from the cached one.
    /// </summary>
    private IdleModelCache<LoadedModel>.Lease Acquire(int? requestedThreads = null)
    {
        string dir = RequireVerifiedModel();
        int threads = requestedThreads
            ?? (RecordingWorkload.IsRecording ? 1 : _numThreads);
        return _models.Acquire(
            $"{threads}:{dir}",
            () => new LoadedModel(Load(dir, threads), dir, threads));
    }

    /// <summary>
    /// Runs its checks in this order: disposed state, telemetry guard, directory lookup,
    /// completeness and integrity. A missing file raises GigaAmModelMissingException, and a failed
    /// integrity check raises GigaAmLoadException.
    /// </summary>
    private string RequireVerifiedModel()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        _telemetry.EnsureDisabled(_log);
        string dir = _modelDirectoryProvider();
        if (!GigaAmModel.IsComplete(dir))
            throw new GigaAmModelMissingException();

        GigaAmModel.Integrity state = GigaAmModel.Verify(dir);
        if (state != GigaAmModel.Integrity.Valid)
            throw new GigaAmLoadException(GigaAmModel.DamagedText(
                Core.App.AppConstants.Profile.IsCustomServerBuild));
        return dir;
    }

    /// <summary>
    /// Configures a CPU greedy-search transducer from the int8 encoder plus the decoder, joiner and
    /// tokens files, and times the load for the log.
    /// </summary>
    private OfflineRecognizer Load(string dir, int threads)
    {
        var sw = Stopwatch.StartNew();
        var cfg = new OfflineRecognizerConfig();
        cfg.FeatConfig.SampleRate = SampleRate;
        cfg.FeatConfig.FeatureDim = FeatureDim;
        cfg.ModelConfig.Transducer.Encoder = NativeFile(dir, "encoder.int8.onnx");
        cfg.ModelConfig.Transducer.Decoder = NativeFile(dir, "decoder.onnx");
        cfg.ModelConfig.Transducer.Joiner = NativeFile(dir, "joiner.onnx");
        cfg.ModelConfig.Tokens = NativeFile(dir, "tokens.txt");
        cfg.ModelConfig.NumThreads = threads;
        cfg.ModelConfig.Provider = "cpu";
        cfg.ModelConfig.Debug = 0;
        cfg.ModelConfig.ModelType = "nemo_transducer";
        cfg.DecodingMethod = "greedy_search";

        OfflineRecognizer recognizer;
        try
        {
            recognizer = new OfflineRecognizer(cfg);
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException
                                       or System.Runtime.InteropServices.SEHException)
        {
            _log?.LogError(ex, "GigaAM: native runtime (sherpa-onnx / onnxruntime) failed to load");
            _loadFailed = true;
            throw new GigaAmLoadException("Не удалось запустить локальное распознавание GigaAM. Переустановите Ralsavex.", ex);
        }
        // The constructor can return a wrapper without throwing, so the native handle is checked
        // separately.
        if (NativeHandleIsNull(recognizer))
        {
            _log?.LogError("GigaAM: sherpa-onnx rejected the verified model");
            _loadFailed = true;
            throw new GigaAmLoadException("Не удалось загрузить модель GigaAM. Переустановите Ralsavex.");
        }

        _log?.LogInformation(
            "GigaAM: verified model loaded in {Elapsed:F2}s, threads={Threads}, provider=cpu",
            sw.Elapsed.TotalSeconds,
            threads);
        return recognizer;
    }

    private VoiceActivityDetector CreateVad(string dir)
    {
        // The detector model sits in the same directory as the recognizer files.
        VoiceActivityDetector vad = CreateSileroVad(NativeFile(dir, "silero_vad.onnx"));
        if (NativeHandleIsNull(vad))
        {
            _loadFailed = true;
            throw new GigaAmLoadException("Не удалось загрузить детектор речи GigaAM. Переустановите Ralsavex.");
        }
        return vad;
    }

    /// <summary>
    /// Uses a speech threshold of 0.5, at least 0.1 s of silence to end a segment, at least 0.25 s
    /// of speech, at most 20 s per segment, and a 60 s buffer.
    /// </summary>
    internal static VoiceActivityDetector CreateSileroVad(string nativeModelPath)
    {
        var cfg = new VadModelConfig();
        cfg.SileroVad.Model = nativeModelPath;
        cfg.SileroVad.Threshold = 0.5f;
        cfg.SileroVad.MinSilenceDuration = 0.1f;
        cfg.SileroVad.MinSpeechDuration = 0.25f;
        cfg.SileroVad.WindowSize = VadWindow;
        cfg.SileroVad.MaxSpeechDuration = 20f;
        cfg.SampleRate = SampleRate;
        cfg.NumThreads = 1;
        cfg.Provider = "cpu";
        cfg.Debug = 0;
        return new VoiceActivityDetector(cfg, bufferSizeInSeconds: 60f);
    }

    /// <summary>
    /// Native path of a model file for sherpa-onnx.
    /// </summary>
    private static string NativeFile(string dir, string file) =>
        GigaAmModel.NativePath(Path.Combine(dir, file));

    /// <summary>
    /// Reads the private "_handle" field through reflection, accepting either a HandleRef or an
    /// IntPtr. If the field is absent or of another type, the method returns false.
    /// </summary>
    internal static bool NativeHandleIsNull(object wrapper)
    {
        object? handle = wrapper.GetType().GetField("_handle",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            ?.GetValue(wrapper);
        return handle is System.Runtime.InteropServices.HandleRef h
            ? h.Handle == IntPtr.Zero
            : handle is IntPtr p && p == IntPtr.Zero;
    }

    /// <summary>
    /// Adapts the sherpa-onnx detector to IGigaAmVad so GigaAmPipeline can drive it.
    /// </summary>
    internal sealed class SherpaVad : IGigaAmVad
    {
        private readonly VoiceActivityDetector _vad;
        public SherpaVad(VoiceActivityDetector vad) => _vad = vad;

        public void AcceptWaveform(float[] window) => _vad.AcceptWaveform(window);
        public bool IsEmpty() => _vad.IsEmpty();
        /// <summary>
        /// Returns the start and samples of the oldest queued speech segment without removing it;
        /// Pop removes it.
        /// </summary>
        public (long Start, float[] Samples) Front()
        {
            SpeechSegment s = _vad.Front();
            return (s.Start, s.Samples);
        }
        public void Pop() => _vad.Pop();
        public void Flush() => _vad.Flush();
        public void Dispose() => _vad.Dispose();
    }

    /// <summary>
    /// Disposing the entry disposes only the recognizer; the directory and thread count are kept
    /// for cache keys and the throttle.
    /// </summary>
    private sealed record LoadedModel(
        OfflineRecognizer Recognizer,
        string Directory,
        int Threads) : IDisposable
    {
        public void Dispose() => Recognizer.Dispose();
    }

    /// <summary>
    /// A second call does nothing. Afterwards, RequireVerifiedModel throws ObjectDisposedException,
    /// and leased recognizers are disposed by the cache once their leases are released.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _idleTimer.Dispose();
        _models.Dispose();
    }

    /// <summary>
    /// Any failure to delete the temporary prepared file is ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // best-effort only
        }
    }
}
