/*
 * Crash recovery at start: a recording an earlier run left behind — tracks on disk, but
 * no queued, uploaded, cancelled or upload-journal companion and no queue entry — gets its WAV
 * headers repaired, its length read, and goes back on the processing queue marked as recovered.
 * One toast sums up the pass.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Updates;

namespace Ralsavex.Core.Recovery;

public sealed class RecordingsScanner : IRecordingsScanner, IHostedService, IDisposable
{
    /// <summary>A track written to this recently may still be recording; it is left alone.</summary>
    internal static readonly TimeSpan QuietBeforeRecovery = TimeSpan.FromSeconds(30);

    private static readonly Regex MicTrack = new(@"^recording_(\d{8}_\d{6})_mic\.wav$", RegexOptions.CultureInvariant);

    private readonly IProcessingQueue _queue;
    private readonly ISettingsStore _settings;
    private readonly IWaveDurationReader _durations;
    private readonly IToastNotificationService _toast;
    private readonly ILogger<RecordingsScanner> _log;
    private readonly CancellationTokenSource _stopping = new();
    private Task _startupScan = Task.CompletedTask;

    public RecordingsScanner(
        IProcessingQueue queue,
        ISettingsStore settings,
        IWaveDurationReader durations,
        IToastNotificationService toast,
        ILogger<RecordingsScanner> log)
    {
        _queue = queue;
        _settings = settings;
        _durations = durations;
        _toast = toast;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The scan reads the disk; the host's start does not wait for it.
        _startupScan = Task.Run(async () =>
        {
            try
            {
                await ScanAsync(_stopping.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Recovery scan of the recordings folder failed");
            }
        });
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping.Cancel();
        await _startupScan.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> ScanAsync(CancellationToken cancellationToken)
    {
        // Recordings may be being moved to another folder: wait for that to finish first.
        IDisposable? activity;
        while ((activity = UpdateMaintenanceGate.TryEnterActivity()) is null)
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);

        using (activity)
        {
            var root = RecordingsFolderPolicy.Resolve(_settings.Current);
            if (!Directory.Exists(root)) return 0;

            var queued = _queue.Snapshot().Select(job => job.MicPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var tooShort = Path.Combine(root, MeetingCoordinator.TooShortFolder);
            var found = new List<ProcessingJob>();
            foreach (var mic in DataWipe.SafeFiles(root).OrderBy(Path.GetFileName, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var match = MicTrack.Match(Path.GetFileName(mic));
                if (!match.Success || queued.Contains(mic)
                    || Path.GetDirectoryName(mic)!.StartsWith(tooShort, RecordingPathSafety.Comparison))
                    continue;

                try
                {
                    if (TryRecover(mic, match.Groups[1].Value) is { } job)
                        found.Add(job);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    _log.LogWarning(ex, "Left-over recording {File} could not be recovered now", Path.GetFileName(mic));
                }
            }

            foreach (var job in found)
                _queue.Enqueue(job);

            if (found.Count > 0)
            {
                _log.LogInformation("Recovered {Count} unprocessed recording(s)", found.Count);
                var key = found.Count + ":" + RecordingSidecars.ForMicPath(found[0].MicPath)!.Timestamp
                          + "-" + RecordingSidecars.ForMicPath(found[^1].MicPath)!.Timestamp;
                try
                {
                    await _toast.ShowAsync(ToastTemplates.OrphanRecordingsRecovered(found.Count, key), cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogWarning(ex, "The recovery toast could not be shown");
                }
            }
            return found.Count;
        }
    }

    /// <summary>A job for the recording of <paramref name="mic"/>, or null when it is not an orphan.</summary>
    private ProcessingJob? TryRecover(string mic, string timestamp)
    {
        var sidecars = RecordingSidecars.ForMicPath(mic)!;
        // Any of these means some stage already owns the recording.
        if (File.Exists(sidecars.QueuedMarkerPath) || File.Exists(sidecars.UploadedMarkerPath)
            || File.Exists(sidecars.RequestPath) || File.Exists(sidecars.TerminalCanceledPath)
            || File.Exists(sidecars.AudioUploadPath) || File.Exists(sidecars.AudioRejectedMarkerPath))
            return null;

        var system = Path.Combine(sidecars.Directory, $"recording_{timestamp}_system.wav");
        if (!File.Exists(system)) return null;
        if (File.GetLastWriteTimeUtc(mic) > DateTime.UtcNow - QuietBeforeRecovery) return null;

        RecordingPathSafety.CheckAncestors(mic);
        RecordingPathSafety.CheckAncestors(system);
        // A recording cut off by a crash can carry wrong RIFF sizes.
        if (WavHeaderRepair.TryRepair(mic)) _log.LogInformation("Repaired the WAV header of {File}", Path.GetFileName(mic));
        if (WavHeaderRepair.TryRepair(system)) _log.LogInformation("Repaired the WAV header of {File}", Path.GetFileName(system));

        var duration = _durations.ReadDuration(mic);
        if (duration is not { } length || length < MeetingCoordinator.MinimumDuration) return null;

        return ProcessingJob.ForSavedRecording(timestamp, mic, system, length, _settings.Current, isRecovered: true);
    }

    public void Dispose() => _stopping.Dispose();
}
