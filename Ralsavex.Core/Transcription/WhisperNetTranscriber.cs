using System.IO;
using System.Text.RegularExpressions;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Cpu;
using Microsoft.Extensions.Logging;
using Whisper.net;

namespace Ralsavex.Core.Transcription;

public sealed class WhisperNetTranscriber : IWhisperTranscriber
{
    private readonly IWhisperFactoryHandle _factoryHandle;
    private readonly IPcmAudioPreparer _preparer;
    private readonly Func<string> _variantProvider;
    private readonly WhisperModelRecommender? _recommender;
    private readonly IWhisperInferenceGate _gate;
    private readonly ILogger<WhisperNetTranscriber>? _log;

    /// <summary>
    /// Files whose measured audio is under 1024 bytes are not decoded; the call reports full
    /// progress and returns an empty transcript.
    /// </summary>
    internal const long MinAudioBytes = 1024;

    /// <summary>
    /// Removes tokens of the form &lt;|...|&gt; from segment text; a segment that is empty after
    /// stripping and trimming is dropped.
    /// </summary>
    private static readonly Regex SpecialTokenRegex = new(@"<\|[^|]+\|>", RegexOptions.Compiled);

    /// <param name="variantProvider">
    /// Read per call, so a model change is picked up without a restart.
    /// </param>
    /// <param name="gate">
    /// Gate that serializes inference; each request enters it at its own priority.
    /// </param>
    public WhisperNetTranscriber(
        IWhisperFactoryHandle factoryHandle,
        IPcmAudioPreparer preparer,
        Func<string> variantProvider,
        IWhisperInferenceGate gate,
        WhisperModelRecommender? recommender = null,
        ILogger<WhisperNetTranscriber>? log = null)
    {
        _factoryHandle = factoryHandle;
        _preparer = preparer;
        _variantProvider = variantProvider;
        _recommender = recommender;
        _gate = gate;
        _log = log;
    }

