using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Ralsavex.Core.Transcription;

public sealed record ModelPackage(
    string DisplayName, string Directory, IReadOnlyList<PinnedModelFile> Files);

/// <summary>
/// Downloads, verifies and removes a local model pack, so an installed model can be
/// removed without uninstalling the application.
///
/// One install per engine, and it survives the view that started it.
/// </summary>
public sealed class LocalModelInstaller
{
    /// <summary>Packages that can be installed.</summary>
    public static readonly IReadOnlyList<LocalEngine> Downloadable =
        [LocalEngine.GigaAm, LocalEngine.ParakeetV3, LocalEngine.ParakeetUltra];

    /// <summary>
    /// Production constructor: package lookup and the on-disk check come from the static catalog
    /// helpers.
    /// </summary>
    public LocalModelInstaller(Func<bool> downloadsDisabled, Func<string> blockedMessage)
        : this(downloadsDisabled, blockedMessage, PackageOf, InstalledOnDisk)
    {
    }

    /// <summary>
    /// Returns null for engines that are neither GigaAM nor a Parakeet variant; callers treat null
    /// as not installable.
    /// </summary>
    public static ModelPackage? PackageOf(LocalEngine engine) =>
        engine switch
        {
            LocalEngine.GigaAm => new ModelPackage(
                "GigaAM v3", GigaAmModel.UserDirectory, GigaAmModel.Files),
            _ when GigaAmEnginePolicy.ParakeetVariantOf(engine) is { } variant => new ModelPackage(
                ParakeetModel.DisplayName(variant),
                ParakeetModel.Directory(variant),
                ParakeetModel.Files(variant)),
            _ => null
        };

    /// <summary>
    /// Whether the model is present on disk. Never loads the model.
    /// </summary>
    private static bool InstalledOnDisk(LocalEngine engine) =>
        engine switch
        {
            LocalEngine.GigaAm => GigaAmModel.PeekStatus() != GigaAmModelStatus.NotFound,
            _ when GigaAmEnginePolicy.ParakeetVariantOf(engine) is { } variant =>
                ParakeetModel.IsInstalled(variant, null),
            _ => false
        };

    public event EventHandler? Changed;

    /// <summary>
    /// Progress as a 0–1 fraction, for lists that show several models at once.
    /// </summary>
    public event Action<LocalEngine, double>? ProgressChanged;

    public bool IsInstalled(LocalEngine engine) => _installed(engine);

    public bool IsDownloading(LocalEngine engine) => _running.ContainsKey(engine);

    /// <summary>Most recently reported progress for a running install, 0 when there isn't one.</summary>
    public double ProgressOf(LocalEngine engine) => _progress.TryGetValue(engine, out var p) ? p : 0;

    public void Cancel(LocalEngine engine)
    {
        // Only a running install has a token source; cancelling an idle engine does nothing.
        if (_cancels.TryGetValue(engine, out var cts))
        {
            // An install finishing at this moment may already have disposed its source.
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Verifies what is already there and downloads what isn't, on a background thread.
    ///
    /// Attaches to an existing install instead of starting a second one: `Directory.Move`
    /// refuses a populated target, so two installs writing the same package could never both
    /// finish.
    /// </summary>
    public Task InstallAsync(LocalEngine engine, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // An installed model reports full progress and starts no work, even if downloads are
        // disabled.
        if (IsInstalled(engine))
        {
            progress?.Report(1);
            return Task.CompletedTask;
        }

        var package = _package(engine);
        // A missing package, an empty file list and disabled downloads all fail with the same
        // blocked message.
        if (package is null || package.Files is not { Count: > 0 } || _downloadsDisabled())
            return Task.FromException(new ModelDownloadException(_blockedMessage()));

        // Holds the update gate for the whole install; a null means an update or record move is in
        // progress.
        var maintenance = Updates.UpdateMaintenanceGate.TryEnterActivity();
        if (maintenance is null)
            return Task.FromException(new ModelDownloadException(
                "Ralsavex готовится к обновлению или переносит записи. Повторите скачивание позже."));

        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // GetOrAdd makes exactly one caller the owner; the others receive the running task.
        var running = _running.GetOrAdd(engine, started.Task);
        if (!ReferenceEquals(running, started.Task))
        {
            // A caller that attached releases its own gate slot, since the owner already holds
            // one.
            maintenance.Dispose();
            return running;
        }

        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _cancels[engine] = cts;
        _progress[engine] = 0;
        // Wraps the caller's progress so the stored value and ProgressChanged follow every report.
        progress = new Published(this, engine, progress);
        Changed?.Invoke(this, EventArgs.Empty);

        // Runs detached with CancellationToken.None, so the install outlives the caller that
        // started it; only the linked token stops it.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                using (maintenance)
                    await RunAsync(engine, package, progress, cts.Token).ConfigureAwait(false);
                started.TrySetResult();
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                started.TrySetCanceled(cts.Token);
            }
            catch (Exception ex)
            {
                started.TrySetException(ex);
            }
            finally
            {
                // The cancel and progress entries go before _running, so IsDownloading turning
                // false means cleanup is finished.
                _cancels.TryRemove(engine, out _);
                _progress.TryRemove(engine, out _);
                cts.Dispose();
                _running.TryRemove(engine, out _);
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }, CancellationToken.None);

        return started.Task;
    }

