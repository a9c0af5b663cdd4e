/*
 * A dictation that goes on where the previous one stopped: text typed into the same window shortly
 * after the last insert, or a later chunk of one session, is joined with a space so the words do
 * not run together. DictationInsertMemory remembers when text last went into each window.
 */
using System.Collections.Concurrent;

namespace Ralsavex.Core.Dictation;

/// <summary>Joining a dictation onto the text before it.</summary>
public static class DictationFollowUp
{
    /// <summary>How long after an insert a new insert into the same window continues it.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Whether the text continues the last insert into the same window: it went in less than
    /// <see cref="Window"/> ago and the user did not move the caret there by hand since.
    /// </summary>
    public static bool Applies(bool manuallyFocused, DateTime? lastInsertUtc, DateTime nowUtc) =>
        !manuallyFocused && lastInsertUtc is { } last && nowUtc - last >= TimeSpan.Zero && nowUtc - last <= Window;

    /// <summary>The text to add: with a leading space when it continues other text.</summary>
    public static string Join(string text, bool continuation) =>
        continuation && text.Length > 0 && !char.IsWhiteSpace(text[0]) ? " " + text : text;
}

/// <summary>When text was last inserted into each window.</summary>
public sealed class DictationInsertMemory
{
    private readonly ConcurrentDictionary<long, DateTime> _lastInsert = new();

    public void Remember(long window, DateTime nowUtc)
    {
        // Unknown windows (0) and recovered clips (-1) are never continued.
        if (window <= 0) return;
        _lastInsert[window] = nowUtc;
    }

    /// <summary>The moment of the last insert into the window; null when there was none.</summary>
    public DateTime? LastInsertInto(long window) =>
        window > 0 && _lastInsert.TryGetValue(window, out var at) ? at : null;
}
