using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Diagnostics;

/// <summary>
/// A small JSON file that tells the next start whether the previous run ended on purpose. Written
/// at startup, updated as things change, deleted on a clean exit. If it is still there at the next
/// start, the previous run did not end on purpose: it crashed, was killed, or Windows turned it
/// off.
/// </summary>
public sealed class SessionMarker
{
    /// <summary>
    /// Compact output, since the marker is rewritten on every state change.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private readonly string _path;
    private readonly object _lock = new();
    private Session? _session;

    public SessionMarker(string directory)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "session.json");
    }

    /// <summary>Where the marker lives. Exposed so the installer can clear it.</summary>
    public string FilePath => _path;

    /// <summary>
    /// Call once at startup. Returns the marker the previous run left behind, or <c>null</c> if
    /// that run ended on purpose (or never ran).
    /// </summary>
    public Session? Begin(string version, DateTimeOffset now, int pid, string? serverUrl = null)
    {
        lock (_lock)
        {
            // Read before writing, since Write replaces the file the previous run left behind.
            var previous = Read();
            var session = new Session { Version = version, StartedAt = now, Pid = pid, ServerUrl = serverUrl };
            _session = session;
            Write(session);
            // Runs only after the new marker is written, so a crash during startup is still caught
            // next time. A previous run that Windows ended or the installer shut down is not
            // reported, even if it also recorded a fatal exception.
            return previous is { SessionEnding: false, InstallerExit: false } ? previous : null;
        }
    }

    /// <summary>Recording starts and stops, so the next crash can be told apart.</summary>
    public void SetRecording(bool recording) => Mutate(s => s.Recording == recording ? s : s with { Recording = recording });

    /// <summary>Windows is ending the session and will not wait. The next start is not a crash.</summary>
    public void MarkSessionEnding()
    {
        lock (_lock)
        {
            // Falls back to the file when Begin was not called in this process, so the flag still
            // reaches a marker that is already on disk.
            var s = _session ?? Read();
            if (s is null || s.SessionEnding) return;
            _session = s with { SessionEnding = true };
            Write(_session);
        }
    }

    /// <summary>
    /// The installer is shutting the app down for an update. The next start is expected, and must
    /// not be reported as a crash.
    /// </summary>
    public void SetInstallerExit(bool on)
    {
        lock (_lock)
        {
            var s = _session ?? Read();
            if (s is null || s.InstallerExit == on) return;
            _session = s with { InstallerExit = on };
            Write(_session);
        }
    }

    /// <summary>The unhandled exception's type name, if there was one (never the message).</summary>
    public void RecordFatal(string exceptionType)
    {
        lock (_lock)
        {
            var s = _session ?? Read();
            if (s is null) return;
            // Overwrites any type recorded earlier, so the last call wins.
            _session = s with { FatalException = exceptionType };
            Write(_session);
        }
    }

    /// <summary>An orderly exit. Removes the marker, so the next start is known to be normal.</summary>
    public void EndCleanly()
    {
        lock (_lock)
        {
            // Cleared first, so a late Mutate or SetRecording call cannot write the file again
            // after it is deleted.
            _session = null;
            try
            {
                File.Delete(_path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Cannot remove it: it will look like a crash at the next start.
            }
        }
    }

    private void Mutate(Func<Session, Session> change)
    {
        lock (_lock)
        {
            // Before Begin, or after EndCleanly, nothing is written, so a late recording change
            // cannot bring back a marker that was removed on purpose.
            if (_session is null) return;
            var updated = change(_session);
            // Reference equality: a change that returns the same instance writes nothing, so
            // repeated SetRecording calls with the same value cost no disk write.
            if (updated == _session) return;
            _session = updated;
            Write(updated);
        }
    }

    private Session? Read()
    {
        try
        {
            // A file holding only "null" gives null here, which Begin treats the same as no
            // marker.
            return File.Exists(_path) ? JsonSerializer.Deserialize<Session>(File.ReadAllText(_path), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A marker we cannot read is still a marker: the previous run did not end on purpose.
            return File.Exists(_path) ? new Session { Version = "?" } : null;
        }
    }

    private void Write(Session s)
    {
        try
        {
            // Write the whole thing or nothing. A torn marker is worse than none at all.
            var tmp = _path + ".tmp";
            DurableFile.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
            // The rename replaces the old marker in one step, so a reader sees either the old file
            // or the new one, never a half-written one.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Measuring the app's death must never be how the app dies.
        }
    }

    /// <param name="FatalException">An exception type name only, never a message or a path.</param>
    /// <param name="ServerUrl">Which server this session talked to. Diagnostics are sent there.</param>
    public sealed record Session
    {
        [JsonPropertyName("serverUrl")]
        public string? ServerUrl { get; init; }

        [JsonPropertyName("version")]
        public string Version { get; init; } = "";

        [JsonPropertyName("startedAt")]
        public DateTimeOffset StartedAt { get; init; }

        [JsonPropertyName("pid")]
        public int Pid { get; init; }

        [JsonPropertyName("recording")]
        public bool Recording { get; init; }

        [JsonPropertyName("sessionEnding")]
        public bool SessionEnding { get; init; }

        [JsonPropertyName("installerExit")]
        public bool InstallerExit { get; init; }

        [JsonPropertyName("fatalException")]
        public string? FatalException { get; init; }
    }
}
