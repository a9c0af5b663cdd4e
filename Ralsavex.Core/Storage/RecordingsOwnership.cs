/*
 * Records which recordings this install produced and checks those records before anything may
 * delete or move a file. RecordingPathSafety fixes the root: it must be an absolute path, must not
 * be a drive root, and no existing part of the path may be a reparse point. It also confines each
 * relative path beneath that root, and RecordingsFolderPolicy picks the root from settings.
 * RecordingsOwnershipStore keeps one JSON manifest per normalized root and changes or reads it
 * only while holding an exclusive lock file. Each row holds a relative path, kind, owner and
 * content SHA-256. RecordingCleanupProof.Matches checks a single path and hash on its own, without
 * any manifest.
 */
using Ralsavex.Core.Server;
using Ralsavex.Core.Diagnostics;

namespace Ralsavex.Core.Storage;

/// <summary>
/// A queued job whose Direct send hit a transport failure (or whose
/// origin's host could not be resolved). Persisted so the worker
/// retries it once the network returns instead of dropping it.
/// Recorded sends still go through their own local outbox on the
/// recorded server.
/// </summary>
public sealed record PendingTranscriptEntry(
    long Id,
    Guid JobId,
    // The exact captured utterance, snapshotted at enqueue time.
    TranscriptRequest Request,
    DateTimeOffset EnqueuedAt,
    int RetryCount,
    DateTimeOffset NextAttemptAt = default,
    // The origin captured at dispatch time.
    string? ServerUrl = null);

/// <summary>
/// Proof for one catalogue fact: the file still lies inside the root
/// and hashes to the expected value. Used before retention deletes a
/// null/tombstone-origin file or confirms a current-origin delivered
/// row, so a colliding row cannot authorise another path.
/// </summary>
internal static class RecordingCleanupProof
{
    /// <summary>
    /// Returns true only when all the checks pass: the path lies under the root, the file exists,
    /// Confine rebuilds the same path, and the content hash matches. Any InvalidDataException,
    /// IOException or UnauthorizedAccessException raised along the way gives false. A null
    /// expectedHash never equals a hex string, so it also gives false.
    /// </summary>
    public static bool Matches(string root, string path, string? expectedHash)
    {
        try
        {
            root = Path.GetFullPath(root);
            path = Path.GetFullPath(path);
            string rel = Path.GetRelativePath(root, path);
            // A path on another drive makes GetRelativePath return an absolute path, which is
            // caught by the rooted check. A path above the root produces "..", or a result that
            // starts with ".." and a separator. A name such as "..a.wav" inside the root passes,
            // because the check needs the separator.
            if (Path.IsPathRooted(rel) || rel == ".." ||
                rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return false;
            // Confine re-canonicalises the root and rejects a drive-root root or any reparse
            // point. The Equals check ensures that this stricter form resolves to exactly the path
            // being proven.
            if (!File.Exists(path)) return false;
            // Never delete by path only: the file must stay confined to
            // the root and still hash to the expected value.
            if (!string.Equals(RecordingPathSafety.Confine(root, rel), path,
                    RecordingPathSafety.Comparison))
                return false;
            // The stream stays open while it is hashed and allows other readers only. Its hex
            // digest is uppercase, so the comparison ignores case.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            return string.Equals(Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(file)),
                expectedHash, StringComparison.OrdinalIgnoreCase);
        }
        catch (InvalidDataException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}

/// <summary>
/// The root source of truth used by both the retention worker and
/// confirmed relocation. An empty setting names the protected default.
/// </summary>
public static class RecordingsFolderPolicy
{
    /// <summary>
    /// A blank or whitespace setting falls back to RalsavexPaths.RecordingsDir. Either value then
    /// goes through Canonical, so a relative path or a drive root throws InvalidDataException
    /// instead of being used as the root.
    /// </summary>
    public static string Resolve(RalsavexSettings settings) =>
        RecordingPathSafety.Canonical(string.IsNullOrWhiteSpace(settings.RecordingsFolder)
            ? RalsavexPaths.RecordingsDir
            : settings.RecordingsFolder);
}

/// <summary>
/// Generic journal for files created by this install. The authority is
/// the generated object and full-content hash recorded here, not the
/// DB filename prefix. Legacy pre-ownership files intentionally do not
/// qualify. Current callers that do not supply a confirmed server can
/// label only their own private-profile identity.
/// </summary>
public sealed class RecordingsOwnershipStore : IRecordingsOwnershipStore
{
    /// <summary>
    /// The shape that is serialised. Load accepts only Version 1 whose Root equals the normalized
    /// root it was asked for.
    /// </summary>
    private sealed record Manifest(int Version, string Root, List<OwnedRecordingFile> Entries);
    private string _dir;
    public RecordingsOwnershipStore(string dataDir) => _dir = dataDir;

    /// <summary>
    /// Names the manifest by the uppercase hex SHA-256 of the normalized root. On Windows,
    /// "C:\Rec\" and "c:\rec" both normalize to "C:\REC" and therefore share one manifest file.
    /// </summary>
    string ManifestPath(string root)
    {
        string normalized = RecordingPathSafety.Normalize(root);
        return Path.Combine(_dir, "recordings-ownership",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(normalized))) + ".json");
    }

