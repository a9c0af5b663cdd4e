/*
 * Moves the recordings folder to a new root by copying every accepted file into a hidden staging
 * folder under the destination, checking each copy by hash, then moving the copies into place,
 * repointing stored recording paths, re-tracking ownership and saving the new folder setting.
 * Before each phase starts, the code writes a journal in the data folder, so RecoverAsync can
 * finish or undo an interrupted run. RelocateAsync calls RecoverAsync at the start, after a
 * failure once the old setting is restored, and after success to remove the old files.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Ralsavex.Core.App;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Updates;

namespace Ralsavex.Core.Storage;

/// <summary>Copies the owned recordings to the chosen folder, verifies each copy and switches after path repair.</summary>
public sealed class RecordingsRelocation(ISettingsStore settings, IBusyState busy,
    IRecordingsOwnershipStore ownership, IRecordingPathsRelocator paths, string dataDir, string profilePrefix,
    ILogger<RecordingsRelocation>? log = null) : IRecordingsRelocationService
{
    /// <summary>
    /// One permit, so only one RelocateAsync runs at a time in this instance; RecoverAsync does not
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string JournalPath => Path.Combine(dataDir, "recordings-relocation.json");

    public async Task<RecordingsRelocationResult> RelocateAsync(string destinationRoot, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // TryEnter returning null means maintenance is already running, so the move is
            // refused; the handle is released when the try block ends.
            using var _ = UpdateMaintenanceGate.TryEnter() ?? throw new IOException("Ralsavex ещё работает; дождитесь окончания обработки.");
            // Resolves any journal left by an earlier run before a new journal replaces it.
            await RecoverAsync(ct).ConfigureAwait(false); CheckIdle(); var original = settings.Current;
            // An empty setting means the default recordings folder is in use.
            string source = RecordingPathSafety.Canonical(string.IsNullOrWhiteSpace(original.RecordingsFolder) ? RalsavexPaths.RecordingsDir : original.RecordingsFolder);
            string destination = RecordingPathSafety.Canonical(destinationRoot);
            // Choosing the current folder is a no-op reporting zero files moved.
            if (RecordingPathSafety.SamePath(source, destination)) return new(0, IsCloudFolder(destination));
            // Nesting in either direction is refused, so the source enumeration, the staging
            // folder, the journal and the later deletions never share a tree.
            if (IsWithin(source, destination) || IsWithin(destination, source) || IsWithin(destination, RecordingPathSafety.Normalize(dataDir)) || IsWithin(RecordingPathSafety.Normalize(dataDir), destination))
                throw new IOException("Выберите отдельную папку вне папки данных и текущей папки записей.");
            string? install = SilentSetupRunner.VelopackRootOf(Environment.ProcessPath);
            if (install is not null && (IsWithin(destination, Path.GetFullPath(install)) || IsWithin(Path.GetFullPath(install), destination)))
                throw new IOException("Нельзя сохранять записи в папке установки Ralsavex.");
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrWhiteSpace(windows) && IsWithin(destination, Path.GetFullPath(windows)))
                throw new IOException("Нельзя сохранять записи в системной папке.");
            Directory.CreateDirectory(destination);
            var owned = await ownership.EnumerateOwnedAsync(source, profilePrefix, ct).ConfigureAwait(false);
            // Files with recording names but no ownership record are accepted only when moving out
            // of the default folder.
            bool allowLegacy = RecordingPathSafety.SamePath(source, RalsavexPaths.RecordingsDir);
            var ownedMap = owned.ToDictionary(entry => entry.RelativePath, StringComparer.Ordinal);
            var files = new List<MoveFile>();
            foreach (string file in DataWipe.SafeFiles(source))
            {
                ct.ThrowIfCancellationRequested();
                string relative = Path.GetRelativePath(source, file);
                ownedMap.TryGetValue(relative, out var tracked);
                bool transcriptName = DataWipe.IsOwnedRecordingName(Path.GetFileName(file));
                // For example, an untracked file with a recording name in a custom folder aborts
                // the whole move before anything is written, while an untracked file with any
                // other name is skipped and stays where it is.
                if (tracked is null && !allowLegacy && transcriptName)
                    throw new IOException("В этой папке есть записи без подтверждённого владельца; перенос отменён, все файлы сохранены.");
                if (tracked is null && (!allowLegacy || !transcriptName)) continue;
                string target = RecordingPathSafety.Confine(destination, relative);
                // A name clash at the destination aborts the move while the destination still
                // holds only the newly created folder.
                if (File.Exists(target) || Directory.Exists(target)) throw new IOException("В выбранной папке уже есть файл с таким именем; выберите другую папку.");
                // The hash is taken here, before copying, and is the reference that every later
                // check and deletion compares against.
                files.Add(new(relative, await RecordingsOwnershipStore.HashAsync(file, ct).ConfigureAwait(false), (File.GetAttributes(file) & FileAttributes.ReadOnly) != 0, tracked));
            }

            // RecoverAsync accepts only a stage whose path starts with the destination plus this
            // prefix.
            string stage = Path.Combine(destination, ".ralsavex-relocate-" + Guid.NewGuid().ToString("N"));
            var journal = new Journal(source, destination, stage, files);
            // The journal is saved before the stage exists, so a crash can never leave a stage
            // that recovery does not know about.
            await SaveAsync(journal).ConfigureAwait(false);
            Directory.CreateDirectory(stage);
            try
            {
                foreach (var file in files)
                {
                    string sourcePath = RecordingPathSafety.Confine(source, file.Relative);
                    string staged = RecordingPathSafety.Confine(stage, file.Relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                    await using (FileStream input = new(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
                    await using (FileStream output = new(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        await input.CopyToAsync(output, ct).ConfigureAwait(false);
                        await output.FlushAsync(ct).ConfigureAwait(false);
                        // Flush(true) also asks the OS to write its buffers to disk before the
                        // copy is hashed.
                        output.Flush(true);
                    }
                    // The read-only flag is set only after the write handle is closed.
                    if (file.ReadOnly) File.SetAttributes(staged, File.GetAttributes(staged) | FileAttributes.ReadOnly);
                    if (await RecordingsOwnershipStore.HashAsync(staged, ct).ConfigureAwait(false) != file.Sha) throw new IOException("Не удалось проверить копию записи.");
                }
                // Checked again because copying may take long enough for recording or processing
                // to start.
                CheckIdle();
                // From here on, recovery that is not committed deletes destination files whose
                // hash matches, undoing the moves below.
                journal = journal with { Published = true };
                await SaveAsync(journal).ConfigureAwait(false);
                foreach (var file in files)
                {
                    string target = RecordingPathSafety.Confine(destination, file.Relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Move(RecordingPathSafety.Confine(stage, file.Relative), target);
                }
                // Saved before repointing so that an uncommitted recovery repoints the paths back
                // to the source.
                journal = journal with { PathsChanged = true };
                await SaveAsync(journal).ConfigureAwait(false);
                await paths.RelocateAsync(source, destination, ct).ConfigureAwait(false);
                foreach (var file in files)
                {
                    // Legacy files with no ownership record are tracked as private captures owned
                    // by the profile prefix.
                    var owner = file.Ownership?.Owner ?? new(profilePrefix, "", "private-profile:" + profilePrefix);
                    await ownership.TrackAsync(destination, file.Relative, file.Ownership?.Kind ?? "private_capture", owner, ct).ConfigureAwait(false);
                }
                settings.QueueUpdate(current => current with { RecordingsFolder = destination });
                // The setting is flushed before Committed is written; recovery also treats a
                // setting equal to the destination as committed, which covers a crash between
                // these two saves.
                await settings.FlushAsync(ct).ConfigureAwait(false);
                journal = journal with { Committed = true };
                await SaveAsync(journal).ConfigureAwait(false);
            }
            catch
            {
                // Restoring the old folder makes the recovery below see the run as uncommitted and
                // roll it back.
                settings.QueueUpdate(current => current with { RecordingsFolder = original.RecordingsFolder });
                await settings.FlushAsync(CancellationToken.None).ConfigureAwait(false);
                await RecoverAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            log?.LogInformation("Recordings folder moved: {Files} files from {Source} to {Destination}", files.Count, source, destination);
            // The journal is now committed, so recovery completes the path change, deletes the
            // source copies and removes the journal.
            await RecoverAsync(ct).ConfigureAwait(false);
            return new(files.Count, IsCloudFolder(destination));
        }
        finally { _gate.Release(); }
    }

    private sealed record MoveFile(string Relative, string Sha, bool ReadOnly, OwnedRecordingFile? Ownership);
    private sealed record Journal(string Source, string Destination, string Stage, List<MoveFile> Files,
        bool Published = false, bool PathsChanged = false, bool Committed = false);

    /// <summary>Rolls back or completes an interrupted relocation from its journal.</summary>
    public async Task RecoverAsync(CancellationToken ct)
    {
        if (!File.Exists(JournalPath)) return;
        // 8L << 20 is 8,388,608 bytes; larger journals are rejected before being read.
        if (new FileInfo(JournalPath).Length > 8L << 20) throw new InvalidDataException("Invalid relocation journal.");
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath))
            ?? throw new InvalidDataException("Invalid relocation journal.");
        string source = RecordingPathSafety.Canonical(journal.Source), destination = RecordingPathSafety.Canonical(journal.Destination);
        // A stage path outside the destination, or without the prefix, is rejected instead of
        // deleted.
        if (!journal.Stage.StartsWith(destination + Path.DirectorySeparatorChar + ".ralsavex-relocate-", RecordingPathSafety.Comparison))
            throw new InvalidDataException("Invalid relocation stage.");
        bool committed = journal.Committed || (!string.IsNullOrWhiteSpace(settings.Current.RecordingsFolder) && RecordingPathSafety.SamePath(settings.Current.RecordingsFolder!, destination));
        if (!committed && journal.PathsChanged) await paths.RelocateAsync(destination, source, ct).ConfigureAwait(false);
        if (committed) await paths.CompleteAsync(source, destination, ct).ConfigureAwait(false);
        foreach (var file in journal.Files)
        {
            // Committed: the source copies are removed. Uncommitted: the published copies in the
            // destination are removed.
            var root = committed ? source : destination;
            string candidate = RecordingPathSafety.Confine(root, file.Relative);
            // Only a file whose hash still equals the recorded one is deleted; an uncommitted,
            // unpublished run deletes nothing here, because the files exist only in the stage.
            if ((committed || journal.Published) && File.Exists(candidate) && await RecordingsOwnershipStore.HashAsync(candidate, ct).ConfigureAwait(false) == file.Sha)
            {
                // File.Delete fails on read-only files, so the flag is cleared first.
                File.SetAttributes(candidate, File.GetAttributes(candidate) & ~FileAttributes.ReadOnly);
                File.Delete(candidate);
            }
        }
        if (Directory.Exists(journal.Stage)) DataWipe.DeleteStaging(journal.Stage);
        // Deleted last, so a recovery that fails midway runs again from the same journal next
        // time.
        await DurableFile.DeleteAsync(JournalPath, ct).ConfigureAwait(false);
    }

    private Task SaveAsync(Journal journal)
    {
        Directory.CreateDirectory(dataDir);
        return DurableFile.ReplaceAllTextAsync(JournalPath, JsonSerializer.Serialize(journal));
    }

    private void CheckIdle()
    {
        // Any active recording, dictation, processing, download, call or upload blocks the move.
        if (busy.IsRecording || busy.IsDictating || busy.IsProcessing || busy.IsDownloading || busy.IsCallActive || busy.IsUploading)
            throw new IOException("Ralsavex закончит запись и обработку; после этого можно перенести папку.");
    }

    /// <summary>
    /// The separator is appended so that a root such as C:\Rec does not match C:\Records.
    /// </summary>
    private static bool IsWithin(string candidate, string root)
        => candidate.Equals(root, RecordingPathSafety.Comparison) || candidate.StartsWith(root + Path.DirectorySeparatorChar, RecordingPathSafety.Comparison);

    /// <summary>
    /// A path counts as a cloud folder when it lies inside the folder named by any of these
    /// OneDrive environment variables that is set.
    /// </summary>
    public static bool IsCloudFolder(string path)
        => new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" }
            .Select(Environment.GetEnvironmentVariable)
            .Any(root => !string.IsNullOrWhiteSpace(root) && IsWithin(path, Path.GetFullPath(root!)));
}
