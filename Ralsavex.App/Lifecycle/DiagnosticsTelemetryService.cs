/*
 * Puts the diagnostics telemetry to work for the run: it becomes the sink of DiagnosticsEvents
 * (error codes and usage counters recorded anywhere in the app), and its queue of error reports
 * and finished days' counters is sent a minute after start and then hourly. The telemetry itself
 * drops what the user's opt-in or the server's policy does not allow.
 */
using Ralsavex.Core.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>Подключение телеметрии и периодическая отправка.</summary>
public sealed class DiagnosticsTelemetryService : BackgroundService
{
    private static readonly TimeSpan FirstDrain = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan DrainInterval = TimeSpan.FromHours(1);

    private readonly DiagnosticsTelemetry _telemetry;
    private readonly ILogger<DiagnosticsTelemetryService> _log;
    private IDisposable? _attached;

    public DiagnosticsTelemetryService(DiagnosticsTelemetry telemetry, ILogger<DiagnosticsTelemetryService> log)
    {
        _telemetry = telemetry;
        _log = log;
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _attached = DiagnosticsEvents.Attach(_telemetry);
        return base.StartAsync(cancellationToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        _attached?.Dispose();
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var delay = FirstDrain;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
                await _telemetry.DrainAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Diagnostics drain failed; next try in an hour");
            }

            delay = DrainInterval;
        }
    }
}
