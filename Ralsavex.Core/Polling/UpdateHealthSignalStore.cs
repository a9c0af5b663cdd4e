/*
 * Keeps one update health marker as JSON in the app data folder. One process records an update or
 * rollback, and a later launch reports the marker and then clears it. Every operation takes an
 * in-process lock and then an exclusive lock file. Any failure is logged and swallowed: Capture
 * returns an empty signal, Record drops the change, and ClearSent leaves the marker in place for a
 * later retry. Each Record stamps a fresh Generation, which lets ClearSent tell a stale signal
 * from a newer one.
 */
using System.Text.Json;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Polling;

public sealed class UpdateHealthSignalStore : IUpdateHealthSignalStore
{
    private readonly string _path;
    private readonly ILogger<UpdateHealthSignalStore>? _log;

    public UpdateHealthSignalStore(ILogger<UpdateHealthSignalStore>? log = null)
        : this(Path.Combine(RalsavexPaths.AppDataDir, "update-health.json"), log) { }

    private readonly object _gate = new();

    internal UpdateHealthSignalStore(string path,
        ILogger<UpdateHealthSignalStore>? log = null)
    {
        _path = path;
        _log = log;
    }

    public UpdateHealthSignal Capture()
    {
        // Secondary restarts and notifications are separate processes, so
        // the marker needs a cross-process critical section, not just an
        // in-process lock. Hold it through the read below.
        lock (_gate)
            try
            {
                using var _ = OpenLock();
                return Read();
            }
            catch (Exception e)
            {
                _log?.LogWarning(e, "Update health marker unavailable");
                return new(Guid.Empty);
            }
    }

    public void RecordUpdatedFrom(string version) => Record(version, false);

    public void RecordRolledBackFrom(string version) => Record(version, true);

    /// <summary>
    /// Merges into the stored marker instead of replacing it: a rollback keeps the stored
    /// UpdatedFrom and sets RolledBackFrom, and an update does the reverse. For example, a stored
    /// {G1, "1.2.0", null} followed by RecordRolledBackFrom("1.3.0") becomes {G2, "1.2.0",
    /// "1.3.0"}.
    /// </summary>
    private void Record(string version, bool rollback)
    {
        // Reject anything that is not a parseable version so we never
        // persist or send a malformed version string.
        if (!Version.TryParse(version, out _)) return;
        lock (_gate)
            try
            {
                using (OpenLock())
                {
                    var current = Read();
                    Write(new(Guid.NewGuid(),
                        rollback ? current.UpdatedFrom : version,
                        rollback ? version : current.RolledBackFrom));
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning(e, "Update health marker could not be persisted");
            }
    }

    public void ClearSent(UpdateHealthSignal signal)
    {
        // An empty signal has nothing to clear, and that includes the one Capture returns on
        // failure.
        if (signal.IsEmpty) return;
        lock (_gate)
            try
            {
                using var _ = OpenLock();
                // A primary process can record a new restart before a secondary
                // clears the previous signal. The fingerprint keeps the new one.
                if (Read() == signal) Write(new(Guid.Empty));
            }
            catch (Exception e)
            {
                _log?.LogWarning(e, "Sent update health marker retained for retry");
            }
    }

    private FileStream OpenLock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // FileShare.None makes this open fail rather than wait while another process holds the
        // lock, so a contended call ends up in the caller's catch.
        return new(_path + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    private UpdateHealthSignal Read()
    {
        if (!File.Exists(_path)) return new(Guid.Empty);
        // Files larger than 65,536 bytes are refused with an exception, which callers handle like
        // any other failure.
        if (new FileInfo(_path).Length > 64 * 1024)
            throw new IOException("Update marker exceeds its bound");
        return JsonSerializer.Deserialize<UpdateHealthSignal>(
            File.ReadAllText(_path)) ?? new(Guid.Empty);
    }

    private void Write(UpdateHealthSignal value)
    {
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value));
            // The JSON goes to a uniquely named temp file that is then moved over the marker, so a
            // reader sees either the old JSON or the new JSON, never a partial file. The finally
            // block deletes the temp file only when the move did not happen.
            File.Move(temp, _path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