    /// <summary>
    /// Transcribes a WAV file using Whisper at meeting priority.
    /// </summary>
    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string wavPath, string language, string speaker,
        IProgress<double>? progress, CancellationToken cancellationToken)
        => (await TranscribeObservedAsync(wavPath, language, speaker, progress,
            new TranscriptionRequestContext(TranscriptionPriority.Meeting, null, null, null),
            cancellationToken).ConfigureAwait(false)).Segments;

    /// <summary>
    /// Observed transcription entry point. Returns the engine that actually served the
    /// request: today always `LocalEngine.Whisper` — whisper.cpp is the sole local backend.
    /// The observed wrapper is kept (rather than collapsed to a direct `TranscribeAsync`)
    /// so the gate-priority and decode-start observation hooks remain a stable, explicit contract.
    /// </summary>
    public async Task<TranscriptionRunResult> TranscribeObservedAsync(
        string wavPath, string language, string speaker,
        IProgress<double>? progress, TranscriptionRequestContext context,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(wavPath))
            throw new FileNotFoundException($"Audio file not found: {wavPath}", wavPath);

        // Measured before preparation, so an almost empty file costs no conversion, gate wait or
        // model load.
        var audioBytes = MeasureAudioBytes(wavPath);

        if (audioBytes < MinAudioBytes)
        {
            _log?.LogWarning(
                "WhisperNetTranscriber: skipping {File} — {Bytes} byte(s) of audio, below {Min}. Returning empty transcript.",
                Path.GetFileName(wavPath), audioBytes, MinAudioBytes);

            // Reports 1.0 even on the skip path, so a caller waiting for completion still sees it.
            progress?.Report(1.0);
            return new TranscriptionRunResult([], LocalEngine.Whisper);
        }

        // The prepared file is deleted in the outer finally whether decoding succeeds, fails or is
        // cancelled.
        var prepared = await _preparer.PrepareAsync(wavPath, cancellationToken).ConfigureAwait(false);
        try
        {
            // Enters the gate at the request's own priority and holds it through the whole
            // native call.
            var requestedVariant = _variantProvider();
            // Resolved before entering the gate so that the factory is acquired for the CPU-safe
            // variant from the start.
            var effectiveVariant = CpuSafeVariant(requestedVariant);
            await _gate.WaitAsync(context.Priority, context.OnGateWaiting, cancellationToken)
                .ConfigureAwait(false);
            try
            {
                var lease = await _factoryHandle.AcquireAsync(effectiveVariant, cancellationToken)
                    .ConfigureAwait(false);

                // Re-check CPU safety once the factory is loaded; if the safe variant differs,
                // swap to a lease for that variant.
                var safeVariant = CpuSafeVariant(effectiveVariant);
                if (safeVariant != effectiveVariant)
                {
                    // The first lease is released before the second is acquired, so two models are
                    // never held by this call.
                    lease.Dispose();
                    lease = await _factoryHandle.AcquireAsync(safeVariant, cancellationToken)
                        .ConfigureAwait(false);
                    effectiveVariant = safeVariant;
                }

                using (lease)
                {
                    // While a recording is running, inference is limited to a single thread so
                    // capture keeps CPU headroom.
                    var threads = RecordingWorkload.IsRecording ? 1 : ResolveThreadCount(_factoryHandle.IsUsingGpu);
                    _log?.LogInformation(
                        "Whisper inference: variant={Variant} runtime={Runtime} threads={Threads} (logical={Logical}, physical={Physical})",
                        effectiveVariant, _factoryHandle.ActualRuntime, threads,
                        Environment.ProcessorCount, CpuTopology.PhysicalCoreCount);

                    // Per-work-unit demotion suppressor, updated from the encoder and progress callbacks.
                    var nativePriority = new NativeInferencePriority();

                    await using var processor = lease.Factory.CreateBuilder()
                        .WithLanguage(language)
                        .WithTemperature(0.0f)
                        .WithProbabilities()
                        .WithThreads(threads)
                        .WithEncoderBeginHandler((_) =>
                        {
                            nativePriority.Update(RecordingWorkload.IsRecording);
                            // Returning false stops the encoder, so a cancellation takes effect
                            // before the next encode rather than after it.
                            return !cancellationToken.IsCancellationRequested;
                        })
                        .WithProgressHandler((p) =>
                        {
                            nativePriority.Update(RecordingWorkload.IsRecording);
                            // Capped at 0.99 so that 1.0 is reported only after every segment has
                            // been collected.
                            progress?.Report(Math.Clamp(p / 100.0, 0, 0.99));
                        })
                        .Build();

                    var segments = new List<TranscriptSegment>();
                    await using var stream = new FileStream(
                        prepared, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);

                    try
                    {
                        context.OnDecodeStarted?.Invoke();
                        await foreach (var segment in processor.ProcessAsync(stream, cancellationToken).ConfigureAwait(false))
                        {
                            // Checked on each segment because the native loop may keep yielding
                            // segments after cancellation.
                            cancellationToken.ThrowIfCancellationRequested();
                            var text = SpecialTokenRegex.Replace(segment.Text ?? string.Empty, string.Empty).Trim();
                            if (!string.IsNullOrEmpty(text))
                            {
                                segments.Add(new TranscriptSegment(
                                    segment.Start.TotalSeconds, segment.End.TotalSeconds,
                                    speaker, text, segment.NoSpeechProbability, null, null));
                            }
                        }
                    }
                    catch (WhisperProcessingException) when (cancellationToken.IsCancellationRequested)
                    {
                        _log?.LogDebug("Whisper inference cancelled mid-encode - reporting as cancellation");
                        throw new OperationCanceledException(cancellationToken);
                    }

                    progress?.Report(1.0);
                    return new TranscriptionRunResult(segments, LocalEngine.Whisper);
                }
            }
            finally
            {
                // Released only after the processor and the lease are disposed, so the next
                // request never overlaps native work.
                _gate.Release();
            }
        }
        finally
        {
            TryDelete(prepared);
        }
    }

    /// <summary>
    /// Loads the configured model into the factory handle under the inference gate.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken)
    {
        // Enters the gate with no priority argument; the lease is disposed right away, so only the
        // factory load is kept.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var lease = await _factoryHandle.AcquireAsync(_variantProvider(), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private string CpuSafeVariant(string variant)
    {
        if (_recommender is null) return variant;
        var safe = _recommender.GetCpuFallbackVariant(variant);
        if (safe != variant)
            _log?.LogInformation(
                "CPU inference — using {CpuVariant} instead of {Variant} to prevent CPU overload",
                safe, variant);
        return safe;
    }

    /// <summary>
    /// Size of the audio in the file, as measured by <see cref="AudioPresence"/>.
    /// </summary>
    internal static long MeasureAudioBytes(string wavPath)
    {
        return AudioPresence.MeasureAudioBytes(wavPath);
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Failures are swallowed so that a locked or already removed temp file cannot replace
            // the real result or exception.
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* cleanup only */ }
    }

    /// <summary>
    /// CPU inference thread ceiling that keeps background Whisper runs safely below
    /// CPU saturation while preserving a reliable forward-progress budget.
    /// 
    /// 4-thread (75%) was too aggressive — it kept the CPU pegged at ~100%
    /// for minutes during meeting transcription, starving other processes.
    /// 
    /// PhysicalCores - 2 keeps good throughput on hybrid CPUs without
    /// burying the machine. The encoder-begin handler still demotes workers
    /// while a recording is active.
    /// </summary>
    internal static int ResolveThreadCount(bool isGpu)
        => ResolveThreadCount(isGpu, CpuTopology.PhysicalCoreCount, Environment.ProcessorCount);

    /// <summary>
    /// Deterministic decision core, parameterised on what the hardware can offer.
    /// 
    /// GPU backends run inference on the device, so a host-sized worker pool buys
    /// nothing and instead makes every completing matmul stage its result back across
    /// PCIe. To bound that, the GPU count is the smaller of the logical processor count
    /// and eight.
    /// </summary>
    internal static int ResolveThreadCount(bool isGpu, int physicalCores, int logicalProcessors)
        => isGpu ? Math.Min(logicalProcessors, 8)
                 : ResolveThreadCount(physicalCores);

    /// <summary>
    /// CPU examples: 8 physical cores gives 6 threads, and 2 or 3 cores still give the floor of 2.
    /// </summary>
    internal static int ResolveThreadCount(int physicalCores)
        => Math.Max(2, physicalCores - 2);
}
