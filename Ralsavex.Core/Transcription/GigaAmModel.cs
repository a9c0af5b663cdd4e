/*
 * Finds, verifies and describes the on-disk GigaAM transducer model. Candidate directories are
 * tried in a fixed order: bundled, then user, then an environment override that Contour ignores. A
 * directory is accepted only when every required file exists, its SHA256SUMS manifest declares
 * exactly the expected hashes, and each file's SHA-256 matches. Verdicts go into a small shared
 * cache, keyed by directory and hash set and checked against a stamp of file sizes and write
 * times. PeekStatus and PeekFault answer from that cache without hashing, while LocateAsync runs
 * the full check on a background task and then raises VerificationCompleted.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Transcription;

// GigaAM v3 in sherpa-onnx's transducer format, with an int8-quantised encoder.
//
// Layout under <dir>:
//   encoder.int8.onnx
//   decoder.onnx
//   joiner.onnx
//   tokens.txt
//   silero_vad.onnx
//   SHA256SUMS
//
// The installer copies these files into <install>\Models\gigaam-v3; outside the Contour profile
// RALSAVEX_GIGAAM_MODEL_DIR may point at another folder.
public static class GigaAmModel {
    // Names pinned to the sherpa-onnx release we ship against; if upstream renames a
    // file the load fails fast with a clear "missing GigaAM file" error rather than
    // silently downloading the wrong model.
    public static readonly IReadOnlyList<string> RequiredFiles = [
        "encoder.int8.onnx",
        "decoder.onnx",
        "joiner.onnx",
        "tokens.txt",
        "silero_vad.onnx",
    ];

    /// <summary>
    /// File names used to build paths inside a located directory; each equals an entry in
    /// RequiredFiles.
    /// </summary>
    public const string DisplayName = "GigaAM v3";
    public const string EncoderFile = "encoder.int8.onnx";
    public const string DecoderFile = "decoder.onnx";
    public const string JoinerFile = "joiner.onnx";
    public const string TokensFile = "tokens.txt";
    public const string VadFile = "silero_vad.onnx";

    /// <summary>
    /// Base address for the GigaAM entries in Files; each entry appends a remote name that differs
    /// from the local file name it is saved as.
    /// </summary>
    private const string Url =
        "https://models.example/gigaam-v3-sherpa-onnx/resolve/6888903da215c7735f51101d939f3bfa679fb2b8/";

    // Each downloadable file pinned to its size, SHA-256 and source revision.
    public static readonly PinnedModelFile SileroVad = new(
        "silero_vad.onnx",
        2327524,
        "1a153a22f4509e292a94e67d6f9b85e8deb25b4988682b7e174c65279d8788e3",
        "https://models.example/silero-vad-onnx/resolve/"
            + "b3e3ee3cce4c11ceb63b1a0b229d916069c1ddf6/silero_vad.onnx");

    /// <summary>
    /// Download list whose local names match RequiredFiles; the same hashes appear in
    /// ExpectedHashes, which is what Verify actually checks against.
    /// </summary>
    public static IReadOnlyList<PinnedModelFile> Files { get; } = new[] {
        new PinnedModelFile(
            "decoder.onnx",
            4600058,
            "781971998e6a355d6a714f6932a30eab295e7ba0d14fd7e0f78c83b87e811860",
            Url + "gigaam_v3_e2e_rnnt_decoder.onnx"),
        new PinnedModelFile(
            "encoder.int8.onnx",
            318995997,
            "2cac62d0c270bd128f898f2be1a2d34780d524a6e9483888ebac7b00f97410f1",
            Url + "gigaam_v3_e2e_rnnt_encoder_int8.onnx"),
        new PinnedModelFile(
            "joiner.onnx",
            2712896,
            "602ff7017a93311aad34df1437c8d7f49911353c13d6eae7a6ee7b041339465c",
            Url + "gigaam_v3_e2e_rnnt_joint.onnx"),
        SileroVad,
        new PinnedModelFile(
            "tokens.txt",
            13353,
            "7ddf22514c42c531358182c81446a8159771e9921019f09ae743ea622d40221d",
            Url + "gigaam_v3_e2e_rnnt_tokens.txt"),
    };

    /// <summary>
    /// Default expected set: the manifest must declare exactly these keys with equal hashes, and
    /// the whole set is part of the cache key. Ordinal comparison makes file names case-sensitive.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> ExpectedHashes =
        new Dictionary<string, string>(StringComparer.Ordinal) {
            ["decoder.onnx"] = "781971998e6a355d6a714f6932a30eab295e7ba0d14fd7e0f78c83b87e811860",
            ["encoder.int8.onnx"] = "2cac62d0c270bd128f898f2be1a2d34780d524a6e9483888ebac7b00f97410f1",
            ["joiner.onnx"] = "602ff7017a93311aad34df1437c8d7f49911353c13d6eae7a6ee7b041339465c",
            ["silero_vad.onnx"] = "1a153a22f4509e292a94e67d6f9b85e8deb25b4988682b7e174c65279d8788e3",
            ["tokens.txt"] = "7ddf22514c42c531358182c81446a8159771e9921019f09ae743ea622d40221d",
        };

    /// <summary>
    /// The manifest must exist and is included in Stamp, so editing it invalidates cached verdicts.
    /// </summary>
    private const string ManifestFile = "SHA256SUMS";

    /// <summary>
    /// HashLock lets only one caller hash files at a time; CacheLock guards only Verified, so cache
    /// lookups never wait behind a long hash; BackgroundLock guards _background.
    /// </summary>
    private static readonly object HashLock = new();
    private static readonly object CacheLock = new();
    private static readonly object BackgroundLock = new();
    /// <summary>
    /// Maps a cache key to the stamp seen when the verdict was made and the verdict itself; a
    /// different current stamp counts as a miss.
    /// </summary>
    private static readonly Dictionary<string, (string Stamp, Integrity Result)> Verified =
        new(StringComparer.Ordinal);
    private static IReadOnlyDictionary<string, string>? _testHashes;
    private static VerificationPause? _pause;
    private static Task<string?>? _background;

    /// <summary>
    /// Test hook: Hold signals Reached, then blocks the verifying thread inside HashLock for up to
    /// 30 seconds until Dispose.
    /// </summary>
    internal sealed class VerificationPause : IDisposable {
        private readonly ManualResetEventSlim _release = new();
        /// <summary>
        /// Asynchronous continuations keep a test awaiting Reached from running inline on the
        /// verifying thread, which is about to block in Hold.
        /// </summary>
        private readonly TaskCompletionSource _reached = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public Task Reached => _reached.Task;

        internal void Hold() {
            _reached.TrySetResult();
            // The timeout result is ignored, so verification carries on after 30 seconds even if
            // the pause is never disposed.
            _release.Wait(TimeSpan.FromSeconds(30));
        }

        public void Dispose() {
            // Clears _pause only if it still refers to this instance, so disposing an older pause
            // leaves a newer one in place; Set then frees any thread waiting in Hold.
            Interlocked.CompareExchange(ref _pause, null, this);
            _release.Set();
        }
    }

    /// <summary>
    /// Restores the previous hash set once; the exchange on _disposed makes a second Dispose a
    /// no-op, so it cannot restore over a value set later.
    /// </summary>
    private sealed class TestHashesScope(IReadOnlyDictionary<string, string>? previous) : IDisposable {
        private int _disposed;

        public void Dispose() {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Volatile.Write(ref _testHashes, previous);
        }
    }

    /// <summary>
    /// Exchange returns the prior value for the scope to restore; nested scopes unwind correctly
    /// when disposed in reverse order.
    /// </summary>
    internal static IDisposable UseTestHashes(IReadOnlyDictionary<string, string> hashes) =>
        new TestHashesScope(Interlocked.Exchange(ref _testHashes, hashes));

    /// <summary>
    /// Replaces any current pause; the next Verify that reaches the hashing step will block in
    /// Hold.
    /// </summary>
    internal static VerificationPause PauseVerificationForTests() {
        var pause = new VerificationPause();
        Volatile.Write(ref _pause, pause);
        return pause;
    }

    /// <summary>
    /// Missing means a required file is absent. InvalidManifest means the manifest is absent,
    /// malformed or differs from the expected set. Unreadable means a file-access failure or files
    /// that changed during hashing; Verify never reuses a cached Unreadable, but CachedIntegrity
    /// returns it.
    /// </summary>
    internal enum Integrity {
        Valid,
        Missing,
        InvalidManifest,
        ChecksumMismatch,
        Unreadable,
    }

    public const string FolderName = "gigaam-v3";

    // Explicit operator override; ignored by the Contour profile.
    public const string EnvironmentOverride = "RALSAVEX_GIGAAM_MODEL_DIR";

    /// <summary>
    /// Resolved under the application's base directory.
    /// </summary>
    public static string BundledDirectory =>
        Path.Combine(AppContext.BaseDirectory, "Models", FolderName);

    // Where an in-app download lands, kept apart from the installer path.
    public static string UserDirectory => Path.Combine(RalsavexPaths.ModelsDir, FolderName);

    // A model directory is only usable once every required file is present.
    public static bool IsComplete(string? dir) =>
        !string.IsNullOrWhiteSpace(dir)
        && RequiredFiles.All(f => File.Exists(Path.Combine(dir, f)));

    /// <summary>
    /// When set, DefaultCandidates offers only this directory as the bundled candidate, with
    /// Contour off and no user or environment entries.
    /// </summary>
    private static string? _directoryForTests;

    private sealed class DirectoryForTestsScope(string? previous) : IDisposable {
        private int _disposed;

        public void Dispose() {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Volatile.Write(ref _directoryForTests, previous);
        }
    }

    internal static IDisposable UseDirectoryForTests(string directory) =>
        new DirectoryForTestsScope(Interlocked.Exchange(ref _directoryForTests, directory));

    // Candidate order decides which model directory opens the recorder and which one the UI offers
    // to delete, so it is the single place that encodes their priorities.
    private static (bool Contour, string? Environment, string Bundled, string? User)
        DefaultCandidates() {
        // Contour follows the profile's IsCustomServerBuild flag; the environment override is read
        // on every call, so changes take effect without a restart.
        var test = Volatile.Read(ref _directoryForTests);
        return test is null
            ? (AppConstants.Profile.IsCustomServerBuild,
                Environment.GetEnvironmentVariable(EnvironmentOverride), BundledDirectory, UserDirectory)
            : (false, null, test, null);
    }

    // Bundled beats the user directory; the environment override sits last and is ignored by
    // Contour.
    public static string? Locate() {
        (var contour, var environment, var bundled, var user) = DefaultCandidates();
        // Uses the full Verify, so on a cold cache this hashes synchronously on the calling
        // thread.
        return Locate(contour, environment, bundled, user, verify: null);
    }

    // Overload kept for the unit tests: an explicit directory list replaces the platform defaults.
    public static string? Locate(string? environmentDir, params string[] candidates) =>
        candidates.FirstOrDefault(c => Locate(contour: false, null, c, null) is not null)
            ?? Locate(contour: false, environmentDir, null, null);

    /// <summary>
    /// The first candidate that passes wins and later ones are never checked. For example, a
    /// bundled directory reported Missing with a valid user directory returns the user path without
    /// touching the override.
    /// </summary>
    internal static string? Locate(
        bool contour,
        string? environmentDir,
        string? bundled,
        string? user,
        Func<string, bool>? verify = null) {
        verify ??= directory => Verify(directory) == Integrity.Valid;
        foreach (var candidate in Candidates(contour, environmentDir, bundled, user))
            if (verify(candidate)) return candidate;
        return null;
    }

    /// <summary>
    /// Blank entries are skipped, and the override is yielded only outside Contour; this order is
    /// shared by Locate, PeekStatus, PeekFault and ResolveForLoad.
    /// </summary>
    private static IEnumerable<string> Candidates(
        bool contour,
        string? environmentDir,
        string? bundled,
        string? user) {
        if (!string.IsNullOrWhiteSpace(bundled))
            yield return bundled;
        if (!string.IsNullOrWhiteSpace(user))
            yield return user;
        if (!contour && !string.IsNullOrWhiteSpace(environmentDir))
            yield return environmentDir;
    }

    public static GigaAmModelStatus PeekStatus(out string? directory) {
        (var contour, var environment, var bundled, var user) = DefaultCandidates();
        var status = PeekStatus(contour, environment, bundled, user, out directory);
        // Cold cache: never run the synchronous per-file SHA-256 on this (UI) caller; the
        // background pass owns cold verification.
        if (status == GigaAmModelStatus.Checking) StartBackgroundVerification();
        return status;
    }

    public static GigaAmModelStatus PeekStatus() => PeekStatus(out _);

    // Non-blocking availability probe that only consults cached verification results.
    internal static GigaAmModelStatus PeekStatus(
        bool contour,
        string? environmentDir,
        string? bundled,
        string? user,
        out string? directory) {
        // Stops at the first candidate with no cached verdict and returns Checking, even if a
        // later one is cached Valid, because that earlier candidate would take precedence in
        // Locate. Cached non-Valid verdicts fall through to the next candidate.
        directory = null;
        foreach (var candidate in Candidates(contour, environmentDir, bundled, user)) {
            var cached = CachedIntegrity(candidate);
            if (cached is null) return GigaAmModelStatus.Checking;
            if (cached == Integrity.Valid) {
                directory = candidate;
                return GigaAmModelStatus.Ready;
            }
        }
        return GigaAmModelStatus.NotFound;
    }

    public static GigaAmModelFault? PeekFault() {
        (var contour, var environment, var bundled, var user) = DefaultCandidates();
        return PeekFault(contour, environment, bundled, user);
    }

    // No fault while any candidate is valid or still unverified; otherwise a complete but
    // rejected directory counts as damaged.
    internal static GigaAmModelFault? PeekFault(
        bool contour,
        string? environmentDir,
        string? bundled,
        string? user) {
        // Starts as Missing and becomes Damaged once any candidate has a verdict other than
        // Missing. For example, a bundled Missing plus a user ChecksumMismatch gives Damaged; with
        // no candidates the result is Missing.
        var fault = GigaAmModelFault.Missing;
        foreach (var candidate in Candidates(contour, environmentDir, bundled, user)) {
            var cached = CachedIntegrity(candidate);
            if (cached is null or Integrity.Valid) return null;
            if (cached != Integrity.Missing) fault = GigaAmModelFault.Damaged;
        }
        return fault;
    }

    /// <summary>
    /// Raised on the background thread after every background pass with a null sender, whether or
    /// not a model was found.
    /// </summary>
    public static event EventHandler? VerificationCompleted;

    public static Task<string?> LocateAsync() {
        // The check-and-start runs under the lock so concurrent callers share one running pass;
        // once that pass completes, the next call starts a fresh one.
        lock (BackgroundLock) {
            var existing = _background;
            if (existing is not null && !existing.IsCompleted) return existing;
            return _background = Task.Run(LocateInBackground);
        }
    }

    /// <summary>
    /// Fire-and-forget: the task never faults, so ignoring it loses no exception.
    /// </summary>
    public static void StartBackgroundVerification() => _ = LocateAsync();

    /// <summary>
    /// Exceptions from Locate and from event handlers are swallowed, so the task always completes
    /// with a path or null.
    /// </summary>
    private static string? LocateInBackground() {
        string? found = null;
        try {
            found = Locate();
        } catch (Exception) { }
        try { VerificationCompleted?.Invoke(null, EventArgs.Empty); } catch (Exception) { }
        return found;
    }

    internal static string ResolveForLoad() {
        // When nothing verifies but some candidate has all its files, the failure is a damaged
        // model rather than an absent one.
        if (Locate() is { } found) return found;
        (var contour, var environment, var bundled, var user) = DefaultCandidates();
        if (Candidates(contour, environment, bundled, user).Any(IsComplete))
            throw new GigaAmLoadException(DamagedText(contour));
        throw new GigaAmModelMissingException();
    }

    /// <summary>
    /// The Contour text asks for a reinstall; the other text points to re-downloading from
    /// Settings.
    /// </summary>
    internal static string DamagedText(bool contour) =>
        contour
            ? "Файлы модели GigaAM повреждены или не прошли проверку SHA-256. Переустановите Ralsavex."
            : "Файлы модели GigaAM повреждены или не прошли проверку SHA-256. "
                + "Скачайте её заново в Настройках → Модель.";

    /// <summary>
    /// Runs the full Locate, so it can hash synchronously when the cache is cold.
    /// </summary>
    public static bool IsAvailable => Locate() is not null;

    // Per-file SHA-256 is expensive for large model files. Verdicts are cached per directory and
    // expected hash set, keyed by each file's length and LastWriteTimeUtc.
    internal static Integrity Verify(
        string directory,
        IReadOnlyDictionary<string, string>? expected = null,
        Func<string, string>? hashFile = null) {
        // Absent files short-circuit before any cache or manifest work.
        if (!IsComplete(directory)) return Integrity.Missing;
        expected ??= Volatile.Read(ref _testHashes) ?? ExpectedHashes;
        // Streams each file through SHA-256 and returns lower-case hex; later comparisons ignore
        // case anyway.
        hashFile ??= path => {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        };

        try {
            // Normalising to a full path lets relative and absolute spellings share one cache
            // entry.
            var full = Path.GetFullPath(directory);
            var manifest = Path.Combine(full, ManifestFile);
            // A missing manifest is returned without caching.
            if (!File.Exists(manifest)) return Integrity.InvalidManifest;
            var cacheKey = CacheKey(full, expected);
            // Fast path outside HashLock, so a warm cache never waits behind another caller's
            // hashing.
            if (Cached(cacheKey, Stamp(full)) is { } snapshotResult
                && snapshotResult != Integrity.Unreadable)
                return snapshotResult;

            lock (HashLock) {
                // The stamp is re-read inside the lock because files may have changed while this
                // caller waited.
                var stamp = Stamp(full);
                // Another caller may have finished this exact snapshot while we waited.
                if (Cached(cacheKey, stamp) is { } cached
                    && cached != Integrity.Unreadable)
                    return cached;
                Integrity result;
                try {
                    // Test hook; the release timeout is a safety net for an abandoned pause rather
                    // than a production wait policy.
                    Volatile.Read(ref _pause)?.Hold();
                    result = Compute(full, manifest, expected, hashFile);
                } catch (Exception ex) when (IsFileAccessFailure(ex)) {
                    result = Integrity.Unreadable;
                }
                // Files that changed while being hashed make the verdict unreadable.
                var current = Stamp(full);
                // If a file is rewritten mid-hash, its length or ticks differ, so Unreadable is
                // stored under the new stamp and the next Verify hashes again.
                if (current != stamp) result = Integrity.Unreadable;
                lock (CacheLock) {
                    // Coarse bound: at 32 entries the whole cache is emptied before the new
                    // verdict is added.
                    if (Verified.Count >= 32) Verified.Clear();
                    Verified[cacheKey] = (current, result);
                }
                return result;
            }
        } catch (Exception ex) when (IsFileAccessFailure(ex)) {
            return Integrity.Unreadable;
        }
    }

    /// <summary>
    /// Same early exits as Verify but never hashes; null means no verdict exists for the current
    /// snapshot.
    /// </summary>
    internal static Integrity? CachedIntegrity(
        string directory,
        IReadOnlyDictionary<string, string>? expected = null) {
        if (!IsComplete(directory)) return Integrity.Missing;
        expected ??= Volatile.Read(ref _testHashes) ?? ExpectedHashes;
        try {
            var full = Path.GetFullPath(directory);
            if (!File.Exists(Path.Combine(full, ManifestFile))) return Integrity.InvalidManifest;
            return Cached(CacheKey(full, expected), Stamp(full));
        } catch (Exception ex) when (IsFileAccessFailure(ex)) {
            return Integrity.Unreadable;
        }
    }

    private static Integrity? Cached(string cacheKey, string stamp) {
        lock (CacheLock)
            return Verified.TryGetValue(cacheKey, out var cached)
                && cached.Stamp == stamp
                    ? cached.Result
                    : null;
    }

    /// <summary>
    /// Entries are sorted ordinally, so the key does not depend on dictionary order, as in
    /// full|decoder.onnx=&lt;hash&gt;|encoder.int8.onnx=&lt;hash&gt;|….
    /// </summary>
    private static string CacheKey(string full, IReadOnlyDictionary<string, string> expected) =>
        full + "|" + string.Join(
            "|",
            expected.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + pair.Value));

    /// <summary>
    /// Joins name, length and write-time ticks for every required file plus the manifest, for
    /// example decoder.onnx:4600058:&lt;ticks&gt;|…|SHA256SUMS:&lt;length&gt;:&lt;ticks&gt;.
    /// </summary>
    private static string Stamp(string full) => string.Join("|",
        RequiredFiles.Append(ManifestFile).Select(file => {
            var info = new System.IO.FileInfo(System.IO.Path.Combine(full, file));
            return file + ":" + info.Length + ":" + info.LastWriteTimeUtc.Ticks;
        }));

    private static Integrity Compute(
        string full, string manifest, IReadOnlyDictionary<string, string> expected,
        Func<string, string> hashFile) {
        var declared = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each non-blank line must split on whitespace into a 64-hex hash and a name, with a
        // leading '*' (the sha256sum binary marker) removed. Duplicate names, or names containing
        // spaces, make the manifest invalid.
        foreach (var line in File.ReadLines(manifest)) {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length != 2 || fields[0].Length != 64
                || !fields[0].All(Uri.IsHexDigit)
                || !declared.TryAdd(fields[1].TrimStart('*'), fields[0]))
                return Integrity.InvalidManifest;
        }
        // The manifest must declare exactly the expected names: any extra entry changes the count,
        // and each expected name needs an equal hash.
        if (declared.Count != expected.Count || expected.Any(pair =>
                !declared.TryGetValue(pair.Key, out var value)
                || !string.Equals(value, pair.Value, StringComparison.OrdinalIgnoreCase)))
            return Integrity.InvalidManifest;
        // Only required files are hashed, in order, stopping at the first mismatch; a required
        // file absent from the expected set counts as a mismatch.
        foreach (var file in RequiredFiles)
            if (!expected.TryGetValue(file, out var wanted) || !string.Equals(
                    hashFile(Path.Combine(full, file)), wanted, StringComparison.OrdinalIgnoreCase))
                return Integrity.ChecksumMismatch;
        return Integrity.Valid;
    }

    /// <summary>
    /// ArgumentException is included because path APIs throw it for malformed paths.
    /// </summary>
    private static bool IsFileAccessFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException;

    /// <summary>
    /// On Windows a model path with non-ASCII characters is replaced by its 8.3 short path when
    /// that short path is pure ASCII; otherwise loading fails with a clear message.
    /// </summary>
    public static string NativePath(string path) {
        // The short-name lookup runs only for non-ASCII paths on Windows.
        var windows = OperatingSystem.IsWindows();
        return RequireNativePath(path, windows && !IsAscii(path) ? ShortPath(path) : null, windows);
    }

    /// <summary>
    /// Non-Windows or ASCII paths come back unchanged, and an ASCII short path replaces a non-ASCII
    /// one. A null or still non-ASCII short path throws, for example when 8.3 names are disabled on
    /// the volume.
    /// </summary>
    internal static string RequireNativePath(string path, string? shortPath, bool windows) {
        if (!windows || IsAscii(path)) return path;
        if (shortPath is not null && IsAscii(shortPath)) return shortPath;
        throw new GigaAmLoadException(
            "GigaAM не может открыть путь модели с кириллицей: короткие имена Windows недоступны. "
            + "Установите Ralsavex в папку с латинским именем.");
    }

    /// <summary>
    /// Counts UTF-16 code units below 128; an empty string counts as ASCII.
    /// </summary>
    internal static bool IsAscii(string s) => s.All(c => c < 128);

    /// <summary>
    /// Returns the length without the terminator on success, the required buffer size if the buffer
    /// is too small, and 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetShortPathNameW(
        string longPath,
        StringBuilder shortPath,
        int bufferLength);

    private static string? ShortPath(string path) {
        try {
            var shortPath = new StringBuilder(1024);
            var length = GetShortPathNameW(path, shortPath, shortPath.Capacity);
            // A result at or above capacity means the buffer was too small, and zero means
            // failure; both give null with no retry.
            return length > 0 && length < shortPath.Capacity ? shortPath.ToString() : null;
        } catch (Exception) {
            return null;
        }
    }
}