    /// <summary>
    /// A verified copy of the same file in another package fills a missing file before the
    /// network is used. A copy is hashed while it is written; one that does not match is
    /// refused and the file is downloaded instead.
    /// </summary>
    private async Task RunAsync(
        LocalEngine engine, ModelPackage package, IProgress<double>? progress, CancellationToken ct)
    {
        var files = package.Files;
        var target = package.Directory;
        // Files accumulate in a sibling staging folder and replace the target only once all are
        // verified.
        var staging = target + ".partial";
        Directory.CreateDirectory(staging);

        // The package's own directory is searched first, so an installed copy of the same file is
        // reused before other packages.
        var onDisk = Downloadable
            .Select(_package)
            .OfType<ModelPackage>()
            .Select(p => p.Directory)
            .OrderBy(dir => dir == target ? 0 : 1)
            .ToArray();
        var total = (double)files.Sum(f => f.Size);
        long done = 0;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(staging, file.Name);
            var existing = new FileInfo(path);
            // A staged file of the right size is kept without rehashing; otherwise a verified copy
            // is tried before downloading.
            var needed = (existing is null
                          || !existing.Exists
                          || existing.Length != file.Size)
                         && await TryCopyVerifiedAsync(file, onDisk, path, ct).ConfigureAwait(false)
                             is false;
            if (needed)
            {
                // Maps one file's 0–1 into the whole pack by size: 300 MB done of 1000 MB with a
                // 200 MB file gives offset 0.3, share 0.2.
                var scaled = new Scaled(progress, offset: done / total, share: file.Size / total);
                await WhisperModelDownloader.DownloadPinnedFileAsync(
                    file.Url, file.Size, file.Sha256, path, package.DisplayName, scaled, ct)
                    .ConfigureAwait(false);
            }

            done += file.Size;
            // Capped at 0.99 so 1 is reported only after the folder is moved into place.
            progress?.Report(Math.Min(0.99, done / total));
        }

        await File.WriteAllTextAsync(
            Path.Combine(staging, "SHA256SUMS"), ParakeetModel.ManifestText(files), ct).ConfigureAwait(false);

