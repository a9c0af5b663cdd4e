/*
 * Removes aged recording files below a root folder in three passes and returns how many files it
 * deleted. The first pass finds upload markers anywhere below the root and deletes the audio set
 * that shares each marker's name prefix. The second deletes old short recordings in the root's
 * tooshort folder, and the third deletes week-old temporary audio. Each pass checks a name's
 * delivery markers before deleting, steps around reparse points, and asks the same ownership set
 * and deletion proof before each delete.
 */
using System.Text.RegularExpressions;

namespace Ralsavex.Core.Storage;

/// <summary>
/// Deletes recordings that were fully uploaded and are older than the retention window,
/// plus old rejected short recordings and abandoned temporary files. Recordings whose
/// delivery is still pending are never deleted, and reparse points are never followed.
/// </summary>
public static class RetentionCleaner
{
    /// <param name="deletionProof">Last check immediately before a destructive file delete.
    /// Callers pass owned/superseded proof; null preserves pure low-level semantics for tests.</param>
    public static int Clean(
        string root, int deliveredDays, DateTime utcNow, bool keepAudio = true,
        IReadOnlySet<string>? allowedPaths = null, Func<string, bool>? deletionProof = null,
        Action<string>? inaccessible = null)
    {
        // With no set, every path counts as owned; otherwise the normalized path must be a member,
        // so an empty set forbids all deletes.
        bool AllowedByOwnership(string path)
            => allowedPaths is null || allowedPaths.Contains(RecordingPathSafety.Normalize(path));
        // A delete needs ownership and, when a proof is given, the proof's approval as well; a
        // null proof counts as approval.
        bool DeleteAllowed(string path)
            => AllowedByOwnership(path) && (deletionProof?.Invoke(path) ?? true);
        if (!Directory.Exists(root)) return 0;
        var removed = 0;

        // When audio is kept and retention is zero days or fewer, the marker pass is skipped and
        // uploaded audio stays indefinitely; the other two passes still run.
        if (!keepAudio || deliveredDays > 0)
        foreach (var marker in SafeFiles(root, inaccessible).Where(p => Regex.IsMatch(Path.GetFileName(p), @"^recording_\d{8}_\d{6}_uploaded\.marker$")))
        {
            if (!DeleteAllowed(marker)) continue;
            // Strips the marker suffix from the full path, so
            // ...\recording_12345678_123456_uploaded.marker becomes ...\recording_12345678_123456,
            // the prefix that every audio companion shares.
            var prefix = marker[..^"_uploaded.marker".Length];
            // The cutoff is now minus the retention days when audio is kept, and now itself when
            // it is not. With 30 days, a marker written 31 days ago goes on and one written 29
            // days ago is skipped.
            if (File.GetLastWriteTimeUtc(marker) > utcNow.AddDays(keepAudio ? -deliveredDays : 0)) continue;
            if (IsPending(prefix)) continue; // delivery in-flight: delete only after success.
            removed += DeleteSet(prefix, DeleteAllowed);
        }

        // Rejected short recordings would otherwise pile up forever.
        foreach (var folder in new[] { "tooshort" })
        {
            var dir = Path.Combine(root, folder);
            // A missing folder, or one that is a reparse point, is skipped as a whole; only its
            // top level is listed.
            if (!Directory.Exists(dir) || IsReparse(dir)) continue;
            foreach (var wav in FilesOf(dir, inaccessible))
            {
                // An attribute read error counts as a reparse point here, so such a file is left
                // alone.
                if (!AllowedByOwnership(wav) || IsReparseSafe(wav)) continue;
                // Short recordings are kept for a fixed 90 days, whatever the configured
                // retention.
                if (File.GetLastWriteTimeUtc(wav) > utcNow.AddDays(-90)) continue;
                if (wav.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || wav.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase))
                {
                    var fileName = Path.GetFileName(wav);
                    // us is the last underscore, and a value under 10 means there is none after
                    // the recording_ prefix. For recording_12345678_123456_mic.wav it is 25, and
                    // the pending check uses recording_12345678_123456.
                    var us = fileName.LastIndexOf('_');
                    if (!fileName.StartsWith("recording_", StringComparison.Ordinal) || us < 10) continue;
                    if (IsPending(Path.Combine(dir, fileName[..us]))) continue;
                    try
                    {
                        // The full check sits inside the try, so an IO or access error raised by
                        // the proof skips only this file.
                        if (!DeleteAllowed(wav)) continue;
                        File.Delete(wav);
                        removed++;
                    }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
        // Abandoned recovery intermediates. Delivery companions are excluded
        // structurally by the name pattern.
        return removed + CleanTemporary(root, utcNow, DeleteAllowed, inaccessible);
    }

    private static int CleanTemporary(
        string root, DateTime utcNow, Func<string, bool> allowed, Action<string>? inaccessible)
    {
        var removed = 0;
        var temporaryName = new Regex(
            @"^(recording_\d{8}_\d{6})(?:_(?:mic|system)_16k(?:_[0-9a-f]{32})?\.wav(?:\.part)?|(?:_merged)?\.part\.m4a)$");
        foreach (var file in SafeFiles(root, inaccessible))
        {
            var match = temporaryName.Match(Path.GetFileName(file));
            if (!match.Success || File.GetLastWriteTimeUtc(file) > utcNow.AddDays(-7)) continue;
            var prefix = Path.Combine(Path.GetDirectoryName(file)!, match.Groups[1].Value);
            // IsPending counts a cancelled marker as pending, so that marker is tested first: a
            // cancelled recording's temporaries go even while other delivery markers remain.
            if (!File.Exists(prefix + "_cancelled.marker") && IsPending(prefix)) continue;
            try
            {
                // Exists is checked again because the file may have gone since the listing.
                if (File.Exists(file) && allowed(file)) { File.Delete(file); removed++; }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>
    /// Yields files lazily, depth first. The listing is read into arrays because C# allows no yield
    /// return inside a try that has a catch, so only this folder's read is guarded, and an
    /// unreadable folder is reported and skipped while its siblings go on.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string dir, Action<string>? inaccessible)
    {
        string[] files, children;
        try
        {
            // Never descend into a reparse point (symlink/junction): the filtering
            // below matches the name rather than where it resolves.
            if (IsReparse(dir)) yield break;
            files = Directory.GetFiles(dir);
            children = Directory.GetDirectories(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            inaccessible?.Invoke(dir);
            yield break;
        }
        // Files that are reparse points, or whose attributes cannot be read, are not yielded.
        foreach (var file in files) if (!IsReparseSafe(file)) yield return file;
        foreach (var child in children)
            foreach (var file in SafeFiles(child, inaccessible)) yield return file;
    }

    private static string[] FilesOf(string dir, Action<string>? inaccessible)
    {
        // Top level only, no recursion; an unreadable folder is reported and treated as empty.
        try { return Directory.GetFiles(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            inaccessible?.Invoke(dir);
            return [];
        }
    }

    private static bool IsReparseSafe(string path)
    {
        // An IO or access error is treated as a reparse point, so callers skip the file rather
        // than touch it.
        try { return IsReparse(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    private static bool IsPending(string prefix)
        => new[] { "_request.json", "_queued.marker", "_audio_upload.json", "_attempting.marker", "_cancelled.marker" }
            .Any(s => File.Exists(prefix + s));

    private static bool IsReparse(string path)
        => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static int DeleteSet(string prefix, Func<string, bool> allowed)
    {
        var n = 0;
        // Only these eight audio names are deleted. The upload marker is not among them, so it
        // stays, and later passes find nothing more to delete.
        foreach (var ext in new[] { ".m4a", "_merged.m4a", ".part.m4a", "_merged.part.m4a",
                                    "_mic.wav", "_system.wav", "_mic_16k.wav", "_system_16k.wav" })
        {
            var f = prefix + ext;
            try { if (File.Exists(f) && !IsReparse(f) && allowed(f)) { File.Delete(f); n++; } }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return n;
    }
}
