/*
 * The meeting pipeline from a recording to a transcript queued for delivery, as Program.cs joins
 * it: the coordinator hands the stopped recording to the queue, the worker transcribes both
 * channels with GigaAM (over the sherpa-onnx stand-in), saves the transcript and queues it; a
 * cancel (seen from the raw mic path too, and not ruled out past an unreadable folder), a
 * too-short recording, a recording left by a crash, the repeat of a failed job, and the
 * move of a processed recording out of a folder of the user's choice.
 */
using System.Text.Json;
using Ralsavex.Core.App;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Tests.Server;
using Ralsavex.Core.Updates;

namespace Ralsavex.Core.Tests.Pipeline;

[Collection(PipelineCollection.Name)]
public sealed class MeetingPipelineTests
{
    [Fact]
    public async Task LocalRoute_TranscribesBothChannels_SavesTranscript_AndQueuesItForDelivery()
    {
        await using var host = await PipelineHost.StartAsync();
        host.Capture.Folder = host.Recordings;
        await host.StartWorkerAsync();

        await host.RecordAsync(TimeSpan.FromSeconds(5));

        var job = Assert.Single(host.Queue.Snapshot());
        Assert.Equal(RecordingJobId.ForTimestamp(host.Capture.Timestamp), job.Id);
        Assert.True(await ServerTestHost.EventuallyAsync(() => job.Stage == PipelineStage.Completed), $"stage {job.Stage}");
        Assert.Equal(CoordinatorMode.Idle, host.Coordinator.State.Mode);
        // The finished job is no longer current, so the idle queue reports no work.
        Assert.True(await ServerTestHost.EventuallyAsync(() => !host.Queue.HasActiveWork));

        var sidecars = RecordingSidecars.ForMicPath(job.MicPath)!;
        var transcript = JsonDocument.Parse(File.ReadAllText(JsonTranscriptPersistence.PathFor(job.MicPath)))
            .RootElement.GetProperty("segments").EnumerateArray()
            .Select(s => (Speaker: s.GetProperty("speaker").GetString(), Start: s.GetProperty("start").GetDouble(),
                Text: s.GetProperty("text").GetString()))
            .ToList();
        // Two bursts from the microphone (the user), one from the other side, in time order.
        Assert.Equal(["Анна", "они:", "Анна"], transcript.Select(s => s.Speaker));
        Assert.True(transcript.Zip(transcript.Skip(1)).All(p => p.First.Start <= p.Second.Start));
        Assert.All(transcript, s => Assert.False(string.IsNullOrWhiteSpace(s.Text)));

        // Handed over for delivery: request sidecar, queued marker naming the job, one queue row.
        var request = sidecars.TryReadRequest()!;
        Assert.Equal(job.Id.ToString("D"), request.ClientJobId);
        Assert.Equal(transcript.Count, request.Segments.Count);
        Assert.Equal(5, request.DurationSeconds);
        Assert.Equal(job.Id.ToString("D"), File.ReadAllText(sidecars.QueuedMarkerPath));
        Assert.Equal("http://127.0.0.1:9", sidecars.TryReadServerUrl());
        Assert.Equal(1, await host.PendingTranscriptsAsync());
        var row = Assert.Single(await host.Get<IPendingTranscriptQueue>().DequeueAllAsync(CancellationToken.None));
        Assert.Equal(job.Id, row.JobId);

        // Audio kept: the merged copy was asked for; the 16 kHz working copies are gone.
        Assert.Equal([AacAudioMerger.MergedOutputPath(job.MicPath)], host.Merger.Outputs);
        Assert.DoesNotContain(Directory.GetFiles(host.Recordings), f => f.Contains("_16k_"));
        // A recording handed over is not recovered again at the next start.
        Assert.Equal(0, await host.Get<IRecordingsScanner>().ScanAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Cancel_InFlight_EndsCancelled_KeepsTheAudio_AndRecoveryLeavesItAlone()
    {
        await using var host = await PipelineHost.StartAsync();
        host.Capture.Folder = host.Recordings;
        await host.RecordAsync(TimeSpan.FromSeconds(5));
        var job = Assert.Single(host.Queue.Snapshot());
        // The user cancels once transcription has begun.
        job.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProcessingJob.Stage) && job.Stage == PipelineStage.Transcribing)
                host.Queue.Cancel(job.Id);
        };

