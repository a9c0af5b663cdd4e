/*
 * Reads and writes the notification state as a single JSON file. Loading falls back to an empty
 * state when the file is absent, holds null, or fails to read or parse. Saving replaces the file
 * through a temporary sibling.
 */
using System.Text.Json;

namespace Ralsavex.Core.Notifications;

/// <summary>JSON file store. Missing or corrupt file ⇒ empty state (never crash startup).</summary>
public sealed class JsonNotificationStateStore(string path) : INotificationStateStore
{
    public NotificationState Load()
    {
        try
        {
            if (!File.Exists(path)) return new NotificationState();
            // A JSON null yields a null document, and a property set to null yields a null map,
            // which is replaced by an empty one below.
            var doc = JsonSerializer.Deserialize<NotificationState>(File.ReadAllText(path));
            if (doc is null) return new NotificationState();
            // Re-home into ordinal comparers: deserialized dictionaries do not carry them.
            return new NotificationState
            {
                TopicShownAt = new Dictionary<string, DateTimeOffset>(doc.TopicShownAt ?? new Dictionary<string, DateTimeOffset>(), StringComparer.Ordinal),
                CauseShownAt = new Dictionary<string, DateTimeOffset>(doc.CauseShownAt ?? new Dictionary<string, DateTimeOffset>(), StringComparer.Ordinal),
                SnoozedUntil = new Dictionary<string, DateTimeOffset>(doc.SnoozedUntil ?? new Dictionary<string, DateTimeOffset>(), StringComparer.Ordinal),
            };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, access and JSON errors are absorbed here; any other exception still
            // propagates.
            return new NotificationState();
        }
    }

    public void Save(NotificationState state)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state));
        // The full content goes to the .tmp file before the move, so a write that fails leaves the
        // previous file intact. Errors in Save are not caught.
        File.Move(tmp, path, overwrite: true);
    }
}
