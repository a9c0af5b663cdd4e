using Ralsavex.Core.App;
using Serilog;

namespace PelbeRel;

/// <summary>
/// Starting Mini when the user signs in: a value under HKCU\…\Run named after the profile, so each
/// build keeps its own entry. The command and the "turned off by Windows" rule come from
/// <see cref="AutostartPolicy"/>.
/// </summary>
internal static class MiniAutostart
{
    private static string ValueName => MiniPaths.ProfileId;

    /// <summary>True when the Run entry exists and Windows has not turned it off.</summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                var status = AutostartEntry.Read(ValueName);
                return status.Enabled && !status.DisabledByWindows;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Mini autostart state could not be read");
                return false;
            }
        }
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            AutostartEntry.Write(ValueName, enabled);
            // Turning it on here also lifts an earlier "off" set in Windows' startup list, or the
            // entry would stay dead and the menu would show it unchecked.
            if (enabled)
                AutostartEntry.ClearWindowsOff(ValueName);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Mini autostart could not be changed to {Enabled}", enabled);
        }
    }

    /// <summary>
    /// Runs in the Velopack uninstall hook: failures are swallowed, the uninstall must go on.
    /// </summary>
    public static void RemoveForUninstall()
    {
        try
        {
            AutostartEntry.Write(ValueName, enabled: false);
            AutostartEntry.ClearWindowsOff(ValueName);
        }
        catch
        {
            // An entry left behind only fails to start a removed program at the next sign-in.
        }
    }
}
