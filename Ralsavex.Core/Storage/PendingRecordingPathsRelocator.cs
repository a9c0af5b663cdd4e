/*
 * Moves stored recording paths from one root to another. SQLite path columns are rewritten inside
 * one transaction, then JSON sidecars under the destination and ledger files under the data root
 * are rewritten atomically. Before each file write, a journal is saved that holds each touched
 * file's original bytes and the SHA-256 of its new contents, so a crash leaves enough to undo or
 * repeat the work. A relocation in the opposite direction first restores the journaled files, and
 * CompleteAsync deletes the journal once the caller has finished the move. Both public methods run
 * under a single-slot semaphore, so only one call at a time reads or writes the journal.
 */
using Ralsavex.Core.App;
using Dapper;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralsavex.Core.Storage;

/// <summary>
/// Crash-resumable companion to a recordings-folder move. Rewrites the stored
/// recording paths in SQLite and in the JSON metadata files, keeping a durable
/// journal of every original file byte set so that an interrupted relocation can
/// be resumed, reversed or rolled back idempotently.
/// </summary>
public sealed class PendingRecordingPathsRelocator : IRecordingPathsRelocator
{
    /// <summary>
    /// Cap on a single metadata or sidecar file read into memory; a larger file aborts the
    /// relocation with InvalidDataException.
    /// </summary>
    private const long MaxMetadataBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Cap on the serialized journal, checked both on save and on load; the journal carries Base64
    /// copies of every changed file, so it needs more room than one metadata file.
    /// </summary>
    private const long MaxJournalBytes = 64 * 1024 * 1024;

    private readonly ISqliteConnectionFactory _db;
    private readonly string _dataRoot;
    /// <summary>
    /// Optional; when null, every matching sidecar under the source root qualifies, with no
    /// per-file ownership check.
    /// </summary>
    private readonly IRecordingsOwnershipStore? _ownership;
    /// <summary>
    /// Key passed to the ownership store; defaults to AppConstants.Profile.CredentialTargetPrefix.
    /// </summary>
    private readonly string _profile;
    private readonly Microsoft.Extensions.Logging.ILogger<PendingRecordingPathsRelocator>? _log;
    /// <summary>
    /// One permit: RelocateAsync and CompleteAsync never overlap on one instance, which keeps the
    /// journal's load, modify and save steps consistent.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// While this file exists, a relocation has started and CompleteAsync has not yet cleared it.
    /// </summary>
    private string JournalPath => Path.Combine(_dataRoot, "recording-paths-relocation.json");

    /// <summary>
    /// Uses the application data folder as the root for the journal and the ledger files.
    /// </summary>
    public PendingRecordingPathsRelocator(ISqliteConnectionFactory db,
        Microsoft.Extensions.Logging.ILogger<PendingRecordingPathsRelocator>? log = null,
        IRecordingsOwnershipStore? ownership = null)
        : this(db, RalsavexPaths.AppDataDir, log, ownership) { }

    internal PendingRecordingPathsRelocator(ISqliteConnectionFactory db, string dataRoot,
        Microsoft.Extensions.Logging.ILogger<PendingRecordingPathsRelocator>? log = null,
        IRecordingsOwnershipStore? ownership = null, string? profile = null)
    {
        _db = db; _dataRoot = dataRoot; _log = log; _ownership = ownership;
        _profile = profile ?? AppConstants.Profile.CredentialTargetPrefix;
    }

