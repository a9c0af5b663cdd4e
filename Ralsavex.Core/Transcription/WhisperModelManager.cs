using System.Collections.Concurrent;
using System.IO;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Updates;

namespace Ralsavex.Core.Transcription;

public sealed class WhisperModelManager : IWhisperModelManager
{
    private readonly string _modelsDir;
    private readonly IWhisperModelDownloader _downloader;
    private int _activeDownloads;
    private readonly ConcurrentDictionary<string, Lazy<DownloadSlot>> _slots = new(StringComparer.OrdinalIgnoreCase);
    // Message shown when downloads are blocked; the bool overload replaces it
    // with its own wording.
    private Func<string> _blockedMessage = () => ModelDownloadPolicy.BlockedMessageFor(ModelDownloadPolicy.DisabledByBuild);
    private readonly Func<bool> _downloadsDisabled;

    public event EventHandler? AvailabilityChanged;

    public event EventHandler? DownloadingChanged;

    public bool IsDownloading => Volatile.Read(ref _activeDownloads) > 0;

    // Each subscriber is invoked on its own so one throwing handler doesn't keep
    // the others from being notified.
    private void NotifyDownloading()
    {
        var handlers = DownloadingChanged;
        if (handlers is null) { return; }
        foreach (EventHandler handler in handlers.GetInvocationList())
        {
            // Exceptions from handlers are swallowed so that a download's start/finish bookkeeping
            // is never interrupted.
            try { handler(this, EventArgs.Empty); } catch { }
        }
    }

    // The Func overload lets the blocked-downloads decision be re-evaluated on
    // every call instead of being fixed at construction.
    public WhisperModelManager(string modelsDir, IWhisperModelDownloader downloader)
        : this(modelsDir, downloader, () => ModelDownloadPolicy.Blocked)
    {
    }

    public WhisperModelManager(string modelsDir, IWhisperModelDownloader downloader, bool downloadsDisabled)
        : this(modelsDir, downloader, downloadsDisabled: () => downloadsDisabled)
    {
        // This message replaces the policy wording for every blocked call, because the flag is
        // fixed for the lifetime of this instance.
        _blockedMessage = () => "В этой сборке модели не скачиваются из интернета. Модель можно положить в папку models вручную (см. инструкцию администратора).";
    }

    public WhisperModelManager(string modelsDir, IWhisperModelDownloader downloader, Func<bool> downloadsDisabled)
    {
        _modelsDir = modelsDir;
        _downloader = downloader;
        _downloadsDisabled = downloadsDisabled;
        TryCreateDirectory(_modelsDir);
    }

