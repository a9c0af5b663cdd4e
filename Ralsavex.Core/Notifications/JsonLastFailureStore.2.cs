using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// Persists the last failure as <c>last-failure.json</c> in the data directory so the tray can show
/// "Last failure: &lt;date&gt;" across restarts. Writes go through a temp file opened with FileShare.None and
/// are then moved into place. A missing, corrupt or over-sized file means <c>null</c>
/// (last failure = None), never a crash. The failure's message is never logged.
/// </summary>
public sealed class JsonLastFailureStore : ILastFailureStore
{
    /// <summary>
    /// Size ceiling checked before any read; a larger file is never opened, so the store starts
    /// empty.
    /// </summary>
    private const long MaxFileBytes = 65536;
    /// <summary>
    /// Longer messages are cut to this length by Set and rejected on load.
    /// </summary>
    private const int MaxMessageChars = 4096;
    /// <summary>
    /// Longer paths are dropped to null by Set and rejected on load.
    /// </summary>
    private const int MaxPathChars = 32768;

    private readonly string _path;
    private readonly ILogger<JsonLastFailureStore>? _log;
    private readonly object _gate = new();

    private LastFailureInfo? _current;

    /// <summary>Fires (after <see cref="Set"/>/<see cref="Clear"/>/<see cref="ClearIfCurrent"/> actually change the value) so the tray can refresh the "Last failure" menu item without polling.</summary>
    public event EventHandler? Changed;

    public JsonLastFailureStore(string dataDirectory, ILogger<JsonLastFailureStore>? log = null)
    {
        _path = Path.Combine(dataDirectory, "last-failure.json");
        _log = log;
        try
        {
            if (File.Exists(_path))
            {
                var fi = new FileInfo(_path);
                if (fi.Length > MaxFileBytes
                    || (fi.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // A 64 KiB control record is impossible to produce honestly (path ≤ 32768, message <
                    // 4096, JSON escaping ≤ 6x): treat the file as untrusted — never read it at all (a
                    // tampered reparse point to a pipe/device must not be followed by File.ReadAllText).
                    return; // left unset -> Get() returns null
                }
                var raw = File.ReadAllText(_path);
                var loaded = JsonSerializer.Deserialize<LastFailureInfo>(raw);
                // Every field is validated, so an out-of-range Kind, a blank message or an
                // oversized field leaves the store empty rather than loading it partially.
                if (loaded is { } failure && Enum.IsDefined(failure.Kind)
                    && !string.IsNullOrWhiteSpace(failure.Message) && failure.Message.Length <= MaxMessageChars
                    && (failure.FilePath?.Length ?? 0) <= MaxPathChars)
                {
                    _current = failure;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            _log?.LogWarning(ex, "Last failure state could not be read");
        }
    }

    public LastFailureInfo? Get()
    {
        lock (_gate)
        {
            return _current;
        }
    }

    public void Set(LastFailureInfo failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // Sanitizing happens before the equality check, so re-setting an over-long failure
        // compares equal to the stored truncated copy and causes no rewrite.
        failure = failure with
        {
            Message = failure.Message.Length <= MaxMessageChars
                ? failure.Message
                : failure.Message[..MaxMessageChars],
            // A pathological multi-KB native path must not bloat a file the record only allows 64 KiB of.
            FilePath = (failure.FilePath?.Length ?? 0) <= MaxPathChars ? failure.FilePath : null,
        };
        lock (_gate)
        {
            if (Equals(_current, failure))
            {
                return; // identical re-stamp — no file rewrite, no event
            }
            _current = failure;
            Save();
        }
        // Raised outside the lock so handlers that call Get or Set cannot deadlock on the gate.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (_current == null)
            {
                return; // nothing to clear: no file rewrite, no event
            }
            _current = null;
            Save();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public bool ClearIfCurrent(LastFailureInfo failure)
    {
        lock (_gate)
        {
            // Equality is record value equality, so a different failure with the same message
            // still counts as newer and is kept.
            if (_current == null || !Equals(_current, failure))
            {
                return false; // a newer failure superseded the snapshot — leave it visible
            }
            _current = null;
            Save();
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Caller holds <see cref="_gate"/>. Best-effort: a failed write never crashes a hosted service.</summary>
    private void Save()
    {
        // A unique temp name per save keeps two processes from colliding on CreateNew.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // O_NOFOLLOW-equivalent: never write through a reparse point planted at the target path.
            if (File.Exists(_path) && (File.GetAttributes(_path) & FileAttributes.ReparsePoint) != 0)
            {
                // Skipping the save leaves memory and disk out of step until the reparse point is
                // gone.
                return;
            }
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(fs, _current);
                // Flushing to disk before the move means a crash leaves either the old file or the
                // complete new one, never a truncated one.
                fs.Flush(flushToDisk: true);
            }
            // Saving after Clear serializes null, so the file holds the JSON literal null and a
            // later load yields no failure.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            _log?.LogWarning(ex, "Last failure state could not be saved");
        }
        finally
        {
            try
            {
                // After a successful move the temp name no longer exists and this delete is a
                // no-op; it only matters when the write or move failed.
                File.Delete(temp);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
