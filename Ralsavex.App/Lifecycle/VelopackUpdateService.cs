/*
 * The background side of Velopack-feed builds: half a minute after start and then hourly, while
 * automatic checks are on, it asks the feed and downloads a newer version, which the tray then
 * shows as staged. TryInstallDownloadedUpdateOnExit hands a staged version to Velopack's updater
 * when the user quits from the tray; otherwise the next start applies it.
 */
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Ralsavex.App.Lifecycle;

/// <summary>Фоновая проверка и загрузка обновлений Velopack.</summary>
public sealed class VelopackUpdateService : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

    private readonly ISettingsStore _settings;
    private readonly ILogger<VelopackUpdateService> _log;

    public VelopackUpdateService(ISettingsStore settings, ILogger<VelopackUpdateService> log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// After a tray Quit: lets Velopack's updater install the downloaded version once this process
    /// has exited, without starting the app again. Never throws.
    /// </summary>
    public static void TryInstallDownloadedUpdateOnExit()
    {
        if (UpdateFeedPolicy.CurrentWindowsFeed is not { } feed
            || GuardedUpdateManager.TryCreate(feed) is not { IsInstalled: true } manager)
        {
            return;
        }

        try
        {
            if (manager.UpdatePendingRestart is { } pending)
            {
                Log.Information("Installing the downloaded update {Version} after exit", pending.Version);
                manager.WaitExitThenApplyUpdates(pending, silent: true, restart: false);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Downloaded update not handed to the updater; it installs at the next start");
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (UpdateFeedPolicy.CurrentWindowsFeed is not { } feed)
        {
            return;
        }

        if (GuardedUpdateManager.TryCreate(feed) is not { } manager)
        {
            _log.LogWarning("Velopack UpdateManager init failed — auto-update disabled this run");
            return;
        }

        if (!manager.IsInstalled)
        {
            _log.LogInformation("Not a Velopack install — auto-update disabled");
            return;
        }

        VersionDisplay.StagedUpdate = manager.UpdatePendingRestart?.Version?.ToString();
        try
        {
            await Task.Delay(StartupDelay, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            if (_settings.Current.UpdateAutoCheck && await GuardedUpdateManager.Gate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                try
                {
                    var update = await manager.CheckForUpdatesAsync().WaitAsync(ct).ConfigureAwait(false);
                    var version = update?.TargetFullRelease.Version.ToString();
                    if (update is not null && UpdateFeedPolicy.ShouldDownload(version!, manager.UpdatePendingRestart?.Version?.ToString()))
                    {
                        _log.LogInformation("Update available: {Version} — downloading", version);
                        await manager.DownloadUpdatesAsync(update, null, ct).ConfigureAwait(false);
                        VersionDisplay.StagedUpdate = version;
                        _log.LogInformation("Update {Version} downloaded — installs on quit or at the next start", version);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Update check failed (will retry next interval)");
                }
                finally
                {
                    GuardedUpdateManager.Gate.Release();
                }
            }

            try
            {
                await Task.Delay(CheckInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
