/*
 * Runs a background loop that checks for a newer release and downloads it, but only for a
 * Velopack-installed copy that has an update feed. A missing feed, a failed UpdateManager
 * construction or a copy that is not installed ends ExecuteAsync before any check, which stops
 * only this service. The first check comes 30 seconds after start, then one each hour, and each
 * download is left for the next start to install. A failed check is logged and tried again on the
 * next interval.
 */
using Ralsavex.Core.App;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Velopack;

namespace PelbeRel;

public sealed class MiniUpdateService : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

    private readonly ILogger<MiniUpdateService> _log;

    public MiniUpdateService(ILogger<MiniUpdateService> log)
    {
        _log = log;
    }

    /// <summary>
    /// Reports whether Mini runs from a Velopack install; any failure to create
    /// the update manager counts as not installed.
    /// </summary>
    public static bool IsVelopackInstalled()
    {
        const string compiledMiniWindowsFeed = "https://updates.example/mini/win/";
        var source = compiledMiniWindowsFeed.Length > 0
            ? compiledMiniWindowsFeed
            : AppContext.BaseDirectory;
        try
        {
            return new UpdateManager(source).IsInstalled;
        }
        catch
        {
            return false; // missing path → not a Velopack install
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var miniFeed = UpdateFeedPolicy.CurrentMiniWindowsFeed;
        if (miniFeed is null)
        {
            _log.LogInformation("Contour build — no update feed, auto-update disabled");
            return;
        }
        UpdateManager mgr;
        try
        {
            mgr = new UpdateManager(miniFeed);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Velopack UpdateManager init failed — auto-update disabled this run");
            return;
        }
        if (!mgr.IsInstalled)
        {
            _log.LogInformation("Not a Velopack install — auto-update disabled");
            return;
        }

        try
        {
            // Cancellation during the initial delay ends the service without any check.
            await Task.Delay(StartupDelay, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // WaitAsync lets cancellation abandon a check that takes no token of its own.
                var update = await mgr.CheckForUpdatesAsync().WaitAsync(ct).ConfigureAwait(false);
                if (update is not null)
                {
                    // UpdateFeedPolicy decides, given the target version and the version already
                    // pending restart, or null when none is pending.
                    if (UpdateFeedPolicy.ShouldDownload(
                            update.TargetFullRelease.Version.ToString(),
                            mgr.UpdatePendingRestart?.Version?.ToString()))
                    {
                        var ver = update.TargetFullRelease.Version;
                        _log.LogInformation("Update available: {Version} — downloading", ver);

                        await mgr.DownloadUpdatesAsync(update, null, ct).ConfigureAwait(false);

                        _log.LogInformation(
                            "Update {Version} downloaded — installs at the next start of Mini", ver);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this service's token ends the loop. Any other cancellation
                // falls to the general catch and is retried.
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Update check failed (will retry next interval)");
            }

            try
            {
                // After a success or a failure alike, the next check waits the full hour.
                await Task.Delay(CheckInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
