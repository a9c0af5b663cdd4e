/*
 * At start, turns a confirmed own-server update or rollback into the health marker the next poll
 * reports to the server ("updated from", "rolled back from") and into the diagnostics counters.
 * Only own-server builds keep the update guard state this reads; other builds have nothing to do.
 */
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>Отметка о подтверждённом обновлении или откате при запуске.</summary>
public sealed class UpdateHealthStartupService : IHostedService
{
    private readonly IUpdateHealthSignalStore _health;
    private readonly string _dataDir;
    private readonly Func<string> _version;
    private readonly bool _customServerBuild;
    private readonly ILogger<UpdateHealthStartupService> _log;
    private readonly IDiagnosticsReporter? _diagnostics;

    public UpdateHealthStartupService(
        IUpdateHealthSignalStore health,
        string dataDir,
        Func<string> version,
        bool customServerBuild,
        ILogger<UpdateHealthStartupService> log,
        IDiagnosticsReporter? diagnostics = null)
    {
        _health = health;
        _dataDir = dataDir;
        _version = version;
        _customServerBuild = customServerBuild;
        _log = log;
        _diagnostics = diagnostics;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_customServerBuild)
        {
            return Task.CompletedTask;
        }

        try
        {
            UpdateHealthMarkers.RecordConfirmed(
                new UpdateGuardStore(Path.Combine(_dataDir, "update-guard.json")), _version(), _health, _diagnostics);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Update health marker not recorded");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
