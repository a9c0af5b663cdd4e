/*
 * Mirrors the current server's transcripts into Markdown files in a local folder and records each
 * written file in a per-origin JSON ledger. Callers queue a request per server origin in
 * `_pending` under `_gate`. One background loop (`RunPendingAsync`) drains that queue and calls
 * `RunOnceAsync` for each origin, and every step re-checks that the origin is still the current
 * server. Files are written to a temp name, moved into place and marked read-only, and are rolled
 * back if a later step fails. Ledger access across processes is serialized by an exclusive lock
 * file, and failed origins are retried with exponential backoff.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ralsavex.Core.Detection;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Polling;

public sealed partial class MyTranscriptsSync(
    IServerClient server, IServerEndpointProvider endpoint,
    ISettingsStore settings, IDeviceInstallIdStore installIds, IClock clock, ILogger<MyTranscriptsSync> log,
    IRecordingsOwnershipStore? ownership = null, MyTranscriptsAnnouncements? announcements = null)
    : IMyTranscriptsSync, IHostedService, IDisposable
{
    /// <summary>
    /// Lets the data root, default recordings root and profile be supplied instead of the
    /// `RalsavexPaths` and `AppConstants` defaults.
    /// </summary>
    internal MyTranscriptsSync(IServerClient server, IServerEndpointProvider endpoint,
        ISettingsStore settings, IDeviceInstallIdStore installIds, IClock clock, ILogger<MyTranscriptsSync> log,
        string dataRoot, string defaultRoot, string profile, IRecordingsOwnershipStore? ownership = null,
        MyTranscriptsAnnouncements? announcements = null)
        : this(server, endpoint, settings, installIds, clock, log, ownership, announcements)
    {
        // Field initializers run before this body, so these assignments replace the defaults set
        // at the field declarations.
        _dataRoot = dataRoot; _defaultRoot = defaultRoot; _profile = profile;
    }

    private readonly string _dataRoot = RalsavexPaths.AppDataDir, _defaultRoot = RalsavexPaths.RecordingsDir;
    private readonly string _profile = App.AppConstants.Profile.CredentialTargetPrefix;
    private readonly MyTranscriptsAnnouncements? _announcements = announcements;
    /// <summary>
    /// Fixed 30 seconds after construction. Only the first run of the loop may wait for it, and
    /// only when that run is a CatchUp.
    /// </summary>
    private readonly DateTimeOffset _notBefore = clock.UtcNow.AddSeconds(30);
    /// <summary>
    /// Guards the dictionaries, `_running`, `_run` and `_disposed` between callers, the loop and
    /// retry timers.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds at most one request per origin, so repeated sync calls for the same server coalesce
    /// into one run.
    /// </summary>
    private readonly Dictionary<string, Request> _pending = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<int>> _requestedIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Failure count per origin, stored capped at 7, used by `ScheduleRetry` to pick the backoff
    /// delay.
    /// </summary>
    private readonly Dictionary<string, int> _retryAttempts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CancellationTokenSource> _retries = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private bool _running;
    private bool _disposed;
    private bool _initialScheduled;
    /// <summary>
    /// Starts as a completed task so `StopAsync` and `Dispose` can await it before any sync has
    /// been requested.
    /// </summary>
    private Task _run = Task.CompletedTask;

    public event EventHandler? RecentChanged;

    /// <summary>
    /// Nothing is started here; work begins only when a sync is requested.
    /// </summary>
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
    public async Task StopAsync(CancellationToken ct)
    {
        // Cancelling first makes the loop stop at its next check. `ObjectDisposedException` is
        // ignored because the source may already have been disposed after `Dispose`.
        try { _stop.Cancel(); } catch (ObjectDisposedException) { }
        Task run;
        lock (_gate) run = _run;
        // The wait is bounded by the host's token; cancellation of that wait is swallowed.
        try { await run.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    public Task SyncAsync(MyTranscriptsTrigger trigger, int? transcriptId = null, CancellationToken ct = default)
    {
        var origin = ServerOrigin.Current(endpoint);
        // With no current server there is nothing to sync, so this completes immediately.
        return origin is null ? Task.CompletedTask : SyncForServerAsync(origin, trigger, transcriptId, ct);
    }

    public Task SyncForServerAsync(string serverUrl, MyTranscriptsTrigger trigger, int? transcriptId = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var origin = ServerOrigin.Normalize(serverUrl);
        // A request for any server other than the current one is dropped silently.
        if (origin is null || origin != ServerOrigin.Current(endpoint))
            return Task.CompletedTask;
        lock (_gate)
        {
            if (_disposed || _stop.IsCancellationRequested) return Task.CompletedTask;
            // Null, zero or negative ids are not recorded.
            if (transcriptId is > 0)
            {
                if (!_requestedIds.TryGetValue(origin, out var ids))
                    _requestedIds[origin] = ids = [];
                ids.Add(transcriptId.Value);
            }
            // An already queued request is kept unless the new trigger is Manual, which replaces
            // it. For example, a queued Retry followed by a Manual call leaves a Manual request.
            if (!_pending.TryGetValue(origin, out var request) || trigger == MyTranscriptsTrigger.Manual)
                _pending[origin] = new(trigger);
            // Only one loop may run at a time. Later callers join the existing loop instead of
            // starting another.
            if (!_running)
            {
                _running = true;
                _run = Task.Run(RunPendingAsync, CancellationToken.None);
            }
            // The returned task finishes when the whole loop ends, not just this origin's work.
            // `ct` only cancels this caller's wait.
            return _run.WaitAsync(ct);
        }
    }

    private async Task RunPendingAsync()
    {
        try
        {
            while (true)
            {
                KeyValuePair<string, Request> next;
                lock (_gate)
                {
                    if (_pending.Count == 0 || _stop.IsCancellationRequested) return;
                    // Removing the entry under the lock lets new requests for the same origin
                    // queue again while this one runs.
                    next = _pending.First(); _pending.Remove(next.Key);
                }
                // The server may have changed since the request was queued; such requests are
                // skipped.
                if (next.Key != ServerOrigin.Current(endpoint)) continue;
                // Only the loop touches `_initialScheduled`, and only one loop runs at a time. It
                // is set even for a non-CatchUp first run, so later catch-ups never wait.
                if (!_initialScheduled)
                {
                    _initialScheduled = true;
                    var wait = _notBefore - clock.UtcNow;
                    if (wait > TimeSpan.Zero && next.Value.Trigger == MyTranscriptsTrigger.CatchUp)
                        await Task.Delay(wait, _stop.Token).ConfigureAwait(false);
                }
                // Exceptions from a run other than stop cancellation leave the loop, and the
                // remaining requests stay queued.
                await RunOnceAsync(next.Key, _stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
        finally
        {
            // A request can arrive after the loop's final empty check but while `_running` is
            // still true. Restarting here keeps it from being stranded, and it also resumes work
            // after a failed run.
            lock (_gate)
            {
                _running = false;
                if (_pending.Count > 0 && !_stop.IsCancellationRequested && !_disposed)
                {
                    _running = true;
                    _run = Task.Run(RunPendingAsync, CancellationToken.None);
                }
            }
        }
    }

    /// <summary>
    /// Throws `OriginChangedException` when the current server is no longer `origin`, so a run
    /// started for one server cannot finish writing for another.
    /// </summary>
    private void CheckOrigin(string origin, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (origin != ServerOrigin.Current(endpoint))
            throw new OriginChangedException();
    }

    public void InvalidateRecent() => NotifyRecentChanged();

    /// <summary>
    /// Each handler is invoked separately, so one failing observer neither stops the others nor
    /// reaches the caller; only the exception type is logged.
    /// </summary>
    private void NotifyRecentChanged()
    {
        var handlers = RecentChanged;
        if (handlers is null) return;
        foreach (EventHandler handler in handlers.GetInvocationList())
        {
            try { handler(this, EventArgs.Empty); }
            catch (Exception ex) { log.LogWarning("Recent files observer failed ({Kind})", ex.GetType().Name); }
        }
    }

    /// <summary>
    /// Keeps at most one pending retry per origin by cancelling the previous one. The delay in
    /// minutes is min(2^min(attempts,6), 60): attempts 0, 1, 2, 3, 4, 5 give 1, 2, 4, 8, 16, 32,
    /// and 6 or more give 60.
    /// </summary>
    private void ScheduleRetry(string origin)
    {
        lock (_gate)
        {
            if (_stop.IsCancellationRequested || _disposed) return;
            if (_retries.Remove(origin, out var previous)) { previous.Cancel(); previous.Dispose(); }
            _retryAttempts.TryGetValue(origin, out var attempts);
            _retryAttempts[origin] = Math.Min(attempts + 1, 7);
            var minutes = Math.Min(1 << Math.Min(attempts, 6), 60);
            // Linked to `_stop`, so stopping or disposing cancels every pending retry.
            var retry = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            _retries[origin] = retry;
            _ = RetryLaterAsync(origin, TimeSpan.FromMinutes(minutes), retry.Token);
        }
    }

    /// <summary>
    /// After the delay it re-queues a Retry only if the origin is still current. Other failures are
    /// logged by type only, so the fire-and-forget task never faults unobserved.
    /// </summary>
    private async Task RetryLaterAsync(string origin, TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct).ConfigureAwait(false);
            if (origin == ServerOrigin.Current(endpoint))
                await SyncAsync(MyTranscriptsTrigger.Retry, null, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { log.LogWarning("My transcripts retry failed ({Kind})", ex.GetType().Name); }
    }

    /// <summary>
    /// Removes the pending timer only; `_retryAttempts` keeps its count.
    /// </summary>
    private void CancelRetry(string origin)
    {
        lock (_gate)
        {
            if (_retries.Remove(origin, out var retry)) { retry.Cancel(); retry.Dispose(); }
        }
    }

    /// <summary>
    /// A blank setting means the default root. If the chosen root fails with an IO, access or
    /// invalid-data error and is not the default, the default is used with `Fallback` true; a
    /// failing default rethrows.
    /// </summary>
    private FolderSelection ResolveFolder()
    {
        var selected = string.IsNullOrWhiteSpace(settings.Current.RecordingsFolder)
            ? _defaultRoot : settings.Current.RecordingsFolder;
        try { return PrepareFolder(selected, false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            if (string.Equals(Path.GetFullPath(selected), Path.GetFullPath(_defaultRoot), RecordingPathSafety.Comparison))
                throw;
            log.LogWarning("My transcripts selected folder unavailable; using the effective default folder");
            return PrepareFolder(_defaultRoot, true);
        }
    }

    /// <summary>
    /// Creates the transcript subfolder under the canonical root and proves it is writable. The
    /// probe file is opened with `CreateNew` under a unique name and is deleted on close, so no
    /// file is left behind and a read-only folder throws here.
    /// </summary>
    private static FolderSelection PrepareFolder(string root, bool fallback)
    {
        root = RecordingPathSafety.Canonical(root);
        var folder = RecordingPathSafety.Confine(root, "Расшифровки");
        Directory.CreateDirectory(folder);
        RecordingPathSafety.CheckAncestors(folder);
        using (new FileStream(Path.Combine(folder, ".ralsavex-probe-" + Guid.NewGuid().ToString("N")),
            FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
        return new(root, folder, fallback);
    }

    /// <summary>
    /// Returns true only when the ancestor check passes, the folder exists and its listing can be
    /// opened. An empty folder still counts, since the `MoveNext` result is ignored; any exception
    /// gives false.
    /// </summary>
    private static bool CanJudgeDeletion(string folder)
    {
        try
        {
            RecordingPathSafety.CheckAncestors(folder);
            if (!Directory.Exists(folder)) return false;
            using var entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator();
            entries.MoveNext();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Builds a filename stem. Path-invalid and control characters become spaces, whitespace runs
    /// collapse, and spaces and dots are trimmed; for example, "Plan: Q3/Q4." becomes "Plan Q3 Q4".
    /// The title is cut to 100 characters, a dangling high surrogate from the cut is dropped, and
    /// an empty result gets the default title.
    /// </summary>
    internal static string FileStem(MyTranscriptItem item)
    {
        var title = item.Title ?? "Расшифровка";
        title = Regex.Replace(title, @"[\\/:*?""<>|\x00-\x1F]", " ");
        title = Regex.Replace(title, @"\s+", " ").Trim(' ', '.');
        if (title.Length > 100) title = title[..100].TrimEnd(' ', '.');
        if (title.Length > 0 && char.IsHighSurrogate(title[^1])) title = title[..^1];
        if (title.Length == 0) title = "Расшифровка";
        // The local start time prefix uses invariant culture with dashes in the time, keeping
        // colons out of the name.
        return item.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture) + " " + title;
    }

    /// <summary>
    /// Tries "stem.md", then "stem (2).md", "stem (3).md" and so on, skipping names taken by a file
    /// or a directory.
    /// </summary>
    private static string NextName(string folder, string stem)
    {
        for (var n = 1; n < 100_000; n++)
        {
            var name = stem + (n == 1 ? "" : $" ({n})") + ".md";
            var path = RecordingPathSafety.Confine(folder, name);
            if (!File.Exists(path) && !Directory.Exists(path)) return name;
        }
        throw new IOException("No available transcript filename.");
    }

    /// <summary>
    /// Writes `bytes` to `path` through a temp file. An existing file is overwritten only when its
    /// hash equals `expectedHash`, the hash last recorded for it, so a file placed there by someone
    /// else is never replaced.
    /// </summary>
    private async Task PublishAsync(string path, byte[] bytes, string root, string origin, string? installId,
        string? expectedHash, CancellationToken ct)
    {
        RecordingPathSafety.CheckAncestors(path);
        var previous = File.Exists(path) ? File.ReadAllBytes(path) : null;
        if (previous is not null && (expectedHash is null || Hash(previous) != expectedHash))
            throw new IOException("Transcript destination belongs to another file.");
        var published = false;
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
            // The origin and ancestors are checked again after the slow write, just before the
            // destination is touched.
            CheckOrigin(origin, ct);
            RecordingPathSafety.CheckAncestors(path);
            if (File.Exists(path)) File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            // Overwrite is allowed only if a previous file was seen. A file that appears in the
            // meantime makes the move throw instead of being replaced.
            File.Move(temp, path, previous is not null);
            published = true;
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
            // When an ownership store is present, `installId` must be non-null.
            if (ownership is not null)
                await ownership.TrackAsync(root, Path.GetRelativePath(root, path), "transcript",
                    new RecordingFileOwner(_profile, origin, installId!), ct).ConfigureAwait(false);
        }
        catch
        {
            // If the move happened but a later step failed, the new file is removed, or the
            // previous bytes are restored read-only, so the destination matches its state before
            // the call.
            if (published)
            {
                if (File.Exists(path)) File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                if (previous is null)
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                else
                {
                    File.WriteAllBytes(temp, previous);
                    File.Move(temp, path, true);
                    File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
                }
            }
            else if (previous is not null && File.Exists(path))
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
            throw;
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// One ledger per origin, named by the first 12 hex characters of the SHA-256 of the origin,
    /// lowercased.
    /// </summary>
    private string LedgerPath(string origin) => Path.Combine(_dataRoot, "my_transcripts-" +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin)))[..12].ToLowerInvariant() + ".json");

    /// <summary>
    /// A missing file yields an empty ledger. Files over 8 MiB, a different origin, a null entry
    /// list, non-positive ids or duplicate ids throw `InvalidDataException`.
    /// </summary>
    private Ledger Load(string origin)
    {
        var path = LedgerPath(origin);
        RecordingPathSafety.CheckAncestors(path);
        if (!File.Exists(path)) return new(origin, Array.Empty<Entry>());
        if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new InvalidDataException("Transcript ledger too large.");
        var ledger = JsonSerializer.Deserialize<Ledger>(File.ReadAllText(path));
        if (ledger is null || ledger.Origin != origin || ledger.Entries is null ||
            ledger.Entries.Any(static e => e.Id <= 0) ||
            ledger.Entries.Select(static e => e.Id).Distinct().Count() != ledger.Entries.Count)
            throw new InvalidDataException("Invalid transcript ledger.");
        return ledger;
    }

    /// <summary>
    /// Entries are sorted by id and written as UTF-8 without a BOM to a temp file, which then
    /// replaces the ledger so readers never see a partial file.
    /// </summary>
    private void Save(string origin, IEnumerable<Entry> entries)
    {
        Directory.CreateDirectory(_dataRoot);
        var path = LedgerPath(origin);
        RecordingPathSafety.CheckAncestors(path);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(new Ledger(origin,
                entries.OrderBy(static e => e.Id).ToArray())), new UTF8Encoding(false));
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Opening the lock file with `FileShare.None` is the lock; an `IOException` means another
    /// holder, so it polls every 25 ms until `ct` is cancelled. The caller releases it by disposing
    /// the stream, and the file itself stays.
    /// </summary>
    private async Task<FileStream> LockLedgerAsync(string origin, CancellationToken ct)
    {
        Directory.CreateDirectory(_dataRoot);
        var path = LedgerPath(origin) + ".lock";
        RecordingPathSafety.CheckAncestors(path);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { await Task.Delay(25, ct).ConfigureAwait(false); }
        }
    }

    /// <summary>
    /// Under the ledger lock, walks non-deleted entries newest first. An entry is kept only if its
    /// file exists, is at most 16 MiB and matches the recorded hash, and, with an ownership store,
    /// matches an owned record. IO, access and invalid-data errors skip just that entry.
    /// </summary>
    public async Task<IReadOnlyList<MyTranscriptFile>> RecentFilesAsync(int limit = 5, CancellationToken ct = default)
    {
        var origin = ServerOrigin.Current(endpoint);
        if (origin is null || limit <= 0) return Array.Empty<MyTranscriptFile>();
        using var held = await LockLedgerAsync(origin, ct).ConfigureAwait(false);
        List<MyTranscriptFile> result = [];
        Dictionary<string, IReadOnlyList<OwnedRecordingFile>> ownedFiles = new(StringComparer.Ordinal);
        string? installId = ownership is null
            ? null : await installIds.GetOrCreateForServerAsync(new Uri(origin), ct).ConfigureAwait(false);
        foreach (var ledger in Load(origin).Entries.Where(static e => !e.DeletedByUser)
            .OrderByDescending(static e => e.StartedAt))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var path = RecordingPathSafety.Confine(ledger.Folder, ledger.FileName);
                if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 * 1024) continue;
                if (Hash(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false)) != ledger.Sha256) continue;
                if (ownership is not null)
                {
                    // Identity key is (kind, owner, hash, path-now-in-this-profile-folder);
                    // a transcript file moved to another profile's folder is not mine.
                    var root = Path.GetDirectoryName(ledger.Folder) ?? throw new InvalidDataException("Invalid transcript folder.");
                    // Owned files are fetched once per root and reused for the other entries.
                    if (!ownedFiles.TryGetValue(root, out var rootFiles))
                        ownedFiles[root] = rootFiles = await ownership.EnumerateOwnedAsync(root, _profile, ct).ConfigureAwait(false);
                    var relative = Path.GetRelativePath(root, path);
                    if (!rootFiles.Any(file => file.Kind == "transcript" && file.Owner.ServerOrigin == origin && file.Owner.InstallId == installId && file.Sha256 == ledger.Sha256 && file.RelativePath == relative)) continue;
                }
                result.Add(new(ledger.Id, ledger.Title, ledger.StartedAt, path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
            // The limit is clamped to at most 20, so asking for 50 returns at most 20.
            if (result.Count >= Math.Clamp(limit, 0, 20)) break;
        }
        // If the server changed during the scan, the results belong to the old origin and are
        // discarded.
        return origin == ServerOrigin.Current(endpoint) ? result : new List<MyTranscriptFile>();
    }

    public Task<string> GetFolderAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Resolving may create the folder and probe it, so IO errors can surface here.
        return Task.FromResult(ResolveFolder().Folder);
    }

    /// <summary>
    /// Uppercase hex; ledger hashes and `expectedHash` are compared against this exact format.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Cancels the loop and all retry timers under the lock. `_stop` is disposed only after the
    /// loop's task ends, so the running loop never reads a disposed token.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _stop.Cancel();
            foreach (var retry in _retries.Values)
            {
                retry.Cancel();
                retry.Dispose();
            }
            _retries.Clear();
        }
        _ = DisposeAfterRunAsync();
    }

    private async Task DisposeAfterRunAsync()
    {
        Task run;
        lock (_gate) run = _run;
        try { await run.ConfigureAwait(false); }
        catch { }
        _stop.Dispose();
    }

    /// <summary>
    /// Entries marked `DeletedByUser` stay in the ledger but are left out of the recent list.
    /// </summary>
    internal sealed record Entry(int Id, string Title, DateTimeOffset StartedAt, DateTimeOffset UpdatedAt,
        string Folder, string FileName, string Sha256, bool DeletedByUser = false);

    internal sealed record Ledger(string Origin, IReadOnlyList<Entry> Entries);

    private sealed record Request(MyTranscriptsTrigger Trigger);

    /// <summary>
    /// Signals that the current server changed while a run was in progress.
    /// </summary>
    private sealed class OriginChangedException : Exception
    {
    }

    /// <summary>
    /// `Root` is the chosen base folder, `Folder` the transcript subfolder inside it, and
    /// `Fallback` is true when the default replaced an unusable setting.
    /// </summary>
    private sealed record FolderSelection(string Root, string Folder, bool Fallback);
}