    /// <summary>
    /// Adds or replaces the row for relativePath. The owner and kind are checked before the lock is
    /// taken. The file is hashed inside the lock, so the stored hash is the one read while no other
    /// call could change the manifest.
    /// </summary>
    public async Task TrackAsync(string root, string relativePath, string kind,
        RecordingFileOwner owner, CancellationToken ct)
    {
        root = RecordingPathSafety.Normalize(root);
        string path = RecordingPathSafety.Confine(root, relativePath);
        // The private label may omit the server processed while no connection
        // was selected. Fully identified producer values must still be exact.
        bool privateOwner = kind == "private_capture"
            && owner.ServerOrigin == ""
            && owner.InstallId == "private-profile:" + owner.ProfilePrefix;
        // A non-private owner needs a non-blank origin that already equals its
        // ServerOrigin.Normalize form. A spelling that still needs normalizing is rejected, not
        // rewritten.
        if ((kind is not ("transcript" or "capture" or "private_capture")) ||
            string.IsNullOrWhiteSpace(owner.ProfilePrefix) ||
            string.IsNullOrWhiteSpace(owner.InstallId) ||
            (!privateOwner && (string.IsNullOrWhiteSpace(owner.ServerOrigin) ||
                ServerOrigin.Normalize(owner.ServerOrigin) != owner.ServerOrigin)))
            throw new InvalidDataException("Invalid file ownership metadata.");
        // Both capture kinds also require a file name accepted by DataWipe.IsOwnedRecordingName.
        // Transcripts skip this name check.
        if (kind is "capture" or "private_capture" &&
            !DataWipe.IsOwnedRecordingName(Path.GetFileName(path)))
            throw new InvalidDataException("Invalid capture ownership path.");
        using FileStream held = await LockAsync(root, ct).ConfigureAwait(false);
        string hash = await HashAsync(path, ct).ConfigureAwait(false);
        Manifest manifest = Load(root);
        // If a private capture is tracked again as a capture by the same profile, it keeps its
        // original private owner and kind. The later call therefore cannot relabel it with a
        // server origin.
        var old = manifest.Entries.Find(e => string.Equals(e.RelativePath, relativePath,
            RecordingPathSafety.Comparison));
        if (old?.Kind == "private_capture" &&
            old.Owner.ProfilePrefix == owner.ProfilePrefix &&
            kind is "capture" or "private_capture")
        {
            owner = old.Owner;
            kind = old.Kind;
        }
        // Any other change of owner throws. The row is left as it was and the manifest is not
        // saved.
        if (old is not null && old.Owner != owner)
            throw new IOException("Файл принадлежит другому подключению Ralsavex.");
        // At most one row exists per relative path, because the old row is removed before the new
        // one is added.
        manifest.Entries.RemoveAll(e => string.Equals(e.RelativePath, relativePath,
            RecordingPathSafety.Comparison));
        manifest.Entries.Add(new OwnedRecordingFile(relativePath, kind, owner, hash));
        await SaveAsync(root, manifest).ConfigureAwait(false);
    }

