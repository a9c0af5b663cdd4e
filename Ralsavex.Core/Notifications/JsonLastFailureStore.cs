/*
 * Keeps the last failure in memory under a lock and mirrors every change to a JSON file in the
 * data directory, which the constructor loads once. Set, Clear and ClearIfCurrent change the field
 * and call Save while holding the lock, so disk writes follow the same order as the changes.
 * Changed is raised only after the lock is released. Read and save errors of the listed kinds are
 * logged, not thrown.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// Persists the failure as JSON, written to a temporary file and then moved over
/// the state file with <c>File.Move(..., overwrite: true)</c>.
/// Invalid or oversized state is simply ignored at startup.
/// </summary>
public sealed class JsonLastFailureStore : ILastFailureStore
{
    private readonly string _path;
    private readonly ILogger<JsonLastFailureStore>? _log;
    private readonly object _gate = new();
    private LastFailureInfo? _current;

    /// <summary>Fires outside the state lock after Set/Clear.</summary>
    public event EventHandler? Changed;

    public JsonLastFailureStore(string dataDirectory, ILogger<JsonLastFailureStore>? log = null)
    {
        _path = Path.Combine(dataDirectory, "last-failure.json");
        _log = log;
        try
        {
            if (File.Exists(_path))
            {
                var file = new FileInfo(_path);
                // Never follow a redirected state file while loading it.
                if (file.Length > 64 * 1024 ||
                    (file.Attributes & FileAttributes.ReparsePoint) != 0)
                    return;
                var loaded = JsonSerializer.Deserialize<LastFailureInfo>(File.ReadAllText(_path));
                // A loaded record is kept only if its kind is a defined enum value, its message is
                // non-blank and at most 4096 characters, and its path is at most 32768 characters.
                // Otherwise the store starts empty.
                if (loaded is not null && Enum.IsDefined(loaded.Kind) &&
                    !string.IsNullOrWhiteSpace(loaded.Message) && loaded.Message.Length <= 4096 &&
                    (loaded.FilePath?.Length ?? 0) <= 32768)
                    _current = loaded;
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
            return _current;
    }

    public void Set(LastFailureInfo failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // Persisted message/path fields are bounded so the next load accepts them.
        failure = failure with {
            Message = failure.Message.Length <= 4096 ? failure.Message : failure.Message[..4096],
            FilePath = (failure.FilePath?.Length ?? 0) <= 32768 ? failure.FilePath : null
        };
        // After the bounding above, a 5000-character message is stored as its first 4096
        // characters. A path longer than 32768 characters becomes null instead of being cut.
        lock (_gate)
        {
            // A value equal to the stored one, compared after bounding, causes no write and no
            // event.
            if (Equals(_current, failure)) return;
            _current = failure;
            Save();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (_current is null) return;
            _current = null;
            Save();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool ClearIfCurrent(LastFailureInfo failure)
    {
        lock (_gate)
        {
            if (_current is null || !Equals(_current, failure))
                return false;
            _current = null;
            Save();
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void Save()
    {
        // Each save uses a fresh name, so FileMode.CreateNew does not clash with a temp file left
        // by an earlier save.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // When the state file is a reparse point, nothing is written, but the in-memory value
            // has already changed.
            if (File.Exists(_path) && (File.GetAttributes(_path) & FileAttributes.ReparsePoint) != 0)
                return;
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // After a clear this writes the JSON literal null, which loads back as no failure.
                JsonSerializer.Serialize(stream, _current);
                // The data is flushed to disk before the move, so the renamed file holds complete
                // contents.
                stream.Flush(flushToDisk: true);
            }
            // Always overwrite the current path.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            _log?.LogWarning(ex, "Last failure state could not be saved");
        }
        finally
        {
            // After a successful move the temp name no longer exists, so this only removes a file
            // left by a failed write. Errors from the delete itself are ignored.
            try { File.Delete(temp); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
