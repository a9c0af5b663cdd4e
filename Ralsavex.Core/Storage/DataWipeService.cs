/*
 * Deletes every piece of data this build keeps: the device tokens, install ids and migration
 * markers in the Windows credential store, the recordings and transcripts it owns in the chosen
 * recordings folder, and its data folder (settings, database, logs). The running app holds its
 * files open, so WipeAsync starts this same program as a helper ("--wipe-data <pid> <data folder>
 * <recordings folder>") and shuts the app down, first recording ExitReason through the callback
 * the app gives (a deliberate exit, which installs no downloaded update); the helper waits for the
 * app to exit, deletes, and ends without starting anything else (Program.Main asks TryRunHelper
 * first).
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ralsavex.Core.App;

namespace Ralsavex.Core.Storage;

/// <summary>Удаление всех данных этой сборки через вспомогательный процесс.</summary>
public sealed class DataWipeService : IDataWipeService
{
    internal const string HelperArgument = "--wipe-data";

    /// <summary>The shutdown reason the wipe records before it stops the app.</summary>
    public const string ExitReason = "data-wipe";

    /// <summary>How long the helper waits for the app to exit before it gives up.</summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromMinutes(2);

    private readonly ISettingsStore _settings;
    private readonly IPendingTranscriptQueue _queue;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<DataWipeService> _log;
    private readonly ITranscriptDeliveryLedger? _ledger;
    private readonly Action<string>? _recordExitReason;

    public DataWipeService(
        ISettingsStore settings,
        IPendingTranscriptQueue queue,
        IHostApplicationLifetime lifetime,
        ILogger<DataWipeService> log,
        ITranscriptDeliveryLedger? ledger = null,
        Action<string>? recordExitReason = null)
    {
        _settings = settings;
        _queue = queue;
        _lifetime = lifetime;
        _log = log;
        _ledger = ledger;
        _recordExitReason = recordExitReason;
    }

    public async Task<DataWipeSummary> PreviewAsync(CancellationToken ct = default)
    {
        var recordings = RecordingsFolderPolicy.Resolve(_settings.Current);
        var unsent = await DataWipe.CountUnsentAsync(recordings, _ledger, ct).ConfigureAwait(false);
        var pending = await _queue.CountAsync(ct).ConfigureAwait(false);
        return new DataWipeSummary(unsent, pending);
    }

    public async Task WipeAsync(CancellationToken ct = default)
    {
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Не удалось определить путь к программе.");
        var recordings = RecordingsFolderPolicy.Resolve(_settings.Current);
        // The helper reads the server address from settings.json, so it must be current.
        await _settings.FlushAsync(ct).ConfigureAwait(false);

        var start = new ProcessStartInfo(exe) { UseShellExecute = false };
        start.ArgumentList.Add(HelperArgument);
        start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        start.ArgumentList.Add(RalsavexPaths.AppDataDir);
        start.ArgumentList.Add(recordings);
        using (Process.Start(start) ?? throw new InvalidOperationException("Не удалось запустить удаление данных."))
        {
        }
        _log.LogWarning("Data wipe helper started; shutting down");
        _recordExitReason?.Invoke(ExitReason);
        _lifetime.StopApplication();
    }

    /// <summary>
    /// True when this launch is the wipe helper; exitCode is then 0 after a complete wipe and 1
    /// when something was left.
    /// </summary>
    public static bool TryRunHelper(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || args[0] != HelperArgument)
            return false;
        exitCode = RunHelper(args) ? 0 : 1;
        return true;
    }

    private static bool RunHelper(string[] args)
    {
        if (args.Length != 4 || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
            return false;
        var dataDir = args[2];
        var recordings = args[3];
        var profile = AppConstants.Profile;
        try
        {
            using (var app = Process.GetProcessById(pid))
            {
                if (!app.WaitForExit(ExitWait))
                    return false;
            }
        }
        catch (ArgumentException)
        {
            // The app has already exited.
        }

        var complete = true;
        var serverUrl = UninstallCleanup.ReadStoredServerUrl(Path.Combine(dataDir, "settings.json"));
        if (OperatingSystem.IsWindows())
        {
            var api = new WindowsCredentialApi();
            foreach (var target in UninstallCleanup.DeviceTokenTargets(profile, serverUrl)
                         .Concat(UninstallCleanup.InstallationIdTargets(profile, serverUrl))
                         .Concat(UninstallCleanup.MigrationMarkerTargets(profile, serverUrl)))
            {
                try
                {
                    if (api.ReadSecret(target) is not null)
                        api.Delete(target);
                }
                catch (Exception)
                {
                    complete = false;
                }
            }
        }

        try
        {
            // Only files the ownership journal lists, unchanged since they were written; a chosen
            // folder may hold the user's own files.
            DataWipe.DeleteOwnedSyncAsync(recordings, profile.CredentialTargetPrefix,
                new RecordingsOwnershipStore(dataDir), CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            complete = false;
        }

        try
        {
            // Refuses any folder other than this build's own data folder.
            DataWipe.DeleteProfile(dataDir, RalsavexPaths.AppDataDir);
            if (RalsavexPaths.LegacyAppDataDirFor(profile) is { } legacy)
                DataWipe.DeleteLegacyOwnedData(legacy);
        }
        catch (Exception)
        {
            complete = false;
        }
        return complete;
    }
}
