/*
 * Runs inside Velopack's before-uninstall hook: removes what Velopack does not own and would
 * leave behind: the device tokens in the Windows credential store, the sign-in autostart entry
 * and the toast registration. The user's data folder stays. Each step is tried on its own; the
 * outcome (counts and exception types, never a path or a secret) is appended to uninstall.log in
 * the data folder. Nothing here may throw into the hook.
 */
using Ralsavex.App.Notifications;
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;

namespace Ralsavex.App.Lifecycle;

/// <summary>Clean-up for Velopack's uninstall fast path.</summary>
public static class UninstallHook
{
    public static void Run()
    {
        var log = new List<string> { DateTime.UtcNow.ToString("O") + " uninstall " + AppConstants.Profile.Name };

        try
        {
            var serverUrl = UninstallCleanup.ReadStoredServerUrl(RalsavexPaths.SettingsPath);
            var removed = UninstallCleanup.WipeDeviceTokens(new WindowsCredentialApi(), AppConstants.Profile, serverUrl);
            log.Add("device tokens removed: " + removed.Count);
        }
        catch (Exception ex)
        {
            log.Add("device tokens: " + ex.GetType().Name);
        }

        try
        {
            WindowsAutostartService.Write(enabled: false);
            log.Add("autostart removed");
        }
        catch (Exception ex)
        {
            log.Add("autostart: " + ex.GetType().Name);
        }

        try
        {
            ToastAppRegistration.Uninstall();
        }
        catch (Exception ex)
        {
            log.Add("toast registration: " + ex.GetType().Name);
        }

        try
        {
            Directory.CreateDirectory(RalsavexPaths.AppDataDir);
            File.AppendAllLines(Path.Combine(RalsavexPaths.AppDataDir, "uninstall.log"), log);
        }
        catch (Exception)
        {
            // The log is only a record; the uninstall goes on without it.
        }
    }
}