        // Everything is verified BEFORE the installed copy is replaced.
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        Directory.Move(staging, target);
        // A replacement starts on trust again: the old "verified" state must not carry over.
        if (engine == LocalEngine.GigaAm) GigaAmModel.StartBackgroundVerification();
        progress?.Report(1);
    }

    /// <summary>
    /// Copies a file whose name and size match, hashing it in the same pass, so a file
    /// changed while it was being copied fails here instead of being trusted.
    /// </summary>
    private static async Task<bool> TryCopyVerifiedAsync(
        PinnedModelFile file, IEnumerable<string> directories, string path, CancellationToken ct)
    {
        foreach (var directory in directories)
        {
            var source = Path.Combine(directory, file.Name);
            // Copies go to a side file and reach the staging path only after the hash matches, so
            // a half-written copy is never kept.
            var copy = path + ".copy";
            try
            {
                var info = new FileInfo(source);
                // A size mismatch skips the directory without reading the file.
                if (info is null || !info.Exists || info.Length != file.Size) continue;
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                                 FileShare.Read, 64 * 1024, useAsync: true))
                await using (var output = new FileStream(copy, FileMode.Create, FileAccess.Write,
                                 FileShare.None, 64 * 1024, useAsync: true))
                {
                    var buffer = new byte[1024 * 1024];
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    }
                }

                // Hex case is ignored, since ToHexString yields uppercase and the pinned value may
                // not.
                if (!string.Equals(
                        Convert.ToHexString(hash.GetHashAndReset()), file.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(copy);
                    continue;
                }

                // Overwrites a wrong-sized leftover in staging.
                File.Move(copy, path, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unreadable source: fall back to the download.
            }
        }

        // False for no directories, no match or only unreadable sources; the caller then
        // downloads.
        return false;
    }

    public void Delete(LocalEngine engine)
    {
        // Deleting while an install runs would race its staging writes and final move.
        if (IsDownloading(engine))
            throw new ModelDownloadException("Сначала отмените скачивание модели.");

        var package = _package(engine);
        if (package is null) return;
        var target = package.Directory;
        try
        {
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            // The staging folder is removed too, so a later install starts without partial files.
            if (Directory.Exists(target + ".partial")) Directory.Delete(target + ".partial", recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Locked by a running recognizer; the interface asks the user to retry.
            throw new ModelDownloadException(
                $"Не удалось удалить модель {package.DisplayName}: она сейчас используется. Повторите после расшифровки.", ex);
        }
        finally
        {
            // Either way the folder no longer holds the model being shown as verified.
            if (engine == LocalEngine.GigaAm) GigaAmModel.StartBackgroundVerification();
            // Raised even when deletion failed, so views re-read the installed state.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Stores the latest progress for polling UIs; the extra event fires only on whole percents.</summary>
    private sealed class Published : IProgress<double>
    {
        private readonly LocalModelInstaller _owner;
        private readonly LocalEngine _engine;
        private readonly IProgress<double>? _caller;

        public Published(LocalModelInstaller owner, LocalEngine engine, IProgress<double>? caller)
        {
            _owner = owner;
            _engine = engine;
            _caller = caller;
        }

        /// <summary>
        /// The caller hears every report; the event fires only when the whole percent changes, so
        /// 0.421 then 0.428 raises it once.
        /// </summary>
        public void Report(double value)
        {
            _caller?.Report(value);
            var before = _owner.ProgressOf(_engine);
            // Written after reading the old value, so the percent comparison sees the previous
            // report.
            _owner._progress[_engine] = value;
            if ((int)(value * 100) != (int)(before * 100))
                _owner.ProgressChanged?.Invoke(_engine, value);
        }
    }

    private sealed class Scaled(IProgress<double>? inner, double offset, double share) : IProgress<double>
    {
        /// <summary>
        /// Also capped at 0.99, so one file finishing never shows the whole pack complete.
        /// </summary>
        public void Report(double value) => inner?.Report(Math.Min(0.99, offset + share * value));
    }

    // Test seam: package lookup and the installed check can be replaced.
    internal LocalModelInstaller(
        Func<bool> downloadsDisabled,
        Func<string> blockedMessage,
        Func<LocalEngine, ModelPackage?> package,
        Func<LocalEngine, bool>? installed = null)
    {
        _downloadsDisabled = downloadsDisabled;
        _blockedMessage = blockedMessage;
        _package = package;
        // The default check needs a non-empty file list and all pinned files present in the
        // package directory.
        _installed = installed ?? (engine => _package(engine) is { Files.Count: > 0 } p
                                             && ParakeetModel.IsInstalled(p.Files, p.Directory));
    }

    private readonly Func<bool> _downloadsDisabled;
    private readonly Func<string> _blockedMessage;
    private readonly Func<LocalEngine, ModelPackage?> _package;
    private readonly Func<LocalEngine, bool> _installed;
    private readonly ConcurrentDictionary<LocalEngine, Task> _running = new();
    private readonly ConcurrentDictionary<LocalEngine, CancellationTokenSource> _cancels = new();
    private readonly ConcurrentDictionary<LocalEngine, double> _progress = new();
}
