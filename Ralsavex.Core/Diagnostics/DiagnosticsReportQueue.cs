/*
 * Keeps diagnostics reports that could not be sent yet in one JSON array in queue.json, in the
 * given directory. Under a lock, each change loads the whole file, edits the list in memory and
 * writes it back, so the file is the only shared state. Enqueue also drops entries by age and
 * count, while Remove and Update find entries by Id. Read and write failures are swallowed, so a
 * broken file reads as empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Diagnostics;

public sealed record DiagnosticsQueueEntry
{
    [JsonPropertyName("serverUrl")]
    public string? ServerUrl { get; init; }

    [JsonPropertyName("logGzip")]
    public byte[]? LogGzip { get; init; }

    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("context")]
    public string? Context { get; init; }

    [JsonPropertyName("appVersion")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("attempts")]
    public int Attempts { get; init; }

    [JsonPropertyName("notBefore")]
    public DateTimeOffset? NotBefore { get; init; }
}

/// <summary>
/// What could not be sent yet. Kept for 14 days, at most 20 entries, and deleted as soon as it has
/// been uploaded.
/// </summary>
public sealed class DiagnosticsReportQueue
{
    public const int MaxEntries = 20;

    /// <summary>How long an unsent report is kept.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private readonly string _path;
    private readonly object _lock = new();

    public DiagnosticsReportQueue(string directory)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "queue.json");
    }

    public IReadOnlyList<DiagnosticsQueueEntry> Entries
    {
        // Returns a fresh list read from disk, not a live view of the queue.
        get { lock (_lock) return Load(); }
    }

    public void Enqueue(DiagnosticsQueueEntry entry, DateTimeOffset now)
    {
        lock (_lock)
        {
            var list = Load();
            list.Add(entry);
            Save(Prune(list, now));
        }
    }

    public void Remove(Guid id)
    {
        lock (_lock)
        {
            var list = Load();
            // Saves only when something matched, so an unknown id leaves the file untouched.
            if (list.RemoveAll(e => e.Id == id) > 0)
                Save(list);
        }
    }

    public void Update(DiagnosticsQueueEntry entry)
    {
        lock (_lock)
        {
            var list = Load();
            var i = list.FindIndex(e => e.Id == entry.Id);
            // An entry that was removed meanwhile is not added back by an update.
            if (i < 0) return;
            list[i] = entry;
            Save(list);
        }
    }

    public void RemoveAll()
    {
        lock (_lock)
        {
            try
            {
                File.Delete(_path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static List<DiagnosticsQueueEntry> Prune(List<DiagnosticsQueueEntry> list, DateTimeOffset now)
    {
        var kept = list.Where(e => now - e.CreatedAt <= MaxAge).ToList();
        // Entries are in insertion order, so with 25 recent entries Skip(5) keeps the 20 most
        // recently added. An entry with a future CreatedAt has a negative age and is kept.
        return kept.Count <= MaxEntries ? kept : kept.Skip(kept.Count - MaxEntries).ToList();
    }

    private List<DiagnosticsQueueEntry> Load()
    {
        try
        {
            // A file holding JSON null yields an empty list.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<DiagnosticsQueueEntry>>(File.ReadAllText(_path), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A malformed or unreadable file reads as empty, and the next Save overwrites it.
            return new();
        }
    }

    private void Save(List<DiagnosticsQueueEntry> list)
    {
        try
        {
            // An empty queue deletes the file instead of writing an empty array.
            if (list.Count == 0)
            {
                File.Delete(_path);
                return;
            }
            // Writing to a temporary file and then moving it over the old one means a failed write
            // leaves the previous queue intact.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
