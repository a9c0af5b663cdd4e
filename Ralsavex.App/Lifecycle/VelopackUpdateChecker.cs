/*
 * The running version and the «Check for updates» button of builds that update through the
 * Velopack feed. A check asks the feed, downloads a newer version into Velopack's packages folder
 * and shows it as staged; it is installed when the user quits from the tray or at the next start.
 * The running version is Velopack's installed version, or the assembly's when this copy is not
 * installed; own-server builds read it from here too.
 */
using Ralsavex.Core;
using Ralsavex.Core.App;
using Ralsavex.Core.Errors;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ralsavex.App.Lifecycle;

/// <summary>Проверка обновлений по ленте Velopack.</summary>
public sealed class VelopackUpdateChecker : IUpdateChecker
{
    /// <summary>The running version does not change during a run: read once.</summary>
    private static readonly Lazy<string> Running = new(ReadRunningVersion);

    private readonly ILogger _log;

    public VelopackUpdateChecker(ILogger<VelopackUpdateChecker>? log = null)
    {
        _log = log ?? NullLogger<VelopackUpdateChecker>.Instance;
    }

    public string CurrentVersion => Running.Value;

    public async Task<UpdateCheckResult> CheckAndStageAsync(CancellationToken ct = default)
    {
        if (UpdateFeedPolicy.CurrentWindowsFeed is not { } feed)
        {
            return new UpdateCheckResult(UpdateCheckOutcome.Failed, null, "эта сборка обновляется только переустановкой");
        }

        if (GuardedUpdateManager.TryCreate(feed) is not { IsInstalled: true } manager)
        {
            return new UpdateCheckResult(UpdateCheckOutcome.Failed, null, "Ralsavex запущен не из установленной копии");
        }

        if (!await GuardedUpdateManager.Gate.WaitAsync(0, ct).ConfigureAwait(true))
        {
            return new UpdateCheckResult(UpdateCheckOutcome.InProgress);
        }

        try
        {
            var update = await manager.CheckForUpdatesAsync().WaitAsync(ct).ConfigureAwait(true);
            if (update is null)
            {
                return new UpdateCheckResult(UpdateCheckOutcome.UpToDate, CurrentVersion);
            }

            var version = update.TargetFullRelease.Version.ToString();
            if (UpdateFeedPolicy.ShouldDownload(version, manager.UpdatePendingRestart?.Version?.ToString()))
            {
                await manager.DownloadUpdatesAsync(update, null, ct).ConfigureAwait(true);
                _log.LogInformation("Update {Version} downloaded — installs on quit or at the next start", version);
            }

            VersionDisplay.StagedUpdate = version;
            return new UpdateCheckResult(UpdateCheckOutcome.ReadyToInstall, version, null, false,
                update.TargetFullRelease.NotesMarkdown);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Update check failed");
            return new UpdateCheckResult(UpdateCheckOutcome.Failed, null, UserFacing.Describe(ex));
        }
        finally
        {
            GuardedUpdateManager.Gate.Release();
        }
    }

    private static string ReadRunningVersion()
    {
        try
        {
            if (GuardedUpdateManager.TryCreate(UpdateFeedPolicy.CurrentWindowsFeed)?.CurrentVersion is { } installed)
            {
                return installed.ToString();
            }
        }
        catch (Exception)
        {
            // Not installed: the assembly's version below.
        }

        return RalsavexVersion.AppVersion;
    }
}