        await host.StartWorkerAsync();

        Assert.True(await ServerTestHost.EventuallyAsync(() => job.Stage == PipelineStage.Cancelled), $"stage {job.Stage}");
        var sidecars = RecordingSidecars.ForMicPath(job.MicPath)!;
        Assert.Equal(job.Id, RecordingCancellation.TryReadJobId(sidecars.TerminalCanceledPath));
        Assert.False(File.Exists(sidecars.RequestPath));
        Assert.False(File.Exists(sidecars.QueuedMarkerPath));
        Assert.True(File.Exists(job.MicPath) && File.Exists(job.SystemPath));
        Assert.Equal(0, await host.PendingTranscriptsAsync());
        Assert.True(await ServerTestHost.EventuallyAsync(() => host.Queue.Snapshot().Count == 0));
        Assert.Equal(0, await host.Get<IRecordingsScanner>().ScanAsync(CancellationToken.None));
    }

    [Fact]
    public void CancelMarker_IsFoundFromTheRawMicPath()
    {
        var folder = Directory.CreateTempSubdirectory("ralsavex-raw-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "recording_20250314_090000_cancelled.marker"), "");
            Assert.True(RecordingCancellation.IsCancelled(Path.Combine(folder, "recording_20250314_090000_mic.wav.raw.wav")));
        }
        finally { Directory.Delete(folder, recursive: true); }
    }

    [Fact]
    public void CancelCheck_PastAnUnreadableSiblingFolder_IsUnknown()
    {
        var root = Directory.CreateTempSubdirectory("ralsavex-cancel-").FullName;
        try
        {
            var own = Directory.CreateDirectory(Path.Combine(root, "2025-03-14")).FullName;
            Directory.CreateDirectory(Path.Combine(root, "2025-03-15"));
            File.WriteAllText(Path.Combine(own, "recording_20250314_090000_mic.wav"), "");
            // The sibling folder, which may hold this job's cancel marker, cannot be read.
            var reader = new RecordingFolderReader
            {
                Files = dir => dir.EndsWith("2025-03-15", StringComparison.Ordinal)
                    ? throw new UnauthorizedAccessException()
                    : RecordingFolderReader.Disk.Files(dir),
            };
            Assert.Equal(JobCancellationState.Unknown,
                RecordingCancellation.CheckJob(root, RecordingJobId.ForTimestamp("20250314_090000"), reader));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public async Task TooShortRecording_GoesToTheTooShortFolder_StillOwned_WithANotice_AndNoJob()
    {
        await using var host = await PipelineHost.StartAsync();
        host.Capture.Folder = host.Recordings;
        var owner = new RecordingFileOwner("ralsavex", "http://127.0.0.1:9", "install-1");
        host.Capture.Ownership = new CaptureOwnershipContext(host.Recordings, owner);
        await host.Coordinator.StartRecordingAsync(RecordingStartSource.User, CancellationToken.None);
        host.Now += TimeSpan.FromSeconds(2);
        await host.Coordinator.StopRecordingAsync(RecordingStopReason.User, CancellationToken.None);

        Assert.Empty(host.Queue.Snapshot());
        Assert.Equal(CoordinatorMode.Idle, host.Coordinator.State.Mode);
        var tooShort = Path.Combine(host.Recordings, "tooshort");
        Assert.Equal(
            ["recording_20250314_090000_mic.wav", "recording_20250314_090000_system.wav"],
            Directory.GetFiles(tooShort).Select(Path.GetFileName).Order());
        Assert.Empty(Directory.GetFiles(host.Recordings));
        // Retention deletes only owned files: the moved tracks are owned where they now lie.
        var owned = await host.Ownership.EnumerateOwnedAsync(host.Recordings, "ralsavex", CancellationToken.None);
        Assert.Equal(2, owned.Count(e => e.RelativePath.StartsWith("tooshort", StringComparison.Ordinal)));
        Assert.True(await ServerTestHost.EventuallyAsync(() =>
            host.Toasts.Shown.Any(t => t.Cause == NotificationTopics.Result(host.Capture.Timestamp) + ":too-short")));
        Assert.Equal(0, await host.Get<IRecordingsScanner>().ScanAsync(CancellationToken.None));
    }

    [Fact]
    public async Task RecordingProcessedInAChosenFolder_IsOwnedFileByFile_AndMovesOutWhole()
    {
        await using var host = await PipelineHost.StartAsync();
        host.Capture.Folder = host.Recordings;
        var owner = new RecordingFileOwner(AppConstants.Profile.CredentialTargetPrefix, "http://127.0.0.1:9", "install-1");
        host.Capture.Ownership = new CaptureOwnershipContext(host.Recordings, owner);
        await host.StartWorkerAsync();
        await host.RecordAsync(TimeSpan.FromSeconds(5));
        var job = Assert.Single(host.Queue.Snapshot());
        Assert.True(await ServerTestHost.EventuallyAsync(() => job.Stage == PipelineStage.Completed), $"stage {job.Stage}");
        string[] written =
        [
            "recording_20250314_090000_merged.m4a", "recording_20250314_090000_mic.wav",
            "recording_20250314_090000_queued.marker", "recording_20250314_090000_request.json",
            "recording_20250314_090000_server.json", "recording_20250314_090000_system.wav",
            "recording_20250314_090000_transcript.json",
        ];
        Assert.Equal(written, Directory.GetFiles(host.Recordings).Select(Path.GetFileName).Order());

        // The move out of the chosen folder, built as AddAuditedLifecycle builds it; outside the
        // default folder it takes only owned files and stops at any file it cannot prove owned.
        var relocation = new RecordingsRelocation(host.Get<ISettingsStore>(), IdleBusyState.Instance, host.Ownership,
            new PendingRecordingPathsRelocator(host.Get<ISqliteConnectionFactory>(), host.Data, ownership: host.Ownership),
            host.Data, owner.ProfilePrefix);
        var destination = Path.Combine(host.Root, "moved");
        using (UpdateMaintenanceGate.BeginIsolatedScope())
            Assert.Equal(written.Length, (await relocation.RelocateAsync(destination)).FilesMoved);

        Assert.Equal(written, Directory.GetFiles(destination).Select(Path.GetFileName).Order());
        Assert.Empty(Directory.GetFiles(host.Recordings));
    }

    [Fact]
    public async Task RecordingInterruptedByACrash_IsRepairedAndQueuedAtStart_OthersAreLeftAlone()
    {
        await using var host = await PipelineHost.StartAsync();
        var old = DateTime.UtcNow.AddMinutes(-10);
        string Track(string ts, string name) => Path.Combine(host.Recordings, $"recording_{ts}_{name}.wav");
        // Cut off by a crash: the RIFF and data sizes were never written.
        TestAudio.WriteMeeting(Track("20250310_100000", "mic"), Track("20250310_100000", "system"));
        ZeroSizes(Track("20250310_100000", "mic"));
        ZeroSizes(Track("20250310_100000", "system"));
        // Already handed over (queued marker), and one still being written (fresh).
        TestAudio.WriteMeeting(Track("20250310_110000", "mic"), Track("20250310_110000", "system"));
        File.WriteAllText(Path.Combine(host.Recordings, "recording_20250310_110000_queued.marker"), "");
        foreach (var file in Directory.GetFiles(host.Recordings)) File.SetLastWriteTimeUtc(file, old);
        TestAudio.WriteMeeting(Track("20250310_120000", "mic"), Track("20250310_120000", "system"));

        Assert.Equal(1, await host.Get<IRecordingsScanner>().ScanAsync(CancellationToken.None));

        var job = Assert.Single(host.Queue.Snapshot());
        Assert.True(job.IsRecovered);
        Assert.Equal(Track("20250310_100000", "mic"), job.MicPath);
        Assert.Equal(RecordingJobId.ForTimestamp("20250310_100000"), job.Id);
        Assert.Equal(4.5, job.Duration.TotalSeconds, 2);
        Assert.Equal("Анна", job.UserName);
        Assert.True(await ServerTestHost.EventuallyAsync(() => host.Toasts.Shown.Any(t => t.Topic == "orphan")));
        // Queued once: a second pass finds the job on the queue.
        Assert.Equal(0, await host.Get<IRecordingsScanner>().ScanAsync(CancellationToken.None));

        // The repaired recording goes through to a queued transcript.
        await host.StartWorkerAsync();
        Assert.True(await ServerTestHost.EventuallyAsync(() => job.Stage == PipelineStage.Completed), $"stage {job.Stage}");
        Assert.Equal(1, await host.PendingTranscriptsAsync());
    }

    [Fact]
    public async Task FailedJob_NoticeOffersARepeat_WhichRunsOnceTheModelIsThere()
    {
        await using var host = await PipelineHost.StartAsync(withModel: false);
        host.Capture.Folder = host.Recordings;
        await host.StartWorkerAsync();
        await host.RecordAsync(TimeSpan.FromSeconds(5));
        var failed = Assert.Single(host.Queue.Snapshot());

        Assert.True(await ServerTestHost.EventuallyAsync(() => failed.Stage == PipelineStage.Failed), $"stage {failed.Stage}");
        Assert.True(await ServerTestHost.EventuallyAsync(() => host.Toasts.Interactive.Count > 0));
        var notice = Assert.Single(host.Toasts.Interactive);
        var repeat = Assert.Single(notice.Buttons, b => b.Action == "retry-transcription");
        Assert.Equal(LastFailureKind.Processing, host.Get<ILastFailureStore>().Get()!.Kind);
        Assert.EndsWith("администратору.", host.Get<ILastFailureStore>().Get()!.Message);
        Assert.Equal(0, await host.PendingTranscriptsAsync());
        Assert.True(await ServerTestHost.EventuallyAsync(() => host.Queue.Snapshot().Count == 0));

        // The model is installed; the notice's "Повторить" builds the job again (as the toast
        // dispatcher does) and it goes through.
        host.InstallModel();
        var settings = host.Get<ISettingsStore>().Current;
        Assert.Equal(TranscriptionRetry.Verdict.Queued, TranscriptionRetry.TryBuildJob(
            repeat.Arguments, host.Recordings, settings, host.Queue.Snapshot(), out var again));
        host.Queue.Enqueue(again!);
        Assert.Equal(TranscriptionRetry.Verdict.AlreadyQueued, TranscriptionRetry.TryBuildJob(
            repeat.Arguments, host.Recordings, settings, host.Queue.Snapshot(), out _));

        Assert.True(await ServerTestHost.EventuallyAsync(() => again!.Stage == PipelineStage.Completed), $"stage {again!.Stage}");
        Assert.Equal(failed.Id, again.Id);
        Assert.Equal(1, await host.PendingTranscriptsAsync());
    }

    /// <summary>What a crash leaves: a WAV header whose RIFF and data sizes are still zero.</summary>
    private static void ZeroSizes(string wavPath)
    {
        var bytes = File.ReadAllBytes(wavPath);
        BitConverter.GetBytes(0).CopyTo(bytes, 4);
        var data = System.Text.Encoding.ASCII.GetString(bytes).IndexOf("data", StringComparison.Ordinal);
        BitConverter.GetBytes(0).CopyTo(bytes, data + 4);
        File.WriteAllBytes(wavPath, bytes);
    }
}
