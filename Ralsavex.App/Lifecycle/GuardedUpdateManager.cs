/*
 * Velopack's UpdateManager behind a guard: creating it or asking it anything can fail on a copy
 * that is not installed, and that must never stop the app. RunAtStartup runs once the single
 * instance is won: a downloaded update still waiting is applied then, before anything opens, and
 * the new version is started in place of this run. An update that did not take at the last start
 * is not tried again, so a broken package cannot turn every start into an apply. Gate keeps the
 * settings check and the background service from checking or downloading at the same time.
 */
using System.Threading;
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;
using Serilog;
using Velopack;

namespace Ralsavex.App.Lifecycle;

/// <summary>Обновления Velopack с защитой от сбоев.</summary>
public static class GuardedUpdateManager
{
    /// <summary>One check or download at a time; callers try it with a zero timeout.</summary>
    internal static SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>
    /// The manager for <paramref name="feed"/> (the install folder when there is no feed, which is
    /// enough to read the installed version), or null when it cannot be created.
    /// </summary>
    internal static UpdateManager? TryCreate(string? feed)
    {
        try
        {
            return new UpdateManager(feed ?? AppContext.BaseDirectory);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Applies a downloaded update before this start goes on; true when Velopack took over the
    /// start (it restarts the app in the new version) and this run must end.
    /// </summary>
    public static bool RunAtStartup()
    {
        if (UpdateFeedPolicy.CurrentWindowsFeed is not { } feed || TryCreate(feed) is not { IsInstalled: true } manager)
        {
            return false;
        }

        try
        {
            if (manager.UpdatePendingRestart is not { } pending)
            {
                return false;
            }

            var version = pending.Version.ToString();
            var attempted = Path.Combine(RalsavexPaths.AppDataDir, "velopack-apply-attempt.txt");
            if (File.Exists(attempted) && File.ReadAllText(attempted).Trim() == version)
            {
                Log.Warning("Downloaded update {Version} did not take at the last start — starting this version", version);
                return false;
            }

            Directory.CreateDirectory(RalsavexPaths.AppDataDir);
            File.WriteAllText(attempted, version);
            Log.Information("Applying the downloaded update {Version} before start", version);
            manager.ApplyUpdatesAndRestart(pending, Environment.GetCommandLineArgs().Skip(1).ToArray());
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Downloaded update not applied at start");
            return false;
        }
    }
}
