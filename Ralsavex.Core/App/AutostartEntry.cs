/*
 * The sign-in start entry of one build: a value under HKCU\...\Run holding the autostart command
 * of the running executable, and Windows' own "off" for it under StartupApproved (Task Manager's
 * startup list). The full app and Mini each keep theirs under their own value name.
 */
using Microsoft.Win32;

namespace Ralsavex.Core.App;

/// <summary>Запись автозапуска одной сборки в реестре пользователя.</summary>
public static class AutostartEntry
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>Whether the Run value exists, and whether Windows has turned it off.</summary>
    public static AutostartStatus Read(string valueName)
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        var enabled = run?.GetValue(valueName) is string;
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
        return new AutostartStatus(enabled, enabled && AutostartPolicy.DisabledByWindows(approved?.GetValue(valueName) as byte[]));
    }

    /// <summary>Writes the autostart command of the running executable, or removes the value.</summary>
    public static void Write(string valueName, bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            var executable = Environment.ProcessPath ?? throw new InvalidOperationException("The app's own path is unknown.");
            run.SetValue(valueName, AutostartPolicy.Command(executable));
        }
        else
        {
            run.DeleteValue(valueName, throwOnMissingValue: false);
        }
    }

    /// <summary>
    /// Lifts Windows' own "off" for the value; done only when the user turns autostart on in the
    /// program, or the entry would stay dead.
    /// </summary>
    public static void ClearWindowsOff(string valueName)
    {
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
        approved?.DeleteValue(valueName, throwOnMissingValue: false);
    }
}
