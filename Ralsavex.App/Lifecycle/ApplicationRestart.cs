/*
 * Decides at each launch whether Windows should relaunch this process after a crash or hang. The
 * saved crash-restart history goes through CrashRestartPolicy and the updated history is written
 * back. Only when the policy allows it is the restart registered, with the crash-restart flag as
 * its command line. Any failure is logged and the run continues unregistered.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;
using Serilog;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// Registers the app with Windows so it is started again after a crash or a hang, but not after a reboot or a
/// patch install. A crash-restart history caps how often that happens, so a crash loop does not keep relaunching it.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ApplicationRestart
{
    /// <summary>Do not restart when the process was terminated for an update being installed.</summary>
    private const int RestartNoPatch = 0x4;

    /// <summary>Do not restart when the process was terminated for a system reboot.</summary>
    private const int RestartNoReboot = 0x8;

    /// <param name="restartedAfterCrash">
    /// This process was started again by Windows for a registration made earlier — after a crash or a hang.
    /// </param>
    public static void RegisterForThisRun(bool restartedAfterCrash)
    {
        try
        {
            if (restartedAfterCrash)
                Log.Warning("Started again by Windows after a crash or a hang");

            var path = Path.Combine(RalsavexPaths.AppDataDir, "crash-restarts.json");
            var store = new CrashRestartStore(path);
            var now = DateTimeOffset.UtcNow;
            // The policy receives the stored history, whether this launch was itself a crash
            // restart, and the current UTC time. It returns the new history and whether to
            // register.
            var decision = CrashRestartPolicy.OnLaunch(store.Load(), restartedAfterCrash, now);
            // Saving before the register check keeps the history current even on a refused run, so
            // the next launch counts this one too.
            store.Save(decision.History);
            if (!decision.Register)
            {
                Log.Error("Crashed {Count} times within {Minutes} min — this run will not be restarted by Windows",
                    decision.History.Count, CrashRestartPolicy.Window.TotalMinutes);
                return;
            }

            // The relaunched process receives this argument, which lets it pass
            // restartedAfterCrash as true. The flags rule out restarts caused by patch installs
            // and reboots.
            var hr = RegisterApplicationRestart("--ralsavex-restarted-after-crash", RestartNoPatch | RestartNoReboot);
            // A nonzero HRESULT is only logged, and the run goes on without the automatic restart.
            if (hr != 0) Log.Warning("RegisterApplicationRestart failed: 0x{Hr:X8}", hr);
        }
        catch (Exception ex)
        {
            // A missing registration only costs the automatic restart after a crash.
            Log.Warning(ex, "Restart after a crash not registered");
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string pwzCommandline, int dwFlags);
}
