/*
 * Counts recording sets that have not reached the server and deletes app-owned data in several
 * scopes. A set is all files in one directory sharing a "recording_" stem of eight digits,
 * underscore, six digits. A set is unsent unless it has an `_uploaded.marker`, or, when a delivery
 * ledger is given, its `_queued.marker` names a job the ledger reports as Delivered. File walks go
 * through SafeFiles, which skips reparse points, or DeleteContents, which refuses a reparse-point
 * root and does not descend into linked subdirectories. Read-only attributes are cleared before
 * each file is deleted.
 */
using System.Text.RegularExpressions;
using Ralsavex.Core.App;
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Storage;

public static class DataWipe
{
    public static int CountUnsent(string recordingsDir)
        => SetsWithoutUploadedMarker(recordingsDir).Count;

    /// <summary>
    /// Without a ledger this equals CountUnsent; with one, each marker-less set reads its queued
    /// marker and asks the ledger, one set at a time.
    /// </summary>
    public static async Task<int> CountUnsentAsync(string recordingsDir,
        ITranscriptDeliveryLedger? ledger, CancellationToken ct = default)
    {
        var candidates = SetsWithoutUploadedMarker(recordingsDir);
        if (ledger is null) return candidates.Count;
        var unsent = 0;
        foreach (var set in candidates)
        {
            ct.ThrowIfCancellationRequested();
            if (!await DeliveredByQueueAsync(set + "_queued.marker", ledger, ct).ConfigureAwait(false))
                unsent++;
        }
        return unsent;
    }

