/*
 * Repeats the processing of a saved recording from the arguments of a failure notice (recording
 * key, duration, job id): finds the recording's tracks under the archive folder and builds a
 * fresh ProcessingJob with the deterministic id of its timestamp, or says why it cannot.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Pipeline;

public static class TranscriptionRetry
{
    public enum Verdict
    {
        /// <summary>The job was built; the caller enqueues it.</summary>
        Success,
        /// <summary>The toast dispatcher's name for <see cref="Success"/>.</summary>
        Queued = Success,
        AlreadyQueued,
        /// <summary>The transcript of this recording is already on the server.</summary>
        AlreadySent,
        /// <summary>The recording is known but its audio tracks are gone.</summary>
        AudioMissing,
        /// <summary>The arguments name no recording (or no duration) to repeat.</summary>
        NothingRecorded,
        /// <summary>The recordings folder itself does not exist.</summary>
        ArchiveMissing,
    }

    private static readonly Regex RecordingKey = new(@"^\d{8}_\d{6}$", RegexOptions.CultureInvariant);

    /// <summary>A recording key is the timestamp its files are named by (yyyyMMdd_HHmmss).</summary>
    public static bool IsRecordingKey(string? key) => key is not null && RecordingKey.IsMatch(key);

    /// <summary>
    /// What to reveal for a notice: the recording's microphone track when it is found under
    /// <paramref name="recordingsDirectory"/>, else the folder itself.
    /// </summary>
    public static string FolderTarget(IReadOnlyDictionary<string, string>? arguments, string recordingsDirectory)
    {
        if (arguments is not null
            && arguments.TryGetValue(ToastTemplates.RecordingArgument, out var key)
            && IsRecordingKey(key)
            && FindMicTrack(recordingsDirectory, key) is { } mic)
            return mic;
        return recordingsDirectory;
    }

    public static Verdict TryBuildJob(
        IReadOnlyDictionary<string, string>? arguments,
        string archiveDirectory,
        RalsavexSettings settings,
        IReadOnlyList<ProcessingJob> queued,
        out ProcessingJob? job)
    {
        job = null;
        if (!Directory.Exists(archiveDirectory)) return Verdict.ArchiveMissing;
        if (arguments is null
            || !arguments.TryGetValue(ToastTemplates.RecordingArgument, out var key) || !IsRecordingKey(key)
            || !arguments.TryGetValue(ToastTemplates.DurationArgument, out var durationText)
            || !double.TryParse(durationText, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            || seconds <= 0)
            return Verdict.NothingRecorded;

        var id = RecordingJobId.ForTimestamp(key);
        var micPath = FindMicTrack(archiveDirectory, key);
        if (queued.Any(existing => existing.Id == id
                || (micPath is not null && string.Equals(existing.MicPath, micPath, RecordingPathSafety.Comparison))))
            return Verdict.AlreadyQueued;
        if (micPath is null) return Verdict.AudioMissing;

        var sidecars = RecordingSidecars.ForMicPath(micPath)!;
        if (File.Exists(sidecars.UploadedMarkerPath)) return Verdict.AlreadySent;
        var systemPath = Path.Combine(sidecars.Directory, $"recording_{key}_system.wav");
        if (!File.Exists(systemPath)) return Verdict.AudioMissing;

        job = ProcessingJob.ForSavedRecording(key, micPath, systemPath, TimeSpan.FromSeconds(seconds), settings);
        return Verdict.Success;
    }

    /// <summary>The microphone track of the recording, searched through the whole archive.</summary>
    private static string? FindMicTrack(string root, string key)
    {
        if (!Directory.Exists(root)) return null;
        var name = $"recording_{key}_mic.wav";
        try
        {
            return DataWipe.SafeFiles(root).FirstOrDefault(path =>
                string.Equals(Path.GetFileName(path), name, StringComparison.Ordinal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
