/*
 * The single consumer of the processing queue. Each job is routed: to the server, whose
 * uploader sends the audio; or locally, where the two tracks are merged into an AAC copy,
 * transcribed (the microphone as the user, the system track through the diarizer), merged into
 * one transcript, saved, and queued for delivery with its request sidecar and queued marker.
 * A watchdog abandons a job that stops making progress; the recording stays on disk unmarked, so
 * the next start recovers it.
 */
using System.ComponentModel;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Models;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Pipeline;

/// <summary>
/// A hosted background loop that takes processing jobs from the queue one at a time and runs each
/// under a watchdog. For each job the router picks the server uploader or local processing. Local
/// processing optionally merges the tracks into an AAC copy, then transcribes the microphone as the
/// user and the system track as the other side, followed by diarization. It then saves the merged
/// transcript and writes the request sidecar, the queued marker and a row in the pending-transcript
/// queue. The job's PropertyChanged events, raised by stage and progress updates, feed the
/// watchdog's progress clock. User cancel, host shutdown, a stall and a failure each end a job
/// differently; only a failure is recorded as the last failure.
/// </summary>
public sealed class ProcessingQueueWorker : BackgroundService
{
    /// <summary>The speaker of the system track before the diarizer names it.</summary>
    internal const string OtherSideSpeaker = "они:";

    /// <summary>
    /// The concrete queue type, because the loop also marks the current job, opens active work and
    /// removes jobs from the snapshot.
    /// </summary>
    private readonly ProcessingQueue _queue;
    private readonly IRecognitionRouter _router;
    private readonly IServerRecognitionUploader _uploader;
    private readonly IWhisperTranscriber _transcriber;
    private readonly ISpeakerDiarizer _diarizer;
    private readonly ITranscriptPersistence _persistence;
    private readonly IAudioMerger _merger;
    private readonly IPendingTranscriptQueue _pending;
    private readonly ISettingsStore _settings;
    private readonly IToastNotificationService _toast;
    private readonly ILogger<ProcessingQueueWorker> _log;
    /// <summary>
    /// Optional; without it failures are logged and shown but not stored as the last failure.
    /// </summary>
    private readonly ILastFailureStore? _failures;
    private readonly IRecordingsOwnershipStore? _ownership;

    /// <summary>
    /// Stall policy and check interval; init-only, so whoever constructs the worker can replace it.
    /// </summary>
    internal ProcessingWatchdogPolicy Watchdog { get; init; } = ProcessingWatchdogPolicy.Default;

