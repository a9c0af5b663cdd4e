/*
 * The processing watchdog in the worker: a job that stops making progress is abandoned with a
 * notice and left recoverable while the queue moves on; time the machine slept is not a stall.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;
using Ralsavex.Core.Tests.Server;

namespace Ralsavex.Core.Tests.Pipeline;

[Collection(PipelineCollection.Name)]
public sealed class ProcessingWatchdogTests
{
    /// <summary>
    /// The no-progress limit is 1 s, checked every 50 ms, so a hung job is abandoned within about a
    /// second. A 5 s recording times 3.0 is 15 s, far under the one-hour minimum budget.
    /// </summary>
    private static readonly ProcessingWatchdogPolicy Fast = new(
        NoProgressLimit: TimeSpan.FromSeconds(1),
        DurationFactor: 3.0,
        MinimumBudget: TimeSpan.FromHours(1),
        CheckInterval: TimeSpan.FromMilliseconds(50));

    [Fact]
    public async Task StalledJob_IsAbandonedWithANotice_StaysRecoverable_AndTheNextJobRuns()
    {
        await using var host = await PipelineHost.StartAsync();
        host.Capture.Folder = host.Recordings;
        // The real engine from the container, wrapped so that every channel file whose name holds
        // the first timestamp waits until its token is cancelled.
        var engine = new ScriptedEngine(host.Get<IWhisperTranscriber>()) { HangOn = "20250314_090000" };
        // Both recordings are queued before any worker runs. The host's own worker is never
        // started, so the worker built below is the only one taking jobs.
        await RecordAsync(host, "20250314_090000");
        await RecordAsync(host, "20250314_091000");
        var (stalled, next) = (host.Queue.Snapshot()[0], host.Queue.Snapshot()[1]);

        // The real clock, so time spent hung counts towards the no-progress limit.
        using var worker = WorkerOver(host, engine, () => DateTimeOffset.UtcNow);
        await worker.StartAsync(CancellationToken.None);

        Assert.True(await ServerTestHost.EventuallyAsync(() => next.Stage == PipelineStage.Completed), $"stage {next.Stage}");
        await worker.StopAsync(CancellationToken.None);
        // The next job has completed, and the hung one ended as failed.
        Assert.Equal(PipelineStage.Failed, stalled.Stage);
        Assert.Contains(host.Toasts.Shown, t => t.Cause == "processing-stuck:20250314_090000");
        // Only the second recording reached the pending transcript queue.
        Assert.Equal(1, await host.PendingTranscriptsAsync());
        // Nothing marks the abandoned recording: the next start recovers it.
        foreach (var file in Directory.GetFiles(host.Recordings, "recording_20250314_090000_*"))
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-5));
        // Backdating the files five minutes makes them old enough for the scanner, which recovers
        // exactly the abandoned recording.
        Assert.Equal(1, await host.Get<IRecordingsScanner>().ScanAsync(CancellationToken.None));
        // The job id comes from the timestamp, so recovery yields the same id as the abandoned
        // job.
        Assert.Equal(stalled.Id, Assert.Single(host.Queue.Snapshot()).Id);
    }

    [Fact]
    public async Task MachineAsleepMidJob_IsNotCountedAsAStall()
    {
        await using var host = await PipelineHost.StartAsync();
        host.Capture.Folder = host.Recordings;
        // This is added to the worker's clock below. Each engine call spends 300 ms of real time,
        // under the 1 s limit, while the clock jumps an hour mid-call. Over two channels that is
        // two hours, past both limits.
        var slept = TimeSpan.Zero;
        // The machine sleeps for an hour in each channel's transcription, then the job goes on.
        var engine = new ScriptedEngine(host.Get<IWhisperTranscriber>())
        {
            BeforeEachCall = async () =>
            {
                await Task.Delay(100);
                slept += TimeSpan.FromHours(1);
                await Task.Delay(200);
            },
        };
        await RecordAsync(host, "20250314_090000");
        var job = Assert.Single(host.Queue.Snapshot());

        using var worker = WorkerOver(host, engine, () => DateTimeOffset.UtcNow + slept);
        await worker.StartAsync(CancellationToken.None);

        // Waiting for either final stage lets a failure show as a wrong stage rather than a
        // timeout.
        Assert.True(await ServerTestHost.EventuallyAsync(() => job.Stage is PipelineStage.Completed or PipelineStage.Failed));
        await worker.StopAsync(CancellationToken.None);
        Assert.Equal(PipelineStage.Completed, job.Stage);
        Assert.DoesNotContain(host.Toasts.Shown, t => t.Topic == "processing-stuck");
    }

    private static async Task RecordAsync(PipelineHost host, string timestamp)
    {
        // A distinct timestamp gives each recording its own file names and job id.
        host.Capture.Timestamp = timestamp;
        await host.RecordAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>The worker as registered, over the engine seam, with the watchdog's own timings.</summary>
    private static ProcessingQueueWorker WorkerOver(PipelineHost host, IWhisperTranscriber engine, Func<DateTimeOffset> now) =>
        new(host.Queue, host.Get<IRecognitionRouter>(), host.Get<IServerRecognitionUploader>(), engine,
            host.Get<ISpeakerDiarizer>(), host.Get<ITranscriptPersistence>(), host.Get<IAudioMerger>(),
            host.Get<IPendingTranscriptQueue>(), host.Get<ISettingsStore>(), host.Get<IToastNotificationService>(),
            NullLogger<ProcessingQueueWorker>.Instance, host.Get<ILastFailureStore>())
        {
            Watchdog = Fast,
            Now = now,
        };

    /// <summary>The local engine, hanging on one recording or delayed before each call.</summary>
    private sealed class ScriptedEngine(IWhisperTranscriber engine) : IWhisperTranscriber
    {
        public string? HangOn { get; init; }
        public Func<Task>? BeforeEachCall { get; init; }

        public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
            string wavPath, string language, string speaker, IProgress<double> progress, CancellationToken cancellationToken)
        {
            // A cancelled infinite delay throws, ending this call the way the watchdog's
            // cancellation ends a real hang.
            if (HangOn is { } key && Path.GetFileName(wavPath).Contains(key, StringComparison.Ordinal))
                await Task.Delay(Timeout.Infinite, cancellationToken);
            if (BeforeEachCall is { } before) await before();
            // Delegating to the real engine keeps the resulting transcript the same as an
            // unwrapped run.
            return await engine.TranscribeAsync(wavPath, language, speaker, progress, cancellationToken);
        }
    }
}
