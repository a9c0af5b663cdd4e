/*
 * Holds three timestamp maps, keyed by topic or cause, that throttling and snoozing consult. Keys
 * compare ordinally (case-sensitive), and Prune trims the maps by age.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// Persisted across relaunches so the anti-nag timers default to "since the last time the
/// problem was actually shown".
/// </summary>
public sealed class NotificationState
{
    /// <summary>Topic collapse key (e.g. "recording") → when a toast for it was last delivered.</summary>
    public Dictionary<string, DateTimeOffset> TopicShownAt { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Cause key (e.g. "permissions:microphone") → when a same-cause toast was last shown.</summary>
    public Dictionary<string, DateTimeOffset> CauseShownAt { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Cause key (e.g. "permissions:microphone") → snoozed until.</summary>
    public Dictionary<string, DateTimeOffset> SnoozedUntil { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Drop bookkeeping old enough that no throttle window can still consult it.</summary>
    public void Prune(DateTimeOffset now, TimeSpan keep)
    {
        // Shown-at entries go once their age reaches keep: with keep at 7 days, an entry stamped
        // exactly 7 days before now is removed. ToList snapshots the keys first, because removing
        // from a dictionary while enumerating it throws.
        foreach (var dictionary in new[] { TopicShownAt, CauseShownAt })
            foreach (var key in dictionary.Where(kv => now - kv.Value >= keep).Select(kv => kv.Key).ToList())
                dictionary.Remove(key);
        // Snoozes are removed once their end is at or before now, regardless of keep.
        foreach (var key in SnoozedUntil.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
            SnoozedUntil.Remove(key);
    }
}
