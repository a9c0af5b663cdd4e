/*
 * The start-up side of UpdateCrashLoopGuard for own-server builds, run by Program before the host
 * exists. RunAtStartup counts this start of a freshly installed version; when the version keeps
 * failing to start, it re-checks the kept installer of the version it came from and starts it.
 * WatchForCleanExit then follows this run: a minute of running makes the version healthy, and an
 * exit that MarkUnclean did not flag resets the count of unhealthy starts.
 */
using Ralsavex.Core.Updates;
using Serilog;

namespace Ralsavex.App.Lifecycle;

/// <summary>Защита от цикла падений после обновления со своего сервера.</summary>
public static class OwnServerCrashLoopGuard
{
    private static int _unclean;
    private static Timer? _healthy;

    /// <summary>
    /// Counts this start and, when the running version is in a crash loop, starts the kept
    /// installer of the previous one. True when that installer runs and this start must end.
    /// </summary>
    /// <param name="store">The persisted guard state.</param>
    /// <param name="currentVersion">The running version.</param>
    /// <param name="openKeptInstaller">Opens (path, version) checked, or returns null when damaged.</param>
    /// <param name="startInstaller">Starts the installer at a path; true when it runs.</param>
    public static bool RunAtStartup(
        UpdateGuardStore store,
        string currentVersion,
        Func<string, string, FileStream?> openKeptInstaller,
        Func<string, bool> startInstaller)
    {
        UpdateGuardState tracked;
        UpdateGuardState afterLaunch;
        CrashLoopDecision decision;
        try
        {
            tracked = store.Load();
            (afterLaunch, decision) = UpdateCrashLoopGuard.OnLaunch(tracked, currentVersion);
            store.Update(_ => afterLaunch);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update crash-loop guard unavailable this start");
            return false;
        }

        if (decision != CrashLoopDecision.Rollback)
        {
            return false;
        }

        if (tracked.RollbackVersion is not { } target || tracked.RollbackInstaller is not { } installer)
        {
            Log.Error("Version {Version} keeps failing to start, but no installer of the previous version is kept", currentVersion);
            return false;
        }

        Log.Warning("Version {Version} failed to start {Count} times — rolling back to {Target}",
            currentVersion, UpdateCrashLoopGuard.UnhealthyLaunchesBeforeRollback, target);
        return UpdateCrashLoopGuard.AttemptRollback(store, afterLaunch, () =>
        {
            // The checked handle stays open until the installer has started.
            using var held = openKeptInstaller(installer, target);
            if (held is null)
            {
                Log.Error("The kept installer of {Target} is missing or damaged; no rollback", target);
                return false;
            }

            store.Update(state => UpdateCrashLoopGuard.OnRollbackStarted(state, currentVersion, target));
            return startInstaller(installer);
        });
    }

    /// <summary>Starts a kept installer at start-up: silently with the relaunch watcher, else visibly.</summary>
    public static bool StartInstaller(string installerPath)
    {
        try
        {
            return ProcessUpdateInstallerLauncher.StartSetup(installerPath, allowPrompting: true, mayStart: null, log: null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The rollback installer could not be started");
            return false;
        }
    }

    /// <summary>
    /// Follows this run of <paramref name="currentVersion"/>: after
    /// <see cref="UpdateCrashLoopGuard.HealthyAfter"/> it counts as healthy, and a process exit
    /// not flagged by <see cref="MarkUnclean"/> counts as a clean end.
    /// </summary>
    public static void WatchForCleanExit(UpdateGuardStore store, string currentVersion)
    {
        _healthy = new Timer(
            _ => Change(store, state => UpdateCrashLoopGuard.OnHealthy(state, currentVersion)),
            null, UpdateCrashLoopGuard.HealthyAfter, Timeout.InfiniteTimeSpan);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            _healthy?.Dispose();
            if (Volatile.Read(ref _unclean) == 0)
            {
                Change(store, state => UpdateCrashLoopGuard.OnCleanExit(state, currentVersion));
            }
        };
    }

    /// <summary>This run ends with a failure (a nonzero exit code or an escaped exception).</summary>
    public static void MarkUnclean() => Interlocked.Exchange(ref _unclean, 1);

    private static void Change(UpdateGuardStore store, Func<UpdateGuardState, UpdateGuardState> change)
    {
        try
        {
            store.Update(change);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update crash-loop guard state not saved");
        }
    }
}
