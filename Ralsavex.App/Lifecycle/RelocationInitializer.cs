/*
 * Hosted service that runs recordings-folder relocation recovery when the host starts and does
 * nothing when it stops.
 */
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>Finishes or rolls back an interrupted recordings-folder relocation before the rest of the host starts.</summary>
internal sealed class RelocationInitializer : IHostedService
{
    private readonly RecordingsRelocation _relocation;
    private readonly ILogger<RelocationInitializer> _log;

    public RelocationInitializer(RecordingsRelocation relocation, ILogger<RelocationInitializer> log)
    {
        _relocation = relocation;
        _log = log;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        try
        {
            await _relocation.RecoverAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Recording folder relocation needs recovery");
            // Rethrowing fails host startup, so the app never runs with a relocation left half
            // done, and services registered later never start.
            throw;
        }
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
