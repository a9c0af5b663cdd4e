/*
 * Hosted service that, at startup, initializes the Whisper model manager and logs the variants it
 * reports as available, then logs that no model is preloaded, so the first recording pays for the
 * model load. An initialization failure is logged and swallowed, so the host keeps starting.
 * Stopping does no work.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Whisper.net;

namespace Ralsavex.Core.Transcription;

public sealed class WhisperManagerInitializer : IHostedService
{
    private readonly IWhisperModelManager _manager;
    private readonly IWhisperFactoryHandle _factory;
    private readonly IWhisperInferenceGate _gate;
    private readonly ILogger<WhisperManagerInitializer> _log;

    public WhisperManagerInitializer(
        IWhisperModelManager manager,
        IWhisperFactoryHandle factory,
        IWhisperInferenceGate gate,
        ILogger<WhisperManagerInitializer> log)
    {
        _manager = manager;
        _factory = factory;
        _gate = gate;
        _log = log;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _log.LogInformation("Initializing Whisper model manager...");
            await _manager.InitializeAsync(cancellationToken).ConfigureAwait(false);
            // A null list from the manager is logged as empty instead of making string.Join throw.
            var list = _manager.ListAvailable() ?? Array.Empty<string>();
            _log.LogInformation(
                "Whisper model manager initialized; available={Available}",
                string.Join(",", list));
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation of startup, is logged here and does not stop
            // the host.
            _log.LogError(ex, "Whisper model manager initialization failed — continuing without the clean-up");
        }

        _log.LogInformation("Whisper warmup disabled (1.3.7) — first recording pays the model load");
    }

    /// <summary>
    /// Takes the inference gate before the lease so it never overlaps with work that holds the
    /// gate. The processor and lease are disposed before the gate is released, and any failure,
    /// including cancellation, is logged as non-fatal.
    /// </summary>
    private async Task WarmupAsync(string variant, CancellationToken ct)
    {
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _log.LogInformation("Whisper warmup starting for variant={Variant}...", variant);
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                using var lease = await _factory.AcquireAsync(variant, ct).ConfigureAwait(false);
                await using var processor = lease.Factory.CreateBuilder()
                    .WithLanguage("ru")
                    .Build();

                sw.Stop();
                _log.LogInformation(
                    "Whisper warmup complete in {Elapsed}ms (runtime={Runtime}); first recording will be fast",
                    sw.ElapsedMilliseconds, _factory.ActualRuntime);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Whisper warmup failed (non-fatal — first recording will be slower)");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