    /// <summary>
    /// The clock for the watchdog's start, progress and sleep measurements.
    /// </summary>
    internal Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    public ProcessingQueueWorker(
        ProcessingQueue queue,
        IRecognitionRouter router,
        IServerRecognitionUploader uploader,
        IWhisperTranscriber transcriber,
        ISpeakerDiarizer diarizer,
        ITranscriptPersistence persistence,
        IAudioMerger merger,
        IPendingTranscriptQueue pending,
        ISettingsStore settings,
        IToastNotificationService toast,
        ILogger<ProcessingQueueWorker> log,
        ILastFailureStore? failures = null,
        IRecordingsOwnershipStore? ownership = null)
    {
        _queue = queue;
        _router = router;
        _uploader = uploader;
        _transcriber = transcriber;
        _diarizer = diarizer;
        _persistence = persistence;
        _merger = merger;
        _pending = pending;
        _settings = settings;
        _toast = toast;
        _log = log;
        _failures = failures;
        _ownership = ownership;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // A null job ends the loop for good, as does the stopping token.
            var job = await _queue.DequeueAsync(stoppingToken).ConfigureAwait(false);
            if (job is null) return;

            // Marked current and counted as active work before the cancel check, so a job
            // cancelled while queued also passes through the cleanup in finally.
            _queue.MarkCurrent(job);
            using var work = _queue.BeginActiveWork();
            try
            {
                // A job cancelled while waiting is marked canceled and never processed; continue
                // still runs the finally block.
                if (job.IsCancellationRequested)
                {
                    job.MarkCanceled();
                    continue;
                }
                await RunWatchedAsync(job, stoppingToken).ConfigureAwait(false);
            }
            finally
            {
                // Runs for every outcome, including a watchdog abandon whose processing task may
                // still be running.
                _queue.RemoveFromSnapshot(job);
                job.DisposeCancellation();
            }
        }
    }

    /// <summary>
    /// Runs one job under the watchdog. The job's own token (user cancel) and the host's stop both
    /// end it; a stall abandons it.
    /// </summary>
    private async Task RunWatchedAsync(ProcessingJob job, CancellationToken stoppingToken)
    {
        // Either the host's stop or the user's cancel ends processing, and the watchdog cancels
        // the same source on a stall.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, job.CancellationToken);
        var startedAt = Now();
        var lastProgressAt = startedAt;
        // Any property change on the job, such as a stage or progress value, counts as progress.
        void OnProgress(object? sender, PropertyChangedEventArgs e) => lastProgressAt = Now();
        job.PropertyChanged += OnProgress;
        try
        {
            // Started without await so the loop can watch it. The tick uses only the stopping
            // token; a user cancel ends the processing task itself, which wakes the loop.
            var processing = ProcessAsync(job, run.Token);
            var lastCheck = Now();
            while (!processing.IsCompleted)
            {
                var tick = Task.Delay(Watchdog.CheckInterval, stoppingToken);
                await Task.WhenAny(processing, tick).ConfigureAwait(false);
                // On shutdown the loop breaks and the await below waits for the processing task,
                // which the linked token also cancels.
                if (processing.IsCompleted || stoppingToken.IsCancellationRequested) break;

                var now = Now();
                // Time the machine slept is not time the job stalled.
                var slept = Watchdog.SleptTime(now - lastCheck);
                // Start and last progress both move forward by whatever SleptTime returns, so the
                // stall check counts only waking time.
                startedAt += slept;
                lastProgressAt += slept;
                lastCheck = now;

                // Evaluate returns a reason when the job counts as stalled and null otherwise. It
                // also receives the recording's duration.
                if (Watchdog.Evaluate(startedAt, lastProgressAt, job.Duration, now) is { } stalled)
                {
                    _log.LogError("Job {JobId} abandoned by the watchdog: {Reason}", job.Id, stalled);
                    // The stall cancels processing without waiting for it. The job is marked
                    // Failed with no last-failure entry, and the worker moves on to the next job.
                    run.Cancel();
                    // Logs a late fault of the abandoned task, so its exception does not go
                    // unobserved.
                    ObserveAbandoned(processing, job.Id);
                    SetStage(job, PipelineStage.Failed);
                    // Falls back to the job id in D format when the microphone path carries no
                    // timestamp.
                    var key = RecordingSidecars.ForMicPath(job.MicPath)?.Timestamp ?? job.Id.ToString("D");
                    Notify(ToastTemplates.ProcessingStuck(key));
                    return;
                }
            }
            // Rethrows the task's exception or cancellation into the catches below; Completed is
            // set only on success.
            await processing.ConfigureAwait(false);
            SetStage(job, PipelineStage.Completed);
        }
        catch (OperationCanceledException) when (job.IsCancellationRequested)
        {
            job.MarkCanceled();
            _log.LogInformation("Job {JobId} cancelled; its audio stays on disk", job.Id);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _log.LogInformation("Job {JobId} interrupted by shutdown; it is recovered at the next start", job.Id);
        }
        catch (Exception ex)
        {
            ReportFailure(job, ex);
        }
        finally
        {
            // Detached on every path, so later changes to an abandoned job no longer update this
            // run's clock.
            job.PropertyChanged -= OnProgress;
        }
    }

    private async Task ProcessAsync(ProcessingJob job, CancellationToken ct)
    {
        // Resolved for each job, not once at startup.
        var route = _router.Resolve();
        _log.LogInformation("Job {JobId}: route {Route}", job.Id, route);
        switch (route)
        {
            case RecognitionRoute.Server:
                // On the server route only the stage is set here; the uploader does the rest.
                SetStage(job, PipelineStage.AwaitingBrowser);
                await _uploader.ProcessAsync(job, ct).ConfigureAwait(false);
                break;
            case RecognitionRoute.Local:
                await ProcessLocallyAsync(job, ct).ConfigureAwait(false);
                break;
            // Any other route fails the job through ReportFailure, with the router's reason or a
            // default message.
            default:
                throw new RecognitionUnavailableException(
                    _router.UnavailableReason ?? "Распознавание недоступно: нет локальной модели и распознавания на сервере.");
        }
    }

    private async Task ProcessLocallyAsync(ProcessingJob job, CancellationToken ct)
    {
        var settings = _settings.Current;
        // Merging runs only when audio is kept, and a failed merge does not stop transcription.
        if (settings.KeepAudioAfterProcessing)
        {
            SetStage(job, PipelineStage.Merging);
            await MergeAudioAsync(job, ct).ConfigureAwait(false);
        }

        SetStage(job, PipelineStage.Transcribing);
        job.TranscriptionProgress = 0;
        double micShare = 0, systemShare = 0;
        // Progress is the mean of the two track shares. Example: mic at 0.5 and system not started
        // gives 0.25. A finished mic gives 0.5, and with no system audio it jumps to 1.
        void Report() => job.TranscriptionProgress = Math.Clamp((micShare + systemShare) / 2, 0, 1);

        var mic = await _transcriber.TranscribeAsync(job.MicPath, job.Language, job.UserName,
            new CallbackProgress(value => { micShare = value; Report(); }), ct).ConfigureAwait(false);
        // Forced to 1, since the transcriber's last report may stay below 1.
        micShare = 1;
        Report();

        IReadOnlyList<TranscriptSegment> system = [];
        // Without system audio the list stays empty and diarization is skipped; the Diarizing
        // stage is set only after the system track is transcribed.
        if (HasAudio(job.SystemPath))
        {
            system = await _transcriber.TranscribeAsync(job.SystemPath, job.Language, OtherSideSpeaker,
                new CallbackProgress(value => { systemShare = value; Report(); }), ct).ConfigureAwait(false);
            SetStage(job, PipelineStage.Diarizing);
            system = await _diarizer.DiarizeAsync(system, ct).ConfigureAwait(false);
        }
        systemShare = 1;
        Report();

        // Both lists are combined into one transcript, which is saved and then tracked under the
        // capture's ownership.
        var merged = TranscriptMerger.Merge(mic, system);
        var transcriptPath = await _persistence.SaveAsync(job, new Transcript(merged), ct).ConfigureAwait(false);
        await CaptureOwnershipContext.TrackAsync(_ownership, job.OwnershipContext, transcriptPath).ConfigureAwait(false);

        var request = new TranscriptRequest
        {
            Segments = merged.Select(s => new TranscriptSegmentPayload(
                s.Start, s.End, s.Speaker, s.Text, s.NoSpeechProb, s.AvgLogProb, s.CompressionRatio)).ToList(),
            Language = job.Language,
            DurationSeconds = (int)Math.Round(job.Duration.TotalSeconds),
            ClientJobId = job.Id.ToString("D"),
            PauseCount = job.PauseCount,
            PausedSeconds = job.PausedSeconds,
        };

        // Last point where a cancel still wins; from here on the transcript is handed over.
        ct.ThrowIfCancellationRequested();
        // A microphone path outside the naming scheme fails the job here, after the transcript
        // file was already saved.
        var sidecars = RecordingSidecars.ForMicPath(job.MicPath)
            ?? throw new InvalidDataException("The recording's files do not follow the recording_<timestamp>_mic.wav scheme.");
        // An address that is no server origin leaves the row without one, held for adoption.
        var serverUrl = sidecars.TryReadServerUrl() ?? ServerOrigin.Normalize(settings.ServerUrl);
        // The request sidecar is written before the marker and the queue row, so the marker never
        // points at a missing request.
        sidecars.WriteRequest(request, serverUrl);
        // The queued marker (holding the job id) is on disk before the queue row, so a restart
        // in between still finds the recording as queued.
        File.WriteAllText(sidecars.QueuedMarkerPath, job.Id.ToString("D"));
        await CaptureOwnershipContext.TrackAsync(_ownership, job.OwnershipContext,
            sidecars.ServerPath, sidecars.RequestPath, sidecars.QueuedMarkerPath).ConfigureAwait(false);
        // The pending row comes last. If enqueuing throws, the sidecar and marker already on disk
        // stay and the job is reported failed.
        await _pending.EnqueueAsync(job.Id, request, serverUrl).ConfigureAwait(false);
        _log.LogInformation("Job {JobId}: transcript of {Count} segments queued for delivery", job.Id, merged.Count);
    }

    /// <summary>
    /// The AAC copy that keeps the recording once the raw tracks go. Best effort: a failed merge
    /// keeps the raw tracks and does not stop the transcription.
    /// </summary>
    private async Task MergeAudioAsync(ProcessingJob job, CancellationToken ct)
    {
        try
        {
            // The output path is derived from the microphone path and is tracked only after a
            // successful merge.
            var output = AacAudioMerger.MergedOutputPath(job.MicPath);
            await _merger.MergeAsync(job.MicPath, job.SystemPath, output, ct).ConfigureAwait(false);
            await CaptureOwnershipContext.TrackAsync(_ownership, job.OwnershipContext, output).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unchanged; every other merge error is only logged.
            _log.LogWarning(ex, "Job {JobId}: the audio could not be merged; the raw tracks are kept", job.Id);
        }
    }

    /// <summary>
    /// A system track with no samples (no output during the whole recording) is skipped, here and
    /// by the server uploader.
    /// </summary>
    internal static bool HasAudio(string wavPath) =>
        File.Exists(wavPath) && WavHeaderRepair.ReadDataBytes(wavPath) is > 0;

    /// <summary>
    /// Every failure that reaches here, from either route, is reported with reason Local.
    /// </summary>
    private void ReportFailure(ProcessingJob job, Exception ex)
    {
        _log.LogError(ex, "Job {JobId} failed", job.Id);
        SetStage(job, PipelineStage.Failed);
        var why = UserFacing.Describe(ex);
        // The trailing dot is trimmed before one is appended. Example: a description ending in "."
        // ends up with a single period.
        _failures?.Set(new LastFailureInfo(LastFailureKind.Processing,
            "Запись не расшифрована: " + why.TrimEnd('.') + ".", DateTimeOffset.UtcNow, job.MicPath));
        var key = RecordingSidecars.ForMicPath(job.MicPath)?.Timestamp;
        Notify(ToastTemplates.TranscriptionFailed(UploadFailureReason.Local, key, job.CreatedAt, job.Duration, job.Id, why));
    }

    private void ObserveAbandoned(Task processing, Guid jobId)
    {
        // Runs synchronously on completion and logs only faults, at Debug; a cancelled end is
        // ignored.
        processing.ContinueWith(t =>
            {
                if (t.IsFaulted)
                    _log.LogDebug(t.Exception, "Abandoned job {JobId} ended with an error", jobId);
            },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void SetStage(ProcessingJob job, PipelineStage stage)
    {
        try
        {
            // Setting Stage raises PropertyChanged, which also resets the watchdog's progress
            // clock. An observer that throws is logged at Debug and cannot fail the job.
            job.Stage = stage;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "A stage observer threw");
        }
    }

    private void Notify(InteractiveToastMessage message) => Show(() => _toast.ShowInteractiveAsync(message));

    private void Notify(ToastMessage message) => Show(() => _toast.ShowAsync(message));

    /// <summary>
    /// Fire and forget: processing never waits for a toast, and a failure to show it is only
    /// logged.
    /// </summary>
    private void Show(Func<Task> show)
    {
        _ = ShowAsync();

        async Task ShowAsync()
        {
            try { await show().ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "A processing toast could not be shown"); }
        }
    }

    /// <summary>Reports on the caller's thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class CallbackProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Runs on the transcriber's calling thread, so the shares and the job's progress update at
        /// once instead of being posted to a captured context.
        /// </summary>
        public void Report(double value) => report(value);
    }
}