    /// <summary>
    /// Only rows whose exact generated object still hashes inside the
    /// caller's flat profile namespace. The caller must still verify that
    /// namespace hash before deleting anything, preserving bytes whose
    /// commit outcome is unknown.
    /// </summary>
    public async Task<IReadOnlyList<OwnedRecordingFile>> EnumerateOwnedAsync(
        string root, string profilePrefix, CancellationToken ct)
    {
        // The lock is held for the whole loop, so a concurrent TrackAsync cannot rewrite a row
        // between reading it and re-hashing its file. A manifest that fails Load throws out of the
        // method, because that call is outside the per-row try.
        root = RecordingPathSafety.Normalize(root);
        using FileStream held = await LockAsync(root, ct).ConfigureAwait(false);
        List<OwnedRecordingFile> result = new();
        foreach (var entry in Load(root).Entries.Where(e =>
            e.Kind is "transcript" or "capture" or "private_capture" &&
            e.Owner.ProfilePrefix == profilePrefix))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                string path = RecordingPathSafety.Confine(root, entry.RelativePath);
                // A row is returned only if its file exists now and its current hash still equals
                // the stored one. A missing, changed or unreadable file, or a path that escapes
                // the root, is skipped rather than returned.
                if (File.Exists(path) && await HashAsync(path, ct).ConfigureAwait(false)
                    == entry.Sha256)
                    result.Add(entry);
            }
            catch (InvalidDataException) { /* corrupt row cannot authorise deletion */ }
            catch (IOException)
            {
                // An unreadable file is preserved rather than failing the
                // enumeration.
            }
            catch (UnauthorizedAccessException) { }
        }
        return result;
    }

    Manifest Load(string root)
    {
        string path = ManifestPath(root);
        if (!File.Exists(path)) return new(1, root, new());
        // Anything over 8 MiB is refused before it is read.
        if (new FileInfo(path).Length > 8 * 1024 * 1024)
            throw new InvalidDataException("Ownership manifest too large.");
        Manifest? manifest = System.Text.Json.JsonSerializer.Deserialize<Manifest>(
            File.ReadAllText(path));
        // A manifest is rejected if its Root differs from the normalized root, so a file stored
        // under another root's hash cannot authorise this one.
        if (manifest is null || manifest.Version != 1 || manifest.Root != root ||
            manifest.Entries is null)
            throw new InvalidDataException("Ownership manifest is invalid.");
        // Duplicate paths are found without regard to case on Windows, matching how the file
        // system resolves them there.
        var paths = new HashSet<string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var entry in manifest.Entries)
        {
            // One bad row makes the whole manifest invalid. A row must have a 64-hex-digit hash, a
            // non-blank relative path, profile prefix and install id, and one of the three kinds.
            if (entry?.Owner is null ||
                entry.Kind is not ("transcript" or "capture" or "private_capture") ||
                string.IsNullOrWhiteSpace(entry.RelativePath) ||
                !paths.Add(entry.RelativePath) ||
                entry.Sha256 is not { Length: 64 } ||
                !entry.Sha256.All(Uri.IsHexDigit) ||
                string.IsNullOrWhiteSpace(entry.Owner.ProfilePrefix) ||
                string.IsNullOrWhiteSpace(entry.Owner.InstallId))
                throw new InvalidDataException("Ownership entry is invalid.");
            // Called only for its exception: a row whose path would escape the root, or pass
            // through a reparse point, fails the load.
            _ = RecordingPathSafety.Confine(root, entry.RelativePath);
            // Applies the same owner rule as TrackAsync, so hand-edited rows cannot claim an
            // origin that TrackAsync would refuse.
            if (!(entry.Kind == "private_capture" && entry.Owner.ServerOrigin == "" &&
                    entry.Owner.InstallId == "private-profile:" + entry.Owner.ProfilePrefix) &&
                (string.IsNullOrWhiteSpace(entry.Owner.ServerOrigin) ||
                 ServerOrigin.Normalize(entry.Owner.ServerOrigin) != entry.Owner.ServerOrigin))
                throw new InvalidDataException("Ownership origin is invalid.");
        }
        return manifest;
    }
    /// <summary>
    /// The whole manifest is serialised and written back through DurableFile.ReplaceAllTextAsync on
    /// every change.
    /// </summary>
    Task SaveAsync(string root, Manifest manifest) => DurableFile.ReplaceAllTextAsync(ManifestPath(root),
        System.Text.Json.JsonSerializer.Serialize(manifest));
    /// <summary>
    /// The lock is a sibling ".lock" file opened with no sharing, and disposing the returned stream
    /// releases it. The file itself is never deleted.
    /// </summary>
    async Task<FileStream> LockAsync(string root, CancellationToken ct)
    {
        string path = ManifestPath(root);
        RecordingPathSafety.CheckAncestors(Path.GetDirectoryName(path)!);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A directory with the lock's name fails at once, instead of entering the retry loop.
        if (Directory.Exists(path + ".lock"))
            throw new IOException("Не удалось открыть журнал владельцев записей.");
        // A directory with the lock name may not turn repeated open
        // attempts into an infinite loop.
        var waited = System.Diagnostics.Stopwatch.StartNew();
        // Retries every 25 ms while opening throws IOException, as a busy file does. After 10
        // seconds the next failure is wrapped and thrown. Cancellation is checked on each pass and
        // during each delay.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None is the metadata lock.
                return new FileStream(path + ".lock", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (waited.Elapsed < TimeSpan.FromSeconds(10))
            {
                await Task.Delay(25, ct).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                throw new IOException("Журнал записей занят или недоступен; повторите действие позже.", ex);
            }
        }
    }

    // Hashing the file itself survives a copy with a preserved date or
    // timestamp collision (portable data copied into AppData). Large
    // audio is streamed and the cancellation token stays observed.
    internal static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        // The file is shared for reading while it is hashed. The digest is returned as uppercase
        // hex, the same form the manifest rows store.
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read);
        byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(
            stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }
}