    // Best-effort: a folder that can't be created right now is left as configured
    // rather than failing construction.
    private static void TryCreateDirectory(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception)
        {
        }
    }

    public static string DefaultModelsDir => RalsavexPaths.ModelsDir;

    // Cleanup is best-effort, deliberately: a leftover `*.tmp` is just disk clutter,
    // never mistaken for a usable model.
    public Task InitializeAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<string> tmpFiles;
            try
            {
                // Re-ensures the directory still exists in case it was removed
                // after construction.
                if (!Directory.Exists(_modelsDir))
                {
                    TryCreateDirectory(_modelsDir);
                }
                tmpFiles = Directory.Exists(_modelsDir)
                    ? Directory.EnumerateFiles(_modelsDir, "*.tmp").ToList()
                    : new List<string>();
            }
            catch (Exception)
            {
                // A folder that can't be listed is skipped entirely; the cleanup is retried on the
                // next start.
                return;
            }
            foreach (var tmp in tmpFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only `*.tmp` files in the top level of the models folder are touched; finished
                // models are never deleted here.
                TryDeleteLeftover(tmp);
            }
        }, cancellationToken);
    }

    // Tries a plain delete; if that's denied, clears the attributes (e.g. read-only)
    // and retries once. Any remaining failure is left for a later pass.
    private static void TryDeleteLeftover(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (UnauthorizedAccessException)
        {
            try
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch (Exception)
            {
                // leave it for a later pass rather than guessing
            }
        }
        catch (Exception)
        {
            // leave it for a later pass rather than guessing
        }
    }

    // Availability checks the catalog entry for `variant`, never a custom/unknown
    // settings value.
    public bool IsAvailable(string variant) => IsOnDisk(_modelsDir, variant);

    // Checks the whole catalog against a folder, for callers that have no manager yet.
    public static bool AnyOnDisk(string modelsDir) =>
        WhisperModelCatalog.Models.Keys.Any(variant => IsOnDisk(modelsDir, variant));

    private static bool IsOnDisk(string modelsDir, string variant)
    {
        // Unknown or custom variant names always count as absent here.
        if (!WhisperModelCatalog.TryGet(variant, out var entry)) { return false; }
        var path = Path.Combine(modelsDir, entry.Filename);
        if (!File.Exists(path)) { return false; }
        long length;
        try
        {
            length = new FileInfo(path).Length;
        }
        catch (Exception)
        {
            return false;
        }
        // A shorter file is treated as a partial download; a longer one still passes, since only
        // the sidecar digest is compared.
        if (length < entry.ExpectedSize) { return false; }
        // A sidecar whose recorded digest doesn't match the catalog's ExpectedSha256
        // marks the model as unusable. An empty sidecar has nothing to compare
        // against: it is removed and the model counts as present. A read failure
        // alone isn't proof the content is bad.
        var digestPath = WhisperModelDownloader.SidecarPath(path);
        if (File.Exists(digestPath))
        {
            try
            {
                // Compared case-insensitively, so a digest stored in upper or lower hex matches
                // the catalog value either way.
                var stored = File.ReadAllText(digestPath).Trim();
                if (string.IsNullOrEmpty(stored))
                {
                    try
                    {
                        File.Delete(digestPath);
                    }
                    catch
                    {
                    }
                }
                else if (!string.Equals(stored, entry.ExpectedSha256,
                             StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            catch
            {
                // ignored: a read failure alone isn't proof the content is bad
            }
        }
        return true;
    }

    public IReadOnlyList<string> ListAvailable() =>
        WhisperModelCatalog.Models.Keys.Where(IsAvailable).ToArray();

    public Task<string> EnsureDownloadedAsync(
        string variant,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        if (!WhisperModelCatalog.TryGet(variant, out var entry))
        {
            throw new ModelDownloadException($"Unknown variant '{variant}'");
        }

        // Already on disk with a matching size/digest — nothing to do.
        if (IsAvailable(variant))
        {
            progress?.Report(1.0);
            // Reports completion so a progress bar finishes even when nothing is fetched.
            return Task.FromResult(Path.Combine(_modelsDir, entry.Filename));
        }

        if (_downloadsDisabled())
        {
            // Returned as a faulted task rather than thrown, unlike the unknown-variant case
            // above, which throws synchronously.
            return Task.FromException<string>(new ModelDownloadException(_blockedMessage()));
        }

        // Dedupe at the *source task*: callers sharing one download each get the
        // result, but the actual download runs once. The Lazy is
        // ExecutionAndPublication so the slot (and its maintenance-gate activity)
        // gets created exactly once even if two callers race GetOrAdd.
        var slot = _slots.GetOrAdd(variant, _ => new Lazy<DownloadSlot>(() =>
        {
            // A concurrent update or data move owns the models folder right now:
            // refuse instead of downloading into it; the caller can retry later.
            var activity = UpdateMaintenanceGate.TryEnterActivity()
                ?? throw new ModelDownloadException(
                    "Ralsavex готовится к обновлению или переносит записи. Повторите скачивание позже.");
            // Counted only once the gate was entered, so a refused slot never leaves IsDownloading
            // stuck at true.
            Interlocked.Increment(ref _activeDownloads);
            NotifyDownloading();
            return new DownloadSlot(
                variant, entry, _modelsDir, _downloader, activity,
                onComplete: completed =>
                {
                    // Removing the slot first means a call after completion starts a fresh
                    // download (for example a retry after failure) instead of reusing the finished
                    // task.
                    _slots.TryRemove(variant, out var _);
                    Interlocked.Decrement(ref _activeDownloads);
                    NotifyDownloading();
                    AvailabilityChanged?.Invoke(this, EventArgs.Empty);
                });
        }, LazyThreadSafetyMode.ExecutionAndPublication));
        DownloadSlot created;
        try
        {
            created = slot.Value;
        }
        catch
        {
            // A failed slot creation (e.g. the activity slot is momentarily busy)
            // must not latch: drop the broken Lazy so the next call re-creates it.
            _slots.TryRemove(new KeyValuePair<string, Lazy<DownloadSlot>>(variant, slot));
            throw;
        }
        // Each caller may pass a different IProgress; every caller's callback is
        // tracked and fanned out so all of them observe the shared download's progress.
        created.Progress.Subscribe(progress);
        // Cancelling only ends this caller's wait; the shared download goes on.
        return created.Task.WaitAsync(cancellationToken);
    }

    public Task<string> GetLocalPathAsync(string variant, CancellationToken cancellationToken)
    {
        if (!IsAvailable(variant))
        {
            throw new ModelNotAvailableException(variant);
        }
        // Indexing is safe only because IsAvailable already confirmed the variant is in the
        // catalog.
        var entry = WhisperModelCatalog.Models[variant];
        return Task.FromResult(Path.Combine(_modelsDir, entry.Filename));
    }

    private sealed class DownloadSlot
    {
        public Task<string> Task { get; }
        public MulticastProgress Progress { get; } = new();

        public DownloadSlot(string variant, WhisperModelCatalog.Entry entry, string modelsDir, IWhisperModelDownloader downloader, IDisposable activity, Action<DownloadSlot> onComplete)
        {
            Task = System.Threading.Tasks.Task.Run(async () =>
            {
                // The maintenance-gate activity is held for exactly the lifetime of the download
                // and released even when it throws.
                using (activity)
                {
                    return await RunAsync(variant, entry, modelsDir, downloader).ConfigureAwait(false);
                }
            })
                .ContinueWith(t =>
                {
                    onComplete(this);
                    // Rethrows the download's own exception to every waiting caller, after the
                    // slot has been cleaned up and the counters restored.
                    return t.GetAwaiter().GetResult();
                }, TaskScheduler.Default);
        }

        private async Task<string> RunAsync(string variant, WhisperModelCatalog.Entry entry, string modelsDir, IWhisperModelDownloader downloader)
        {
            var targetPath = Path.Combine(modelsDir, entry.Filename);
            // Not a caller's CancellationToken: the download is shared between callers.
            await downloader.DownloadAsync(variant, targetPath, Progress, CancellationToken.None);
            return targetPath;
        }
    }

    // Copy-on-report (NOT locked-iteration): any exception from one subscriber's
    // own progress callback must not abort the shared download or skip the
    // remaining subscribers.
    private sealed class MulticastProgress : IProgress<double>
    {
        private readonly object _lock = new();
        private readonly List<IProgress<double>> _subscribers = new();

        public void Subscribe(IProgress<double>? p)
        {
            if (p is null) { return; }
            lock (_lock) { _subscribers.Add(p); }
        }

        public void Report(double value)
        {
            IProgress<double>[] subscribers;
            lock (_lock) { subscribers = _subscribers.ToArray(); }
            foreach (var sub in subscribers) { try { sub.Report(value); } catch { } }
        }
    }
}
