using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Recovery;

/// <summary>
/// Answers "has this recording been cancelled?" by looking for a cancel marker anywhere under
/// the recordings root.
///
/// A recording is cancelled when `recording_{timestamp}_cancelled.marker` exists — ANYWHERE under
/// the recordings root. A job's folder is PROPERTY- dependent, so a cancel
/// marker can land in a sibling folder than the one the queue item's paths point at:
/// `⋯\2026-08-10\queues\` ⇄ `⋯\2026-08-10\`, and the property can change mid-recording.
///
/// DESIGN: the marker name carries the timestamp and two recordings cannot share one, so the
/// whole-tree walk is unambiguous — unless a copy of the same timestamp exists outside the live
/// folder (a manual backup, an older date folder), in which case a marker is matched to ITS JOB
/// by the job_id inside it (or, for one-argument callers, by exact full path).
/// </summary>
public static class RecordingCancellation
{
    private const string QueuedMarkerSuffix = "_queued.marker";

    private static readonly Regex MarkerName = new(
        @"^recording_(\d{8}_\d{6})_cancelled\.marker$",
        RegexOptions.CultureInvariant);

    /// <summary>Per-write-directory gates, keyed by directory path (case-insensitive on Windows).</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> WriteGates = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// Writes the durable cancel marker beside the recording: <c>{"job_id": "…"}</c>, so the
    /// marker names its job even where a copy of the same timestamp exists. Written to a temp file
    /// and moved over the marker, one writer per folder at a time.
    /// </summary>
    public static void Write(RecordingSidecars sidecars, Guid jobId)
    {
        var gate = WriteGates.GetOrAdd(sidecars.Directory, _ => new object());
        lock (gate)
        {
            RecordingPathSafety.CheckAncestors(sidecars.TerminalCanceledPath);
            var tempPath = sidecars.TerminalCanceledPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["job_id"] = jobId.ToString("D"),
            }));
            File.Move(tempPath, sidecars.TerminalCanceledPath, overwrite: true);
        }
    }

    /// <summary>
    /// Reads the job id a cancel marker names, or null when the name isn't a marker. When the
    /// marker is oversized or its content is not JSON naming a job id, the id falls back to the
    /// deterministic id of its timestamp. A marker CAN be empty (a pre-change cancel raced ahead
    /// of its queued write). I/O failures propagate to the caller.
    /// </summary>
    public static Guid? TryReadJobId(string path)
    {
        var fileName = Path.GetFileName(path);
        var m = MarkerName.Match(fileName);
        if (!m.Success)
        {
            return null;
        }

        // Identify only through a safe path: a hostile marker — reparse
        // inside, or a juncture swap of `queues/` between this read and the later move / delete
        // — must not name a job the cancellation then acts on.
        RecordingPathSafety.CheckAncestors(path);

        try
        {
            var info = new FileInfo(path);
            // Only files over 4096 bytes skip parsing; they still yield the timestamp's id rather
            // than null, so they are still treated as markers.
            if (info.Length > 4096)
            {
                return RecordingJobId.ForTimestamp(m.Groups[1].Value); // oversized → ignore rather than read whole
            }

            // An empty file throws JsonException here and so gets the timestamp-derived id.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("job_id", out var id)
                && id.ValueKind == JsonValueKind.String
                && Guid.TryParse(id.GetString(), out var parsed))
            {
                return parsed;
            }
        }
        catch (JsonException)
        {
            // Non-JSON → fall through to the timestamp-derived id.
        }

        // Also reached when the JSON parses but has no string job_id that is a valid Guid.
        return RecordingJobId.ForTimestamp(m.Groups[1].Value);
    }

    /// <summary>
    /// One-argument form: is there a cancel marker at the exact path beside this mic file?
    /// </summary>
    public static bool IsCancelled(string micPath)
    {
        var sidecars = RecordingSidecars.ForMicPath(micPath);
        // The cancel marker sits beside the mic file under the same timestamp; a path that is not
        // a mic path is never cancelled in this form.
        return sidecars is not null && File.Exists(sidecars.TerminalCanceledPath);
    }

    /// <summary>
    /// Is the job cancelled? YES when a marker for it is found anywhere under root. In the
    /// two-argument form a marker is matched to the job by the job_id INSIDE the marker (or by
    /// its timestamp when that can't be read): a timestamp shared with another job (a backup
    /// copy or an older date folder) must not cancel this one.
    ///
    /// A marker that names another job, or could not be read, still cancels the job when it
    /// sits in the job's own folder. When parts of the tree could not be read, that folder is
    /// found BY ITS QUEUED MARKER, which names the job.
    ///
    /// Returns <see cref="JobCancellationState.Unknown"/> when no marker for the job could be
    /// found and either some folder of the tree could not be read or traversed, or a marker
    /// could not be read and the job's folder could not be located.
    /// </summary>
    public static JobCancellationState CheckJob(string root, Guid jobId) =>
        CheckJob(root, jobId, RecordingFolderReader.Disk);

    internal static JobCancellationState CheckJob(string root, Guid jobId, RecordingFolderReader reader)
    {
        // EVERYTHING after this is relative: the marker, the queued marker, the id-by-timestamp,
        // the walk (with the reparse filter) and the queue-file search. A cancel marker is what
        // recording startup DELETES — if the `recordings` key were a juncture, a stale marker
        // under the OS temp dir could cancel (and delete) a different job's recording. Raw input
        // shapes that fall back: drive-relative `C:relative`, reserved DOS
        // device names (CON.wav), NTFS alternate data streams.
        root = RecordingPathSafety.Normalize(root);

        if (!Directory.Exists(root))
        {
            // A missing root holds no markers, so this is a definite answer rather than Unknown.
            return JobCancellationState.NotCancelled;
        }

        var scan = new JobScan(jobId);
        Visit(root, reader, scan);

        if (scan.Cancelled)
        {
            return JobCancellationState.Cancelled;
        }

        // Unreadable folders or markers can still hide this job's state. First try to locate the
        // real folder through its own safe queued sidecar; otherwise fail closed and let recovery
        // retry across scans rather than uploading around an unknown cancel marker.
        var located = scan.Located ?? (scan.UnreadableFolders > 0 || scan.UnreadableMarkers > 0
            ? LocateByQueuedMarker(scan, reader)
            : (ValueTuple<string, string>?)null);
        // The located folder matches a recorded non-matching marker only when both directory and
        // timestamp agree, so a foreign marker elsewhere in the tree never cancels this job.
        if (located is { } hit && scan.OtherCancelMarkers.Contains(hit))
        {
            // A marker in the job's own folder that names a different job or could not be read.
            return JobCancellationState.Cancelled;
        }

        if (scan.UnreadableFolders == 0 && scan.UnreadableMarkers == 0)
        {
            return JobCancellationState.NotCancelled;
        }

        // A complete walk already returned above, so reaching here means something was unreadable:
        // NotCancelled only when every folder was read and the job's own folder was still found,
        // otherwise Unknown (an unread folder may hold this job's marker).
        return located is null || scan.UnreadableFolders > 0
            ? JobCancellationState.Unknown
            : JobCancellationState.NotCancelled;
    }

    /// <summary>
    /// Walks the tree once. An unreadable folder must not be allowed to prove "not cancelled":
    /// cancel markers can be absent, and stopping on a permission error would bypass cancellation.
    /// </summary>
    private static void Visit(string directory, RecordingFolderReader reader, JobScan scan)
    {
        List<string> files;
        List<string> children;
        try
        {
            // Both lists are materialized inside the try so an enumeration error mid-iteration is
            // counted as unreadable instead of escaping the walk.
            files = reader.Files(directory).ToList();
            children = reader.Folders(directory).ToList();
        }
        catch (Exception ex) when (IsUnreadable(ex))
        {
            // The branch is skipped entirely; the count keeps CheckJob from treating the missing
            // subtree as proof of no marker.
            scan.UnreadableFolders++;
            return; // branch unknowable
        }

        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            var m = RecordingFileName.Match(name);
            if (m.Success)
            {
                var ts = m.Groups[1].Value;
                if (MarkerName.IsMatch(name))
                {
                    Guid? markerId;
                    try
                    {
                        markerId = reader.MarkerJobId(file);
                    }
                    catch (Exception ex) when (IsUnreadable(ex))
                    {
                        markerId = null;
                    }

                    // An unreadable marker (null id) falls back to its timestamp-derived id; a
                    // readable id that names another job is never overridden by a matching
                    // timestamp.
                    if ((markerId is { } idOfMarker && idOfMarker == scan.JobId)
                        || (markerId is null && IdOf(ts) == scan.JobId))
                    {
                        scan.Cancelled = true;
                        // Stops the walk at the first match, so the counters and sets may be
                        // incomplete; CheckJob returns Cancelled before reading them.
                        return; // a marker for this job anywhere under root → cancelled
                    }

                    // A marker for another job (this folder or a sibling copy), or one whose own
                    // content could not be read: it cancels only if it sits in the job's own folder.
                    scan.OtherCancelMarkers.Add((directory, ts));
                    if (markerId is null)
                    {
                        scan.UnreadableMarkers++;
                    }
                }
                else if (name.EndsWith(QueuedMarkerSuffix, StringComparison.Ordinal))
                {
                    scan.QueuedMarkers.Add((directory, ts, file));
                }

                // Set by the first file of any kind whose timestamp maps to this job, so a backup
                // copy visited before the live folder can be taken as the job's folder.
                if (scan.Located == null && IdOf(ts) == scan.JobId)
                {
                    scan.Located = (directory, ts);
                }
            }
        }

        foreach (var child in children)
        {
            Visit(child, reader, scan);
            // The cancelled flag set deep in a child unwinds every level without visiting further
            // siblings.
            if (scan.Cancelled)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Finds the job's own folder by reading its queued sidecars. The first readable sidecar
    /// whose id matches wins; unreadable ones are skipped — a corrupt copy from a foreign folder
    /// cannot hide the real one.
    /// </summary>
    private static ValueTuple<string, string>? LocateByQueuedMarker(JobScan scan, RecordingFolderReader reader)
    {
        foreach (var (directory, ts, file) in scan.QueuedMarkers)
        {
            try
            {
                // The queued sidecar is expected to hold the id as text; surrounding whitespace is
                // ignored, and any other content simply fails to match.
                if (Guid.TryParse(reader.ReadText(file).Trim(), out var id) && id == scan.JobId)
                {
                    return (directory, ts);
                }
            }
            catch (Exception ex) when (IsUnreadable(ex))
            {
                // skip
            }
        }

        return null; // expected when the job has no queued marker (or none of them name it)
    }

    /// <summary>
    /// Memoized across calls and threads; entries are never removed, so the cache grows with each
    /// distinct timestamp seen.
    /// </summary>
    private static Guid IdOf(string timestamp) =>
        TimestampIds.GetOrAdd(timestamp, RecordingJobId.ForTimestamp);

    private static readonly Regex RecordingFileName = new(
        @"^recording_(\d{8}_\d{6})_",
        RegexOptions.CultureInvariant);

    /// <summary>Timestamp → job id, memoized (a visit computes the id of every recording file's timestamp).</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Guid> TimestampIds =
        new(StringComparer.Ordinal);

    private sealed class JobScan(Guid jobId)
    {
        public Guid JobId { get; } = jobId;
        public bool Cancelled { get; set; }
        public (string Directory, string Timestamp)? Located { get; set; }
        public int UnreadableFolders { get; set; }
        public int UnreadableMarkers { get; set; }

        /// <summary>Markers whose job_id names some OTHER job, or whose content could not be read.</summary>
        public HashSet<(string Directory, string Timestamp)> OtherCancelMarkers { get; } = [];

        /// <summary>Every `_queued.marker` seen, for locating the folder when the scan is incomplete.</summary>
        public List<(string Directory, string Timestamp, string File)> QueuedMarkers { get; } = [];
    }

    /// <summary>Exceptions that mean "this folder/marker is out of reach" — fail toward Unknown, never cancel.</summary>
    private static bool IsUnreadable(Exception ex) =>
        ex is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or SecurityException;
}

/// <summary>
/// The directory read — injectable so the unauthorized/corrupt/reparse branches can be
/// exercised.
/// </summary>
internal sealed class RecordingFolderReader
{
    public static readonly RecordingFolderReader Disk = new();

    public Func<string, IEnumerable<string>> Files { get; init; } = directory =>
        Directory.EnumerateFiles(directory, "recording_*");

    public Func<string, IEnumerable<string>> Folders { get; init; } = directory => Directory
        .EnumerateDirectories(directory)
        .Where(child => (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0);

    public Func<string, Guid?> MarkerJobId { get; init; } = RecordingCancellation.TryReadJobId;

    public Func<string, string> ReadText { get; init; } = File.ReadAllText;
}