/// <summary>
/// Canonical root handling shared by capture, deletion, relocation, and
/// wipe. Comparison is case-insensitive only on Windows (the shipped
/// platform).
/// </summary>
public static class RecordingPathSafety
{
    /// <summary>
    /// Ignores case on Windows and matches exactly elsewhere, the same split as Normalize and
    /// Load's duplicate check.
    /// </summary>
    public static StringComparison Comparison
        => OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// Requires a fully qualified path, resolves it, and trims one trailing separator. Every
    /// existing part of the result must pass CheckAncestors.
    /// </summary>
    public static string Canonical(string root)
    {
        if (!Path.IsPathFullyQualified(root))
            throw new InvalidDataException("Папка должна быть задана абсолютным путём.");
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // TrimEndingDirectorySeparator leaves a root such as "C:\" or "/" unchanged. A drive root
        // therefore equals its own path root here and is refused.
        if (full == Path.GetPathRoot(full))
            throw new InvalidDataException("Нельзя использовать корень диска.");
        CheckAncestors(full);
        return full;
    }
    /// <summary>
    /// Root identity used for persisted ownership and wipe decisions.
    /// Windows paths are case-insensitive; spelling differences must
    /// not make a wrong root look endorsed. Correct application never
    /// persists a path it did not accept through <see cref="Canonical"/>.
    /// </summary>
    public static string Normalize(string root)
    {
        // On Windows the canonical path is uppercased, so roots that differ only in case yield the
        // same manifest key and Root value.
        string canonical = Canonical(root);
        return OperatingSystem.IsWindows()
            ? canonical.ToUpperInvariant()
            : canonical;
    }

    /// <summary>
    /// Both sides are canonicalised first, so either argument may throw for a relative path or a
    /// drive root.
    /// </summary>
    public static bool SamePath(string first, string second)
        => string.Equals(Canonical(first), Canonical(second), Comparison);
    /// <summary>
    /// Rejects a blank or rooted relative path. The result must lie strictly under the canonical
    /// root plus a separator, so "." (the root itself) fails. For root C:\Rec, the path
    /// "a\..\..\x.wav" resolves to C:\x.wav and also fails.
    /// </summary>
    public static string Confine(string root, string relative)
    {
        if (Path.IsPathRooted(relative) || string.IsNullOrWhiteSpace(relative))
            throw new InvalidDataException("Invalid relative path.");
        root = Canonical(root);
        string full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, Comparison))
            throw new InvalidDataException("Path escaped recordings folder.");
        CheckAncestors(full);
        return full;
    }
    /// <summary>
    /// Rejects a reparse point on the object itself and every existing
    /// ancestor. Intermediate cloud/portable links would otherwise drift a
    /// deeply nested generated path outside the selected folder.
    /// </summary>
    public static void CheckAncestors(string path)
    {
        // Walks up from the path itself until GetDirectoryName returns null at the root. Parts
        // that do not exist yet are skipped, so a path for a file not yet written can still be
        // checked.
        for (string? current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Папка записей или её родитель является ссылкой.");
        }
    }
}

/// <summary>
/// Moves recorded-path references from one recordings root to another.
/// <see cref="CompleteAsync"/> is an optional follow-up step.
/// </summary>
public interface IRecordingPathsRelocator
{
    Task RelocateAsync(string sourceRoot, string destinationRoot, CancellationToken ct);
    /// <summary>
    /// The default body does nothing, so an implementer that has no finishing step can leave it
    /// out.
    /// </summary>
    Task CompleteAsync(string sourceRoot, string destinationRoot, CancellationToken ct)
        => Task.CompletedTask;
}

/// <summary>
/// Result of moving recordings between roots.
/// </summary>
public sealed record RecordingsRelocationResult(
    int FilesMoved,
    bool CloudFolderWarning);