    public async Task RelocateAsync(string sourceRoot, string destinationRoot,
        CancellationToken ct)
    {
        // Both roots are canonicalized so the journal comparisons and the prefix checks in MapPath
        // work on one form; equal roots make the call a no-op.
        sourceRoot = RecordingPathSafety.Canonical(sourceRoot);
        destinationRoot = RecordingPathSafety.Canonical(destinationRoot);
        if (RecordingPathSafety.SamePath(sourceRoot, destinationRoot)) return;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Journal cases: none gives a fresh start; same source and destination resumes with
            // the recorded changes; swapped roots is a reversal; anything else throws, because
            // another relocation still awaits recovery.
            var loaded = LoadJournal();
            var reverse = loaded is not null
                && RecordingPathSafety.SamePath(loaded.Source, destinationRoot)
                && RecordingPathSafety.SamePath(loaded.Destination, sourceRoot);
            if (loaded is not null && !reverse
                && (!RecordingPathSafety.SamePath(loaded.Source, sourceRoot)
                    || !RecordingPathSafety.SamePath(loaded.Destination, destinationRoot)))
                throw new IOException("An earlier paths relocation needs recovery.");
            // For a reversal, journaled files go back to their original bytes, newest first, and a
            // fresh journal with no changes follows, so the rewrite starts from the pre-relocation
            // contents.
            if (reverse) RestoreFiles(loaded!);
            var journal = !reverse && loaded is not null
                ? loaded
                : new Journal(sourceRoot, destinationRoot, Array.Empty<FileChange>());

            // Database updates stay uncommitted until every file rewrite succeeds; an exception
            // disposes the transaction without committing it.
            await using var connection = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
            await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
            var changes = journal.Changes.ToList();

            // Each tuple is (table, path column, key column), and only these literals are spliced
            // into the SQL text.
            foreach (var table in new[] {
                ("pending_transcripts", "audio_path", "id"),
                ("transcript_files", "file_path", "transcript_id") })
            {
                var rows = await connection.QueryAsync<PathRow>(
                    new CommandDefinition($"SELECT {table.Item3} AS Id, {table.Item2} AS Path FROM {table.Item1} WHERE {table.Item2} IS NOT NULL",
                        transaction: transaction, cancellationToken: ct)).ConfigureAwait(false);
                foreach (var row in rows)
                {
                    var mapped = MapPath(row.Path, sourceRoot, destinationRoot);
                    // Rows whose path lies outside the source root map to themselves and are
                    // skipped.
                    if (mapped == row.Path) continue;
                    // Matching on the old path as well as the key means a row whose path changed
                    // since the read is not updated.
                    await connection.ExecuteAsync(new CommandDefinition(
                        $"UPDATE {table.Item1} SET {table.Item2}=@Path WHERE {table.Item3}=@Id AND {table.Item2}=@OldPath",
                        new { Path = mapped, row.Id, OldPath = row.Path }, transaction: transaction,
                        cancellationToken: ct)).ConfigureAwait(false);
                }
            }

            var sidecars = await SafeSidecarsAsync(sourceRoot, destinationRoot, journal, ct)
                .ConfigureAwait(false);
            // Destination sidecars come first, then ledgers; Distinct drops duplicate paths under
            // ordinal comparison.
            var files = sidecars.Concat(SafeLedgers()).Distinct(StringComparer.Ordinal).ToArray();
            var written = new List<FileChange>();
            try
            {
                for (var index = 0; index < files.Length; index++)
                {
                    var file = files[index];
                    ct.ThrowIfCancellationRequested();
                    RecordingPathSafety.CheckAncestors(file);
                    // Per-item bound check before reading: metadata files past the cap
                    // are never loaded.
                    if (new FileInfo(file).Length > MaxMetadataBytes)
                        throw new InvalidDataException("Relocation metadata too large.");
                    var bytes = File.ReadAllBytes(file);
                    var node = JsonNode.Parse(bytes) ?? throw new InvalidDataException("Invalid relocation metadata.");
                    // Files with no path field under the source root are neither journaled nor
                    // written.
                    if (!Rewrite(node, sourceRoot, destinationRoot)) continue;
                    var mappedBytes = Encoding.UTF8.GetBytes(node.ToJsonString());
                    // Records the exact bytes read and the hash of the bytes about to be written;
                    // RestoreFile later needs both to decide whether a file may be reverted.
                    var change = new FileChange(file, Convert.ToBase64String(bytes), Hash(mappedBytes));
                    // On a resumed run, a path already in the journal keeps its first entry, so
                    // its original bytes stay the pre-relocation contents rather than an already
                    // rewritten version.
                    if (!changes.Any(c => string.Equals(c.Path, file, RecordingPathSafety.Comparison)))
                        changes.Add(change);
                    // The journal is persisted before the file is written, so a crash
                    // in between leaves enough to restore or complete the change.
                    SaveJournal(new Journal(sourceRoot, destinationRoot, changes.ToArray()));
                    WriteAtomic(file, mappedBytes);
                    written.Add(change);
                }
                // A forward run saves the journal even when no file changed, so the state persists
                // until CompleteAsync; a reverse run only saved it inside the loop.
                if (!reverse)
                    SaveJournal(new Journal(sourceRoot, destinationRoot, changes.ToArray()));
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                // A reversal ends the relocation, so its journal is removed, but only after the
                // commit.
                if (reverse && File.Exists(JournalPath))
                    File.Delete(JournalPath);
            }
            catch
            {
                // Written files are restored newest first; a failed restore is logged by exception
                // type only, the remaining files are still tried, and the original exception is
                // rethrown.
                foreach (var file in written.AsEnumerable().Reverse())
                { try { RestoreFile(file); } catch (Exception ex) { _log?.LogWarning("Relocation metadata rollback failed ({Kind})", ex.GetType().Name); } }
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deletes the journal only when it names exactly this source and destination; a missing or
    /// mismatched journal is left in place.
    /// </summary>
    public async Task CompleteAsync(string sourceRoot, string destinationRoot, CancellationToken ct)
    {
        sourceRoot = RecordingPathSafety.Canonical(sourceRoot);
        destinationRoot = RecordingPathSafety.Canonical(destinationRoot);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var journal = LoadJournal();
            if (journal is not null && RecordingPathSafety.SamePath(journal.Source, sourceRoot)
                && RecordingPathSafety.SamePath(journal.Destination, destinationRoot))
                File.Delete(JournalPath);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Collects destination copies of upload sidecars found under the source root, insisting that
    /// each copy equals its source file or the contents this relocator last wrote.
    /// </summary>
    private async Task<IReadOnlyList<string>> SafeSidecarsAsync(string sourceRoot,
        string destinationRoot, Journal journal, CancellationToken ct)
    {
        var owned = _ownership is null ? null
            : await _ownership.EnumerateOwnedAsync(sourceRoot, _profile, ct).ConfigureAwait(false);
        // Without an ownership store, or when the source is the recordings folder itself, every
        // sidecar with an owned name qualifies; otherwise it must be listed with the same relative
        // path and kind capture or private_capture.
        var wholeRecordingsFolder = _ownership is null
            || RecordingPathSafety.SamePath(sourceRoot, RalsavexPaths.RecordingsDir);
        var result = new List<string>();
        foreach (var file in DataWipe.SafeFiles(sourceRoot))
        {
            ct.ThrowIfCancellationRequested();
            if (!Path.GetFileName(file).EndsWith("_audio_upload.json", StringComparison.Ordinal)
                || !DataWipe.IsOwnedRecordingName(Path.GetFileName(file))) continue;
            var relative = Path.GetRelativePath(sourceRoot, file);
            if (!wholeRecordingsFolder && !owned!.Any(file => file.RelativePath == relative
                && file.Kind is "capture" or "private_capture")) continue;
            var destination = RecordingPathSafety.Confine(destinationRoot, relative);
            // Sidecars whose copy is not yet at the destination are skipped.
            if (!File.Exists(destination)) continue;
            // The journal is keyed by destination path, since the destination copy is the file
            // that gets rewritten.
            var journaled = journal.Changes.FirstOrDefault(file =>
                string.Equals(file.Path, destination, RecordingPathSafety.Comparison));
            const long sidecarCap = MaxMetadataBytes;
            if (new FileInfo(file).Length > sidecarCap || new FileInfo(destination).Length > sidecarCap)
                throw new InvalidDataException("Relocation metadata too large.");
            // Example: a resumed run finds the destination already rewritten, so its hash differs
            // from the source but equals the journaled PublishedSha and is accepted; any other
            // difference means an edit after copying and stops the whole relocation.
            var destinationSha = Hash(File.ReadAllBytes(destination));
            if (destinationSha != Hash(File.ReadAllBytes(file))
                && destinationSha != journaled?.PublishedSha)
                throw new IOException("Copied recording metadata changed before path relocation.");
            result.Add(destination);
        }
        return result;
    }

    private IEnumerable<string> SafeLedgers()
    {
        if (!Directory.Exists(_dataRoot)) yield break;
        // Only top-level ledger files in the data root are picked up, each passing the ancestor
        // check before it is yielded.
        foreach (var file in Directory.EnumerateFiles(_dataRoot, "my_transcripts-*.json", SearchOption.TopDirectoryOnly))
        {
            RecordingPathSafety.CheckAncestors(file);
            yield return file;
        }
    }

    /// <summary>
    /// Returns null when there is no journal; throws on an oversized or unparsable journal, or on
    /// an entry whose full path falls outside both the destination root and the data root.
    /// </summary>
    private Journal? LoadJournal()
    {
        RecordingPathSafety.CheckAncestors(JournalPath);
        if (!File.Exists(JournalPath)) return null;
        if (new FileInfo(JournalPath).Length > MaxJournalBytes)
            throw new InvalidDataException("Relocation journal too large.");
        var journal = JsonSerializer.Deserialize<Journal>(
            File.ReadAllText(JournalPath));
        if (journal?.Changes is null) throw new InvalidDataException("Invalid relocation journal.");
        RecordingPathSafety.Normalize(journal.Source);
        RecordingPathSafety.Normalize(journal.Destination);
        foreach (var file in journal.Changes)
        {
            var fullPath = Path.GetFullPath(file.Path);
            // The appended separator keeps a sibling such as D:\Rec2 from passing as inside
            // D:\Rec.
            if (!fullPath.StartsWith(journal.Destination + Path.DirectorySeparatorChar, RecordingPathSafety.Comparison)
                && !fullPath.StartsWith(Path.GetFullPath(_dataRoot) + Path.DirectorySeparatorChar, RecordingPathSafety.Comparison))
                throw new InvalidDataException("Relocation journal escaped allowed folders.");
        }
        return journal;
    }

    /// <summary>
    /// Goes through WriteAtomic, so a crash leaves either the previous journal or the new one
    /// whole.
    /// </summary>
    private void SaveJournal(Journal value)
    {
        Directory.CreateDirectory(_dataRoot);
        RecordingPathSafety.CheckAncestors(JournalPath);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        if (bytes.Length > MaxJournalBytes)
            throw new InvalidDataException("Relocation journal too large.");
        WriteAtomic(JournalPath, bytes);
    }

    /// <summary>
    /// Example: with source C:\A and destination D:\B, C:\A\x\y.wav becomes D:\B\x\y.wav, C:\A
    /// becomes D:\B, and C:\AB\z or any relative path is returned unchanged.
    /// </summary>
    internal static string MapPath(string value, string source, string destination)
    {
        if (!Path.IsPathFullyQualified(value)) return value;
        var full = Path.GetFullPath(value);
        if (full.Equals(source, RecordingPathSafety.Comparison)) return destination;
        if (!full.StartsWith(source + Path.DirectorySeparatorChar, RecordingPathSafety.Comparison)) return value;
        return RecordingPathSafety.Confine(destination, Path.GetRelativePath(source, full));
    }

    /// <summary>
    /// Walks the JSON tree recursively, replacing string values under known path keys, and reports
    /// whether anything changed; a path key holding an object or array is descended into.
    /// </summary>
    private static bool Rewrite(JsonNode node, string source, string destination)
    {
        var changed = false;
        if (node is JsonArray array)
            foreach (var child in array) if (child is not null) changed |= Rewrite(child, source, destination);
        if (node is not JsonObject obj) return changed;
        // The snapshot is needed because assigning obj[key] while enumerating the object itself
        // would modify the collection.
        foreach (var pair in obj.ToArray())
        {
            if (pair.Value is JsonValue value && IsPathField(pair.Key) && value.TryGetValue<string>(out var raw))
            {
                var mapped = MapPath(raw, source, destination);
                if (mapped != raw) { obj[pair.Key] = mapped; changed = true; }
            }
            else if (pair.Value is not null) changed |= Rewrite(pair.Value, source, destination);
        }
        return changed;
    }

    /// <summary>
    /// Matching is exact and case-sensitive; only Folder appears in two casings.
    /// </summary>
    private static bool IsPathField(string key) => key is "RecordingsRoot" or "Folder" or "folder"
        or "raw_mic_path" or "raw_system_path" or "mic_upload_path" or "system_upload_path"
        or "audio_path" or "SystemPath" or "MergedPath" or "file_path" or "MicPath";

    /// <summary>
    /// Reverse order undoes later changes before earlier ones.
    /// </summary>
    private static void RestoreFiles(Journal journal)
    { foreach (var file in journal.Changes.Reverse()) RestoreFile(file); }

    /// <summary>
    /// A missing file or one already holding its original bytes is left alone; otherwise the file
    /// is restored only if it still holds exactly what the relocator wrote, and any other content
    /// throws rather than overwriting an edit.
    /// </summary>
    private static void RestoreFile(FileChange file)
    {
        RecordingPathSafety.CheckAncestors(file.Path);
        if (!File.Exists(file.Path)) return;
        var originalBytes = Convert.FromBase64String(file.OriginalBase64);
        var current = Hash(File.ReadAllBytes(file.Path));
        if (current == Hash(originalBytes)) return;
        if (current != file.PublishedSha)
            throw new IOException("Relocated metadata was edited; automatic rollback refused.");
        WriteAtomic(file.Path, originalBytes);
    }
    /// <summary>
    /// Writes a uniquely named temp file beside the target, flushes it to disk, then moves it over
    /// the target, so readers see either the old or the new file whole.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        RecordingPathSafety.CheckAncestors(path);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        var attributes = File.Exists(path) ? File.GetAttributes(path) : FileAttributes.Normal;
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(bytes); stream.Flush(true); }
            // The read-only flag is cleared first because replacing a read-only target can fail;
            // the saved attributes are reapplied after the move.
            if (File.Exists(path) && (attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            File.Move(temp, path, true);
            File.SetAttributes(path, attributes);
        }
        finally
        {
            // On failure this removes the leftover temp file and reapplies read-only if it was
            // cleared before the move failed.
            if (File.Exists(temp)) File.Delete(temp);
            if (File.Exists(path) && (attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes);
        }
    }

    /// <summary>
    /// Uppercase hex string of SHA-256, compared as a string with PublishedSha.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Path of the rewritten file, its original bytes as Base64, and the hash of the bytes written
    /// in their place.
    /// </summary>
    private sealed record FileChange(string Path, string OriginalBase64, string PublishedSha);
    private sealed record Journal(string Source, string Destination, IReadOnlyList<FileChange> Changes);
    private sealed class PathRow { public long Id { get; set; } public string Path { get; set; } = ""; }
}