    /// <summary>
    /// Returns full stem paths, not file names, so one stem in two subdirectories gives two sets;
    /// comparison ignores case.
    /// </summary>
    private static List<string> SetsWithoutUploadedMarker(string recordingsDir)
    {
        if (!Directory.Exists(recordingsDir))
            return new List<string>();

        var sets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var delivered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in SafeFiles(recordingsDir))
        {
            var name = Path.GetFileName(file);
            // The stem must be followed by "_" or ".", so "…_mic.wav" and ".m4a" both map to the
            // same set, while a longer digit run does not match.
            var match = Regex.Match(name, @"^(recording_\d{8}_\d{6})(?:_|\.)");
            if (match.Success)
            {
                var set = Path.Combine(Path.GetDirectoryName(file)!, match.Groups[1].Value);
                sets.Add(set);
                // Recorded regardless of enumeration order: an `_uploaded` marker
                // may be seen before the set's other files.
                if (name.EndsWith("_uploaded.marker", StringComparison.Ordinal)) delivered.Add(set);
            }
        }
        return sets.Where(p => !delivered.Contains(p)).ToList();
    }

    // A set whose `_queued.marker` job the ledger reports as delivered counts as sent.
    private static async Task<bool> DeliveredByQueueAsync(string queuedMarker,
        ITranscriptDeliveryLedger ledger, CancellationToken ct)
    {
        Guid jobId;
        try
        {
            // A missing marker, text that is not a GUID, or a read failure all count as not
            // delivered, keeping the set in the unsent count.
            if (!File.Exists(queuedMarker)
                || !Guid.TryParse(File.ReadAllText(queuedMarker).Trim(), out jobId)) return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        // Any ledger failure except cancellation counts as not delivered; cancellation propagates
        // to the caller.
        try { return (await ledger.LookupAsync(jobId, ct).ConfigureAwait(false)).State == TranscriptJobState.Delivered; }
        catch (Exception e) when (e is not OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Lazy recursive walk: a reparse-point root yields nothing, and linked files and
    /// subdirectories are skipped, each child being checked when recursion reaches it. Enumeration
    /// errors propagate to the caller.
    /// </summary>
    public static IEnumerable<string> SafeFiles(string dir)
    {
        if (!Directory.Exists(dir)) yield break;
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) yield break;
        foreach (var file in Directory.EnumerateFiles(dir))
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) yield return file;
        foreach (var child in Directory.EnumerateDirectories(dir))
            foreach (var file in SafeFiles(child))
                yield return file;
    }

    /// <summary>
    /// Deletes matching files at any depth under dir; with allowLegacyPatterns false it deletes
    /// nothing.
    /// </summary>
    public static void DeleteOwnedRecordings(string dir, bool allowLegacyPatterns = true)
    {
        if (!allowLegacyPatterns) return;
        foreach (var file in SafeFiles(dir))
        {
            if (!IsOwnedRecordingName(Path.GetFileName(file))) continue;
            File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
            File.Delete(file);
        }
    }

    /// <summary>
    /// Whole name must match: per-source wav with optional 16k and 32-hex suffix, 16k wav parts,
    /// m4a with optional merged or part, the listed json sidecars and markers; other files stay.
    /// </summary>
    public static bool IsOwnedRecordingName(string name)
        => Regex.IsMatch(name,
            @"^recording_\d{8}_\d{6}(?:_(?:mic|system)(?:_16k(?:_[0-9a-f]{32})?)?\.wav|_(?:mic|system)_16k(?:_[0-9a-f]{32})?\.wav\.part|(?:_merged)?(?:\.part)?\.m4a|_(?:request|transcript|audio_upload|server|server_url)\.json|_(?:uploaded|queued|audio_rejected|cancelled)\.marker)$");

    /// <summary>
    /// Deletes only files the ownership store lists for this root and prefix. Each path is confined
    /// to root and its hash is checked both before and after clearing read-only, so a file whose
    /// content changed in between is kept. Per-file confinement, IO and access errors skip that
    /// file; cancellation is checked per entry.
    /// </summary>
    public static async Task DeleteOwnedSyncAsync(
        string root,
        string profilePrefix,
        IRecordingsOwnershipStore ownership,
        CancellationToken ct)
    {
        foreach (var owned in await ownership.EnumerateOwnedAsync(root, profilePrefix, ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var path = RecordingPathSafety.Confine(root, owned.RelativePath);
                if (!RecordingCleanupProof.Matches(root, path, owned.Sha256)) continue;
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                if (RecordingCleanupProof.Matches(root, path, owned.Sha256)) File.Delete(path);
            }
            catch (InvalidDataException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    internal static void DeleteStaging(string stage)
    {
        DeleteContents(stage);
        Directory.Delete(stage);
    }

    /// <summary>
    /// Removes only the listed settings, database and data files, top-level debug*.log files, and
    /// the listed directories; a linked data directory is removed without emptying its target.
    /// </summary>
    public static void DeleteLegacyOwnedData(string root)
    {
        if (!Directory.Exists(root)) return;
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Папка данных является ссылкой.");
        foreach (var name in DataFolderMigration.SettingsFiles.Concat(DataFolderMigration.DatabaseFiles).Concat(DataFolderMigration.DataFiles))
            if (File.Exists(Path.Combine(root, name))) File.Delete(Path.Combine(root, name));
        foreach (var file in Directory.EnumerateFiles(root, "debug*.log"))
            File.Delete(file);
        foreach (var name in DataFolderMigration.DataDirectories)
        {
            var dir = Path.Combine(root, name);
            if (!Directory.Exists(dir)) continue;
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) == 0) DeleteContents(dir);
            Directory.Delete(dir);
        }
    }

    /// <summary>
    /// Deletes only when both paths resolve to the same full path ignoring case, and never a volume
    /// root: "C:\" trims to "C:", equal to its root, so it throws.
    /// </summary>
    public static void DeleteProfile(string actualDir, string expectedDir)
    {
        var actual = Path.GetFullPath(actualDir).TrimEnd(Path.DirectorySeparatorChar);
        var expected = Path.GetFullPath(expectedDir).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
            || string.Equals(actual, Path.GetPathRoot(actual), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Папка данных не принадлежит этой сборке Ralsavex.");
        if (!Directory.Exists(actual)) return;
        DeleteContents(actual);
        Directory.Delete(actual);
    }

    /// <summary>
    /// Recurses into real subdirectories before deleting them; a linked subdirectory is not
    /// descended into and is passed straight to Directory.Delete.
    /// </summary>
    private static void DeleteContents(string dir)
    {
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Удаление данных через ссылку запрещено.");
        foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
        {
            var attrs = File.GetAttributes(entry);
            if ((attrs & FileAttributes.Directory) != 0)
            {
                if ((attrs & FileAttributes.ReparsePoint) == 0) DeleteContents(entry);
                Directory.Delete(entry);
            }
            else { File.SetAttributes(entry, attrs & ~FileAttributes.ReadOnly); File.Delete(entry); }
        }
    }
}
