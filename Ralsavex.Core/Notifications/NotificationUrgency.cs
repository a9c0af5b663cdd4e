/*
 * How urgently a toast must reach the user, as the notification center reads it.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>Delivery urgency of a toast.</summary>
public enum NotificationUrgency
{
    /// <summary>Held during startup, batches, calls and recordings; throttled and snoozable.</summary>
    Normal,

    /// <summary>Skips every hold but is still snoozed and throttled.</summary>
    Timely,

    /// <summary>Goes straight to the platform; only throttled (recording-stopped toasts not even that).</summary>
    Immediate,
}
