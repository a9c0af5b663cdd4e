namespace Ralsavex.Core.Recognition;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Transcription;

/// <summary>
/// Wires the instance_mode policy into the model download guard for regular operation.
/// <see cref="ModelDownloadPolicy"/> stays static so callers without DI can read it;
/// this hosted service keeps its provider in sync with the remembered mode. Stopping
/// the host restores the build-time rule.
/// </summary>
public sealed class InstanceModePolicyBootstrapper : IHostedService
{
    private readonly IInstanceModeSource _source;
    private readonly ILogger<InstanceModePolicyBootstrapper> _log;

    public InstanceModePolicyBootstrapper(IInstanceModeSource source, ILogger<InstanceModePolicyBootstrapper> log)
    {
        _source = source;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The provider is read on each query, so later Remember calls reach
        // ModelDownloadPolicy.Blocked without restarting.
        ModelDownloadPolicy.BlockedProvider = () => _source.ForeignDownloadsBlocked;
        _log.LogInformation("Foreign model downloads: {State} (server instance_mode={Mode})",
            _source.ForeignDownloadsBlocked ? "blocked" : "allowed", _source.Current ?? "not reported");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Commands share the process — leave them the original build rule rather
        // than the last app session's instance_mode.
        ModelDownloadPolicy.BlockedProvider = () => ModelDownloadPolicy.DisabledByBuild;
        return Task.CompletedTask;
    }
}
