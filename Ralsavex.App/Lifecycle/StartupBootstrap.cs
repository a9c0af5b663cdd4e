/*
 * The first steps of Program.Main, before the mutex, the logger or the host exist. Two launches
 * end here: the relaunch watcher that SilentSetupRunner starts from a copy of this program outside
 * the install folder ("--ralsavex-watcher-probe", "--ralsavex-watch-installer"), and a launch that
 * must first wait for the Setup that started it ("--after-installer"). Run invokes the rest of
 * Main and turns a failure that escaped it (a damaged install, a missing Windows user) into a
 * native message box and exit code 1.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Updates;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// Command-line entries handled before anything else opens, and the guarded call of the rest of
/// Main.
/// </summary>
public static class StartupBootstrap
{
    /// <summary>The probe SilentSetupRunner sends a prepared watcher; it must answer 0 at once.</summary>
    internal const string WatcherProbeArg = "--ralsavex-watcher-probe";

    /// <summary>
    /// The watcher's work: <c>--ralsavex-watch-installer {pid:ticks} "{rootDir}" "{exe name}"</c>.
    /// </summary>
    internal const string WatchInstallerArg = "--ralsavex-watch-installer";

    /// <summary>How long a Setup is waited for before the app starts anyway.</summary>
    private static readonly TimeSpan InstallerWait = TimeSpan.FromMinutes(10);

    /// <summary>
    /// True when this launch was one of the early entries; <paramref name="exitCode"/> is then
    /// the process exit code.
    /// </summary>
    public static bool TryHandle(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0)
        {
            return false;
        }

        if (string.Equals(args[0], WatcherProbeArg, StringComparison.OrdinalIgnoreCase))
        {
            // The copy started, its runtime loaded and it reached this line: it can watch.
            return true;
        }

        if (string.Equals(args[0], WatchInstallerArg, StringComparison.OrdinalIgnoreCase))
        {
            exitCode = WatchInstaller(args);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Invokes the rest of Main. Whatever escapes it never reached Main's own failure dialogs, so
    /// it is shown here through the plain Windows message box, which needs no WPF.
    /// </summary>
    public static int Run(Func<int> main)
    {
        try
        {
            return main();
        }
        catch (Exception ex)
        {
            string text;
            try
            {
                text = StartupFailureText.Describe(ex, RalsavexPaths.LogDirectory);
            }
            catch (Exception)
            {
                text = "Установка Ralsavex повреждена (" + ex.GetType().Name + "). Переустановите Ralsavex.";
            }

            try
            {
                MessageBoxW(IntPtr.Zero, text, StartupFailureText.Title, MbOk | MbIconError);
            }
            catch (Exception)
            {
                // No way left to tell the user; the exit code still says it failed.
            }

            return 1;
        }
    }

    /// <summary>
    /// Strips the after-installer marker and, when the Setup it names is still running, waits for
    /// it to end, so this launch does not run against files the installer is still writing.
    /// </summary>
    public static string[] WaitForLegacyInstaller(string[] args)
    {
        var (setup, remaining) = SilentSetupRunner.TakeAfterInstaller(args);
        if (setup is not null)
        {
            WaitForInstaller(setup, InstallerWait);
        }

        return remaining;
    }

    /// <summary>
    /// Prepares this program as the relaunch watcher: its top-level files (the runtime and the
    /// assemblies the early entries load) are copied into <paramref name="helperDir"/>, outside
    /// the install folder Setup replaces. Returns the copy's path, or null when the running
    /// program cannot be copied and Update.exe must watch instead.
    /// </summary>
    internal static string? PrepareWatcher(string processPath, string helperDir)
    {
        var sourceDir = Path.GetDirectoryName(processPath);
        if (string.IsNullOrEmpty(sourceDir) || !File.Exists(processPath))
        {
            return null;
        }

        Directory.CreateDirectory(helperDir);
        // Subfolders (models, localized resources) are not needed by the watcher entries.
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            File.Copy(file, Path.Combine(helperDir, Path.GetFileName(file)), overwrite: true);
        }

        return Path.Combine(helperDir, Path.GetFileName(processPath));
    }

    /// <summary>
    /// The watcher: waits for the Setup it was shown, then starts the freshly installed program
    /// from the install root's "current" folder.
    /// </summary>
    private static int WatchInstaller(string[] args)
    {
        if (args.Length != 4 || InstallerRef.Parse(args[1]) is not { } setup)
        {
            return 2;
        }

        var exe = Path.Combine(args[2], "current", Path.GetFileName(args[3]));
        WaitForInstaller(setup, InstallerWait);
        if (!File.Exists(exe))
        {
            // Setup did not leave the program in place: nothing to start.
            return 3;
        }

        try
        {
            var start = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
            };
            start.ArgumentList.Add(SilentSetupRunner.AfterInstallerArg);
            start.ArgumentList.Add(setup.ToString());
            using (Process.Start(start))
            {
            }

            return 0;
        }
        catch (Exception)
        {
            return 4;
        }
    }

    /// <summary>
    /// Waits for the Setup process, found by pid and confirmed by its start time: a process that
    /// took over the pid in the meantime is not waited for. True when no such Setup runs any more.
    /// </summary>
    private static bool WaitForInstaller(InstallerRef setup, TimeSpan wait)
    {
        try
        {
            using var process = Process.GetProcessById(setup.Pid);
            if (!setup.Matches(process.StartTime.ToUniversalTime()))
            {
                return true;
            }

            return process.WaitForExit(wait);
        }
        catch (ArgumentException)
        {
            // The Setup has already exited.
            return true;
        }
        catch (InvalidOperationException)
        {
            // It exited between the lookup and the read.
            return true;
        }
        catch (Win32Exception)
        {
            // Its start time cannot be read, so it cannot be told apart from another process.
            return false;
        }
    }

    private const uint MbOk = 0x00000000;
    private const uint MbIconError = 0x00000010;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
