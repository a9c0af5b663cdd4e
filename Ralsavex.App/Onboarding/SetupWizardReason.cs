/*
 * Why the setup wizard is opened. The main window picks its page title from it. FirstRun,
 * Reconnect and Renew are other names callers use: FirstRun for FirstLaunch, Reconnect and Renew
 * for a paired device pairing again (ManualReconnect).
 */
namespace Ralsavex.App.Onboarding;

/// <summary>Почему открыт мастер настройки.</summary>
public enum SetupWizardReason
{
    /// <summary>The device has never been paired.</summary>
    FirstLaunch,
    /// <summary>No device token is stored for the current server.</summary>
    MissingToken,
    /// <summary>The server no longer accepts this device's token.</summary>
    Unauthorized,
    /// <summary>The user asked to pair again from Settings or the tray.</summary>
    ManualReconnect,

    FirstRun = FirstLaunch,
    Reconnect = ManualReconnect,
    Renew = ManualReconnect,
}
