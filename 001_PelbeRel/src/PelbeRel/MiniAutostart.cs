using Microsoft.Win32;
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
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    private static string ValueName => MiniPaths.ProfileId;

    /// <summary>True when the Run entry exists and Windows has not turned it off.</summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(RunKey);
                if (run?.GetValue(ValueName) is not string)
                    return false;
                using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
                return !AutostartPolicy.DisabledByWindows(approved?.GetValue(ValueName) as byte[]);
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
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (!enabled)
            {
                run.DeleteValue(ValueName, throwOnMissingValue: false);
                return;
            }

            run.SetValue(ValueName, AutostartPolicy.Command(Environment.ProcessPath!));
            // Turning it on here also lifts an earlier "off" set in Windows' startup list, or the
            // entry would stay dead and the menu would show it unchecked.
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
            approved?.DeleteValue(ValueName, throwOnMissingValue: false);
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
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
                run?.DeleteValue(ValueName, throwOnMissingValue: false);
            using (var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true))
                approved?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch
        {
            // An entry left behind only fails to start a removed program at the next sign-in.
        }
    }
}
