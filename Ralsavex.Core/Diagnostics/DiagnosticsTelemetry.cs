/*
 * Collects per-day usage counters and error events for the current server origin and keeps them in
 * a JSON file under the data directory. It uploads them later, but only while crash reporting is
 * on and the server policy allows that origin. Increment and RecordError update the counter store
 * under _sync, and RecordError also queues at most one error report per origin, code and UTC day,
 * with a gzipped digest of the newest debug log. DrainAsync sends the queued reports and the
 * summaries of finished days, and drops whatever the server accepts. A policy change, a disabled
 * reply from the server, or the setting being turned off purges the affected data.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Diagnostics;

public sealed class DiagnosticsTelemetry : IDiagnosticsReporter, IDisposable
{
    /// <summary>
    /// These are the codes RecordError accepts. DiagnosticsLogTail also matches log lines against
    /// them, and a line gets the first code, in this set's enumeration order, that it contains.
    /// </summary>
    public static readonly IReadOnlySet<string> ErrorCodes = new HashSet<string>(StringComparer.Ordinal) { "dictation_start_failed", "capture_failed", "recognition_failed", "empty_recognition_streak", "upload_stuck", "pairing_failed", "permission_missing", "update_failed", "update_signature_mismatch" };
    /// <summary>
    /// Increment counts only these names and ignores any other.
    /// </summary>
    private static readonly HashSet<string> UsageCounters = new(StringComparer.Ordinal) { "recordings", "dictations", "empty_dictations", "recognitions", "uploads", "updates", "rollbacks" };
    private readonly ISettingsStore _settings;
    private readonly IServerDiagnosticsPolicy _policy;
    private readonly IServerClient _server;
    private readonly IServerEndpointProvider _endpoint;
    private readonly Func<string> _version;
    private readonly TimeProvider _clock;
    private readonly string _path;
    private readonly string _logDir;
    private readonly DiagnosticsReportQueue _errors;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _drain = new(1, 1);
    /// <summary>
    /// Each bucket holds the counters for one UTC date, app version and origin, so a version change
    /// during the day starts a new bucket.
    /// </summary>
    private sealed record Day(string Date, string Version, string Origin, Dictionary<string, long> Counters);
    /// <summary>
    /// Reported maps origin|date|code keys to the time the error was first queued, so a repeat on
    /// the same day only bumps the counter.
    /// </summary>
    private sealed record State(List<Day> Days, Dictionary<string, DateTimeOffset> Reported);
    /// <summary>
    /// The constructor subscribes to policy changes, which Dispose detaches. The counter file and
    /// the error queue folder both live inside dataDir.
    /// </summary>
    public DiagnosticsTelemetry(ISettingsStore settings, IServerDiagnosticsPolicy policy, IServerClient server, IServerEndpointProvider endpoint, string dataDir, Func<string> version, TimeProvider? clock = null)
    { _settings = settings; _policy = policy; _server = server; _endpoint = endpoint; _version = version; _clock = clock ?? TimeProvider.System; Directory.CreateDirectory(dataDir); _path = Path.Combine(dataDir, "diagnostics-counters.json"); _logDir = dataDir; _errors = new(Path.Combine(dataDir, "diagnostics-errors")); policy.Changed += PolicyChanged; }
    private void PolicyChanged(object? sender, EventArgs args)
    {
        // Origins are gathered from both stored days and queued entries, and each one that is no
        // longer enabled is purged. Read, parse and I/O failures are ignored here because this
        // runs from an event handler.
        try { string[] origins; lock (_sync) origins = Load().Days.Select(d => d.Origin).Concat(_errors.Entries.Select(e => e.ServerUrl).OfType<string>()).Distinct().ToArray(); foreach (var o in origins) if (!Enabled(o)) PurgeOrigin(o); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }
    public void Dispose() { _policy.Changed -= PolicyChanged; _drain.Dispose(); }
    private string Origin => Ralsavex.Core.Server.ServerOrigin.Current(_endpoint);
    /// <summary>
    /// Both the user's setting and the server policy for that origin must allow reporting.
    /// </summary>
    private bool Enabled(string origin) => _settings.Current.SendCrashReports && _policy.EnabledFor(origin);
    /// <summary>
    /// Negative amounts, unknown names and a missing origin are dropped. Enabled is checked again
    /// inside the lock, so nothing is written if reporting was turned off while this call waited
    /// for the lock.
    /// </summary>
    public void Increment(string counter, long amount = 1) { if (!UsageCounters.Contains(counter) || amount < 0 || Origin is not { } origin || !Enabled(origin)) return; lock (_sync) { if (!Enabled(origin)) return; var state = Load(); Add(state, origin, counter, amount); Save(state); } }
    public void RecordError(string code, Exception? error = null)
    {
        if (!ErrorCodes.Contains(code) || Origin is not { } origin || !Enabled(origin)) return;
        lock (_sync)
        {
            if (!Enabled(origin)) return;
            // The error is counted like a usage counter, under its code name, in today's bucket.
            var state = Load(); Add(state, origin, code, 1); var now = _clock.GetUtcNow();
            // The key has the form origin|yyyy-MM-dd|code. A second capture_failed on the same UTC
            // day finds the key and queues nothing new.
            var key = origin + "|" + now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "|" + code;
            if (!state.Reported.ContainsKey(key))
            {
                // Only the exception category goes into the context, never the exception's
                // message.
                var context = JsonSerializer.Serialize(new { kind = Classify(error) });
                // LogGzip is null when no debug log exists or the log cannot be read.
                _errors.Enqueue(new DiagnosticsQueueEntry { Id = Guid.NewGuid(), Kind = "error", Event = code, Message = code, Context = context, AppVersion = _version(), CreatedAt = now, ServerUrl = origin, LogGzip = DiagnosticsLogTail.Create(_logDir, 200) }, now);
                state.Reported[key] = now;
            }
            Save(state);
        }
    }
    /// <summary>
    /// The first matching case wins, so FileNotFoundException, an IOException subclass, yields io.
    /// Any other non-null exception is classed as runtime.
    /// </summary>
    private static string Classify(Exception? error) => error switch { OperationCanceledException => "cancelled", TimeoutException => "timeout", UnauthorizedAccessException => "permission", InvalidDataException => "invalid_data", IOException => "io", ServerClientException => "server", null => "unspecified", _ => "runtime" };
    /// <summary>
    /// Each amount is capped at 10,000,000, and so is the running total: 9,999,000 plus 5,000
    /// stores 10,000,000.
    /// </summary>
    private void Add(State state, string origin, string counter, long amount)
    { var today = _clock.GetUtcNow().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); var version = _version(); var day = state.Days.Find(d => d.Date == today && d.Version == version && d.Origin == origin); if (day is null) { day = new(today, version, origin, []); state.Days.Add(day); } day.Counters[counter] = Math.Min(10_000_000, day.Counters.GetValueOrDefault(counter) + Math.Min(amount, 10_000_000)); }
    public async Task DrainAsync(CancellationToken ct)
    {
        // With the setting off, all stored data is deleted instead of sent.
        if (!_settings.Current.SendCrashReports) { Purge(); return; }
        // The zero timeout means that if another drain is already running, this call returns at
        // once instead of sending the same entries twice.
        if (!await _drain.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            // Entries recorded for another origin stay queued until that origin is current again;
            // they are never sent to a different server.
            foreach (var entry in _errors.Entries)
            { var origin = entry.ServerUrl; if (origin is null || origin != Origin || !Enabled(origin)) continue;
                // A disabled reply records the policy, deletes that origin's data and ends the
                // whole drain. Any status other than received or ok leaves the entry queued for a
                // later drain.
                var report = new DiagnosticsReport(entry.Kind, entry.Event, entry.Message, entry.Context, entry.AppVersion, entry.LogGzip, origin); var response = await _server.SendDiagnosticsAsync(report, ct).ConfigureAwait(false); if (response.Status == "disabled") { _policy.Remember(false, origin); PurgeOrigin(origin); return; } if (response.Status is "received" or "ok") _errors.Remove(entry.Id); }
            List<Day> days;
            // Only days before today's UTC date are sent, because today's bucket is still growing.
            // Ordinal comparison orders dates correctly because they use the yyyy-MM-dd form.
            lock (_sync) days = Load().Days.Where(d => string.CompareOrdinal(d.Date, _clock.GetUtcNow().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) < 0).ToList();
            foreach (var day in days)
            {
                if (day.Origin != Origin || !Enabled(day.Origin)) continue;
                var summary = new DailyDiagnosticsSummary(day.Date, day.Version, day.Counters); var response = await _server.SendDiagnosticsSummaryAsync(summary, day.Origin, ct).ConfigureAwait(false);
                if (response.Status == "disabled") { _policy.Remember(false, day.Origin); PurgeOrigin(day.Origin); return; }
                // The store is reloaded under the lock because other calls may have saved it while
                // the upload was awaited. Only the matching bucket is removed from that fresh
                // copy.
                if (response.Status is "received" or "ok")
                    lock (_sync) { var latest = Load(); latest.Days.RemoveAll(d => d.Date == day.Date && d.Version == day.Version && d.Origin == day.Origin); Save(latest); }
            }
        }
        finally { _drain.Release(); }
    }
    public void Purge()
    { lock (_sync) { _errors.RemoveAll(); Save(new State([], new())); } }
    /// <summary>
    /// PurgeOrigin removes every queued entry and every counter bucket for the origin in one locked
    /// step.
    /// </summary>
    public void PurgeOrigin(string origin)
    { lock (_sync) { foreach (var e in _errors.Entries.Where(e => e.ServerUrl == origin)) _errors.Remove(e.Id); var state = Load(); state.Days.RemoveAll(d => d.Origin == origin); Save(state); } }
    private State Load()
    {
        // A missing file counts as an empty store.
        if (!File.Exists(_path)) return new([], new());
        // A file over 1 MiB throws instead of loading. PolicyChanged swallows this error, while
        // Increment and RecordError let it reach the caller.
        if (new FileInfo(_path).Length > 1024 * 1024) throw new InvalidDataException("Invalid diagnostics counter store.");
        var state = JsonSerializer.Deserialize<State>(File.ReadAllText(_path)) ?? new([], new());
        // Every load drops buckets dated more than 14 days before today and Reported keys older
        // than 14 days, so they disappear at the next Save.
        var oldest = _clock.GetUtcNow().AddDays(-14).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        state.Days.RemoveAll(d => string.CompareOrdinal(d.Date, oldest) < 0);
        foreach (var stale in state.Reported.Where(p => p.Value < _clock.GetUtcNow().AddDays(-14)).Select(p => p.Key).ToList()) state.Reported.Remove(stale);
        // At most 64 buckets are then kept, removed from the start of the list, where the earliest
        // added ones sit.
        if (state.Days.Count > 64) state.Days.RemoveRange(0, state.Days.Count - 64);
        return state;
    }
    /// <summary>
    /// Save writes a flushed temporary file and then moves it over the store, so an interrupted
    /// write leaves the previous file in place.
    /// </summary>
    private void Save(State state)
    { DurableFile.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(state)); File.Move(_path + ".tmp", _path, true); }
}
/// <summary>
/// Builds a gzipped digest of the newest debug log that carries no log content: each line becomes
/// only its position, a severity and a matched error code.
/// </summary>
public static class DiagnosticsLogTail
{
    public static byte[]? Create(string logDir, int lines)
    {
        try
        {
            // The newest log is chosen by last write time.
            var path = Directory.EnumerateFiles(logDir, "debug*.log").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (path is null) return null;
            // Read, write and delete sharing lets the file be opened while a logger still holds
            // it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // Only the last 256 KiB is read, so the first line may start partway through.
            stream.Seek(Math.Max(0, stream.Length - 256 * 1024), SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            // At most 500 lines are taken, and the index counts from 0 within this tail, not
            // within the whole file.
            var safe = text.Split('\n')
                .TakeLast(Math.Min(lines, 500))
                .Select((line, index) => {
                    var cleaned = Logging.LogScrubber.Scrub(line);
                    // WRN is checked first, so a line containing both WRN and ERR counts as a
                    // warning.
                    var severity = cleaned.Contains("WRN", StringComparison.Ordinal) ? "warning" : cleaned.Contains("ERR", StringComparison.Ordinal) ? "error" : "info";
                    var code = DiagnosticsTelemetry.ErrorCodes.FirstOrDefault(c => cleaned.Contains(c, StringComparison.Ordinal)) ?? "activity";
                    // Only these tags leave the method; the scrubbed text itself is discarded.
                    return $"tail_line={index} severity={severity} event={code}";
                });
            using var output = new MemoryStream();
            // leaveOpen keeps output readable after the gzip stream is disposed, and disposing it
            // writes the final compressed block.
            using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Fastest, true)) gzip.Write(Encoding.UTF8.GetBytes(string.Join("\n", safe)));
            return output.ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
