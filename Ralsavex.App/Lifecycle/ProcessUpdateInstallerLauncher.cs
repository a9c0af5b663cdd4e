/*
 * Starts a verified own-server installer and closes the app for it. The update maintenance gate is
 * claimed first, so no dictation clip or model download is cut off, and a recording or its
 * processing refuses the start (RecordingInProgressException). SilentSetupRunner then runs the
 * Velopack Setup silently with a relaunch watcher outside the install folder, so the new version
 * comes back up by itself. Where that cannot work, an install the user agreed to falls back to the
 * visible Setup; a quiet install does not, because nobody may be at the screen. Once the Setup
 * runs, the gate stays held and the host is stopped with its own shutdown reason.
 */
using System.Diagnostics;
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ralsavex.App.Lifecycle;

/// <summary>Who asked for the install, and in which direction.</summary>
public enum InstallerLaunchKind
{
    /// <summary>The user confirmed the update in the «Check for updates» dialog.</summary>
    OwnServer,

    /// <summary>The user agreed earlier (tray, toast, or during a recording).</summary>
    Consented,

    /// <summary>The user chose to go back to an earlier version.</summary>
    ConsentedRollback,

    /// <summary>Installed by itself in a quiet window.</summary>
    Quiet,

    /// <summary>A withdrawn version rolled back by itself in a quiet window.</summary>
    QuietRollback,
}

/// <summary>Запуск установщика обновления с выходом из приложения.</summary>
public interface IUpdateInstallerLauncher
{
    /// <summary>
    /// Starts the installer at <paramref name="installerPath"/> and stops the app. Throws
    /// <see cref="RecordingInProgressException"/> when work running now forbids it, and another
    /// exception when the installer could not be started.
    /// </summary>
    Task LaunchAndExitAsync(string installerPath, InstallerLaunchKind kind);
}

/// <summary>Starts the Setup process and stops the host.</summary>
public sealed class ProcessUpdateInstallerLauncher : IUpdateInstallerLauncher
{
    /// <summary>The shutdown reason of an exit for the installer: a clean exit that installs nothing else.</summary>
    public const string InstallerExitReason = "update-installer";

    private readonly IHostApplicationLifetime _lifetime;
    private readonly IBusyState _busy;
    private readonly IInstallerExitMarker _marker;
    private readonly ILogger<ProcessUpdateInstallerLauncher> _log;

    public ProcessUpdateInstallerLauncher(
        IHostApplicationLifetime lifetime,
        IInstallerExitMarker marker,
        ILogger<ProcessUpdateInstallerLauncher> log,
        IBusyState? busy = null)
    {
        _lifetime = lifetime;
        _marker = marker;
        _log = log;
        _busy = busy ?? IdleBusyState.Instance;
    }

    /// <summary>The relaunch watcher's folder, outside the install folder Setup replaces.</summary>
    internal static string WatcherDirectory => Path.Combine(RalsavexPaths.AppDataDir, "update-watcher");

    public async Task LaunchAndExitAsync(string installerPath, InstallerLaunchKind kind)
    {
        // A dictation clip or a model download holds an activity lease: the gate stays shut then.
        using var lease = UpdateMaintenanceGate.TryEnter() ?? throw new RecordingInProgressException();
        if (IsWorking)
        {
            throw new RecordingInProgressException();
        }

        _marker.Set(true);
        var prompting = kind is InstallerLaunchKind.OwnServer or InstallerLaunchKind.Consented
            or InstallerLaunchKind.ConsentedRollback;
        bool started;
        try
        {
            // The watcher's probe and Setup's first seconds are waited for off the calling thread.
            started = await Task.Run(() => StartSetup(installerPath, prompting, () => !IsWorking, _log)).ConfigureAwait(false);
        }
        catch
        {
            _marker.Set(false);
            throw;
        }

        if (!started)
        {
            _marker.Set(false);
            if (IsWorking)
            {
                throw new RecordingInProgressException();
            }

            throw new InvalidOperationException("The update installer did not start.");
        }

        // Setup runs: no activity may start any more while the app closes for it.
        UpdateMaintenanceGate.HoldUntilExit();
        _log.LogWarning("Update installer started ({Kind}); Ralsavex closes for it", kind);
        AppShutdown.Request(InstallerExitReason);
        _lifetime.StopApplication();
    }

    private bool IsWorking => _busy.IsRecording || _busy.IsProcessing;

    /// <summary>
    /// Runs the Setup silently with the relaunch watcher; when that cannot work and
    /// <paramref name="allowPrompting"/> is set, starts the visible Setup instead. True when a
    /// Setup is running.
    /// </summary>
    internal static bool StartSetup(string installerPath, bool allowPrompting, Func<bool>? mayStart, ILogger? log)
    {
        log ??= NullLogger.Instance;
        var processPath = Environment.ProcessPath ?? throw new InvalidOperationException("The app's own path is unknown.");
        var result = new SilentSetupRunner(new ProcessSilentSetupHost(), log)
            .Run(installerPath, processPath, WatcherDirectory, mayStart);
        switch (result.Outcome)
        {
            case SilentSetupOutcome.Started:
                return true;
            case SilentSetupOutcome.UsePromptingSetup when allowPrompting:
                log.LogInformation("Starting the visible Setup: {Reason}", result.Reason);
                using (Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true }))
                {
                }

                return true;
            default:
                log.LogWarning("Update Setup not started: {Outcome} ({Reason}, exit code {ExitCode})",
                    result.Outcome, result.Reason, result.ExitCode);
                return false;
        }
    }
}
