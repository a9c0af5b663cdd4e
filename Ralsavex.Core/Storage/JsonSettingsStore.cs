/*
 * Keeps settings.json: the current settings live in memory, every change is queued and written
 * after a short debounce, so a burst of changes costs one disk write. Writes go to a temporary
 * file that then replaces settings.json, the previous file kept as settings.json.bak, so a crash
 * never leaves half a file. A file that cannot be read gives way to the backup, and failing that
 * to the defaults. FlushAsync writes a queued change at once (shutdown, closing the wizard).
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Ralsavex.Core.Storage;

/// <summary>
/// Хранилище настроек в settings.json с отложенной записью.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private readonly SettingsStoreOptions _options;
    private readonly ILogger<JsonSettingsStore> _log;
    private readonly object _gate = new();
    // One writer at a time, so two flushes never race on the temporary file.
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    private RalsavexSettings _current = new();
    // The settings still waiting to be written; null when the file is up to date.
    private RalsavexSettings? _pending;
    private CancellationTokenSource? _debounce;

    public JsonSettingsStore(IOptions<SettingsStoreOptions> options, ILogger<JsonSettingsStore>? log = null)
    {
        _options = options.Value;
        _log = log ?? NullLogger<JsonSettingsStore>.Instance;
    }

    public RalsavexSettings Current
    {
        get { lock (_gate) return _current; }
    }

    public async Task<RalsavexSettings> LoadAsync(CancellationToken cancellationToken)
    {
        var path = _options.SettingsPath;
        var loaded = await TryReadAsync(path, cancellationToken).ConfigureAwait(false);
        if (loaded is null && File.Exists(path))
        {
            _log.LogWarning("settings.json could not be read; the backup copy is used");
            loaded = await TryReadAsync(path + ".bak", cancellationToken).ConfigureAwait(false);
            // The good copy goes back in place, so the next save does not turn the unreadable
            // file into the backup.
            if (loaded is not null)
                File.Copy(path + ".bak", path, overwrite: true);
        }
        if (loaded is not null)
        {
            lock (_gate) _current = loaded;
            return loaded;
        }

        // First start (or no readable copy): the defaults are written so the file exists from
        // now on.
        loaded = new RalsavexSettings();
        await SaveAsync(loaded, cancellationToken).ConfigureAwait(false);
        return loaded;
    }

    /// <summary>The settings in the file, or null when it is missing or unreadable.</summary>
    private async Task<RalsavexSettings?> TryReadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            return null;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return await JsonSerializer.DeserializeAsync<RalsavexSettings>(stream, SettingsJson.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("Settings file {File} could not be read ({Kind})", Path.GetFileName(path), ex.GetType().Name);
            return null;
        }
    }

    public async Task SaveAsync(RalsavexSettings settings, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _current = settings;
            // A direct save supersedes anything queued.
            _pending = null;
            _debounce?.Cancel();
            _debounce = null;
        }
        await WriteAsync(settings, cancellationToken).ConfigureAwait(false);
    }

    public void QueueSave(RalsavexSettings settings)
    {
        lock (_gate)
        {
            _current = settings;
            QueueWriteLocked(settings);
        }
    }

    /// <summary>
    /// The read of the current settings, the mutation and the queueing run under one lock, so two
    /// concurrent updates compose instead of losing each other's change.
    /// </summary>
    public RalsavexSettings QueueUpdate(Func<RalsavexSettings, RalsavexSettings> mutate)
    {
        lock (_gate)
        {
            var current = _current;
            var next = mutate(current);
            if (!Equals(next, current))
            {
                _current = next;
                QueueWriteLocked(next);
            }
            return next;
        }
    }

    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        RalsavexSettings? pending;
        lock (_gate)
        {
            pending = _pending;
            _pending = null;
            _debounce?.Cancel();
            _debounce = null;
        }
        if (pending is not null)
            await WriteAsync(pending, cancellationToken).ConfigureAwait(false);
        else
        {
            // A write already running finishes before the flush returns.
            await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            _writeGate.Release();
        }
    }

    private void QueueWriteLocked(RalsavexSettings settings)
    {
        _pending = settings;
        _debounce?.Cancel();
        var debounce = new CancellationTokenSource();
        _debounce = debounce;
        _ = WriteAfterDebounceAsync(debounce);
    }

    private async Task WriteAfterDebounceAsync(CancellationTokenSource debounce)
    {
        try
        {
            await Task.Delay(_options.DebounceDelay, debounce.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A newer change or a flush took over.
            debounce.Dispose();
            return;
        }

        RalsavexSettings? pending;
        lock (_gate)
        {
            if (!ReferenceEquals(_debounce, debounce))
                return;
            pending = _pending;
            _pending = null;
            _debounce = null;
        }
        debounce.Dispose();
        if (pending is null)
            return;
        try
        {
            await WriteAsync(pending, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Queued settings save failed");
        }
    }

    private async Task WriteAsync(RalsavexSettings settings, CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = _options.SettingsPath;
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var temp = path + ".tmp";
            await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, settings, SettingsJson.Options, cancellationToken).ConfigureAwait(false);
            }
            // The file being replaced becomes the backup that LoadAsync falls back to.
            if (File.Exists(path))
                File.Replace(temp, path, path + ".bak", ignoreMetadataErrors: true);
            else
                File.Move(temp, path);
        }
        finally
        {
            _writeGate.Release();
        }
    }
}
