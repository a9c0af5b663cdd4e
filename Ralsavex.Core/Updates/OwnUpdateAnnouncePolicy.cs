using System.Globalization;

namespace Ralsavex.Core.Updates;

/// <summary>When a new own-server update should be announced automatically,
/// plus the cause strings of its toasts.</summary>
public static class OwnUpdateAnnouncePolicy
{
    /// <summary>Interval between reminders of a mandatory offer.</summary>
    public static readonly TimeSpan MandatoryReminderInterval = TimeSpan.FromHours(1);

    /// <summary>Slack that lets a slightly early tick still announce; the
    /// next tick an hour later is nowhere near it.</summary>
    public static readonly TimeSpan ReminderSlack = TimeSpan.FromMinutes(5);

    /// <summary>Identity of an offer version. Mandatory is part of it: the same
    /// version may first arrive as optional, then get escalated — that must not
    /// look like "already announced" or the next calm reminder would never come.</summary>
    public static string Key(OwnUpdateDecision d) =>
        d.Version + (d.Mandatory ? ":mandatory" : "");

    /// <summary>Pure: an offer is due for the toast when it is new (a version we
    /// have not announced, OR one we announced as optional but the server now
    /// marks mandatory), or — for a mandatory offer — when at least the reminder
    /// interval has passed since the last announcement. A deferral covers only
    /// the affected version.</summary>
    public static bool IsDue(
        OwnUpdateDecision offer,
        string? lastKey,
        DateTimeOffset? lastAt,
        DateTimeOffset now,
        string? declinedVersion) =>
        offer.Status == OwnUpdateStatus.Available
        && offer.Version is not null
        && !(!offer.Mandatory && declinedVersion is not null
             && OwnServerUpdatePolicy.CompareVersions(declinedVersion, offer.Version) == 0)
        && (Key(offer) != lastKey
            || (offer.Mandatory && lastAt is { } lastShown && now - lastShown >= MandatoryReminderInterval - ReminderSlack));

    /// <summary>Cause of the availability toast; a mandatory offer gets the
    /// current minute appended, so each reminder is its own cause.</summary>
    public static string Cause(OwnUpdateDecision d, DateTimeOffset now) =>
        $"update:available:{d.Version}" + (d.Mandatory
            ? $":mandatory:{now.UtcDateTime.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture)}"
            : "");
}
