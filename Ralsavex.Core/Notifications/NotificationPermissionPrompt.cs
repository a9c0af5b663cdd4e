/*
 * Holds the fixed texts of the notification-permission explanation and a side-effect-free decision
 * on whether to show it. All five conditions must hold. A null shownForVersion never equals the
 * current version, so a first run with toasts off qualifies. Example: off, not blocked by policy,
 * setup done, not recording, current "2.1" and stored "2.0" gives true. Once "2.1" is stored the
 * result is false until the version string changes. The comparison is ordinal, so any difference
 * in case or spacing counts as a new version.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// First-launch explanation that Ralsavex toasts are off at the OS level, with the exact
/// Windows settings path. One-shot per app version (shownForVersion), suppressed under policy
/// and never shown mid-recording.
/// </summary>
public static class NotificationPermissionPrompt
{
    public const string Title = "Включите уведомления для Ralsavex";

    public const string Message =
        "Откройте Параметры → Система → Уведомления (в Windows 10 — «Уведомления и действия»). "
        + "Включите уведомления Windows и разрешите их для Ralsavex.";

    public const string OpenSettingsButton = "Открыть настройки";

    public const string SkipButton = "Пропустить";

    /// <param name="notificationsDisabled">Effective OS toast state is off.</param>
    /// <param name="blockedByPolicy">Off by policy — unfixable here; never explain.</param>
    /// <param name="setupDone">The user has finished first-run setup.</param>
    /// <param name="recording">A recording is in progress right now.</param>
    /// <param name="currentVersion">This build's version.</param>
    /// <param name="shownForVersion">Stored: the version the explanation was last shown for.</param>
    public static bool ShouldShow(
        bool notificationsDisabled,
        bool blockedByPolicy,
        bool setupDone,
        bool recording,
        string currentVersion,
        string? shownForVersion) =>
        notificationsDisabled
        && !blockedByPolicy
        && setupDone
        && !recording
        && !string.Equals(currentVersion, shownForVersion, StringComparison.Ordinal);
}
