/*
 * The recent dictations, kept in memory only: the tray lists them and copies one back on a click.
 * Newest first, at most Capacity entries. Turning history off forgets every entry at once; while
 * it is off nothing is added. Every change raises Changed, outside the lock.
 */
namespace Ralsavex.Core.Dictation;

/// <summary>The recent dictation results, newest first.</summary>
public sealed class DictationHistory
{
    /// <summary>How many entries are kept.</summary>
    public const int Capacity = 10;

    /// <summary>Length of a menu preview before it is cut with an ellipsis.</summary>
    public const int PreviewLength = 60;

    private readonly object _lock = new();
    private readonly List<string> _entries = new();
    private bool _enabled = true;

    public event EventHandler? Changed;

    /// <summary>Turns history on or off; off forgets what is kept.</summary>
    public void SetEnabled(bool enabled)
    {
        bool cleared;
        lock (_lock)
        {
            _enabled = enabled;
            cleared = !enabled && _entries.Count > 0;
            if (cleared) _entries.Clear();
        }
        if (cleared) RaiseChanged();
    }

    /// <summary>Adds a result; false when history is off or the text is empty.</summary>
    public bool TryAdd(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        lock (_lock)
        {
            if (!_enabled) return false;
            _entries.Insert(0, text);
            if (_entries.Count > Capacity) _entries.RemoveRange(Capacity, _entries.Count - Capacity);
        }
        RaiseChanged();
        return true;
    }

    /// <summary>The entries, newest first.</summary>
    public IReadOnlyList<string> Snapshot()
    {
        lock (_lock) return _entries.ToArray();
    }

    /// <summary>One line of at most <see cref="PreviewLength"/> characters for a menu item.</summary>
    public static string Preview(string text)
    {
        var line = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return line.Length <= PreviewLength ? line : line[..(PreviewLength - 1)].TrimEnd() + "…";
    }

    private void RaiseChanged()
    {
        try { Changed?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Dictation history: a Changed subscriber threw"); }
    }
}
