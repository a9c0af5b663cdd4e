/*
 * Wraps CrashReporter in a hosted service. StartAsync lets it inspect how the previous run ended
 * and set this run's marker, then subscribes to status, policy, settings, meeting and power
 * events. Reachable status or the opt-in turning on starts a background drain, while the opt-in or
 * policy turning off purges the queue. Stopping marks the session clean, unsubscribes and cancels
 * running drains. Marker failures are logged, never thrown.
 */
using Ralsavex.Core;
using Ralsavex.Core.App;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Power;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// The app-layer host for the shared crash reporter: the unclean-previous-session check and marker lifecycle
/// on start, and the drain on the transitions that mean a report may leave (a server reaching Reachable,
/// the opt-in turning on). The opt-in and the server's diagnostics policy are the gates a report needs.
///
/// Nothing here waits: a network that is still gone simply leaves the report queued for the next transition or
/// the next launch.
/// </summary>
public sealed class CrashReportingService : IHostedService, IDisposable
{
    /// <summary>The app-data directory that holds the session marker and the logs the report tail is read from.</summary>
    public static string StandardDirectory => RalsavexPaths.AppDataDir;

    /// <summary>
    /// Queued reports live in a subfolder of the app-data directory, next to the session marker.
    /// </summary>
    public static string QueueDirectory => Path.Combine(StandardDirectory, "diagnostics-queue");

    private readonly ISettingsStore _settings;
    /// <summary>
    /// Policy, endpoint and power events are optional, and each use below handles null.
    /// </summary>
    private readonly IServerDiagnosticsPolicy? _policy;
    private readonly IServerEndpointProvider? _endpoint;
    private readonly SettingsEditSession _session;
    private readonly IServerStatusFeed _status;
    private readonly IMeetingCoordinator _meeting;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IPowerEvents? _power;
    private readonly ILogger<CrashReportingService> _log;
    private readonly CrashReporter _reporter;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Kept so Unsubscribe can remove the ApplicationStopping callback.
    /// </summary>
    private CancellationTokenRegistration _stoppingRegistration;
    /// <summary>
    /// Last seen opt-in value, so OnSettingsUpdated reacts only to a change.
    /// </summary>
    private bool _lastEnabled;
    /// <summary>
    /// Holds 1 from the end of StartAsync until Unsubscribe; drains are refused while it is 0.
    /// </summary>
    private int _started;

    /// <summary>
    /// The breadcrumb a fatal exit records before the process ends, read by the next run through
    /// <see cref="SessionMarker"/>. Deliberately a plain file write: it must work when nothing else still can.
    /// </summary>
    public static void RecordFatal(Exception? ex)
    {
        try
        {
            // With no exception nothing is written; otherwise only the type name is recorded,
            // falling back to Name when FullName is null.
            if (ex is null) return;
            new SessionMarker(StandardDirectory).RecordFatal(ex.GetType().FullName ?? ex.GetType().Name);
        }
        catch { /* a dying process keeps dying — the breadcrumb is best-effort by contract */ }
    }

    public CrashReportingService(
        ISettingsStore settings,
        SettingsEditSession session,
        Core.Server.IServerClient server,
        IServerStatusFeed status,
        IMeetingCoordinator meeting,
        IHostApplicationLifetime lifetime,
        ILogger<CrashReportingService> log,
        IPowerEvents? power = null,
        IServerDiagnosticsPolicy? policy = null,
        IServerEndpointProvider? endpoint = null)
    {
        _settings = settings;
        _policy = policy;
        _endpoint = endpoint;
        _session = session;
        _status = status;
        _meeting = meeting;
        _lifetime = lifetime;
        _power = power;
        _log = log;
        // The reporter reads its gates and context through delegates, so each check sees current
        // settings and policy. Both gates need SendCrashReports. Without a policy the global gate
        // is the opt-in alone, and the per-origin gate is always false.
        _reporter = new CrashReporter(
            new DiagnosticsReportQueue(QueueDirectory),
            new SessionMarker(StandardDirectory),
            server,
            log)
        {
            IsEnabled = () => _settings.Current.SendCrashReports && (_policy?.Enabled ?? true),
            CurrentServerUrl = () => _endpoint is null ? null : ServerOrigin.Current(_endpoint),
            IsOriginEnabled = origin => _settings.Current.SendCrashReports && (_policy?.EnabledFor(origin) ?? false),
            LogTail = () => DiagnosticsLogTail.Create(StandardDirectory, 500),
            ExtraContext = () => new Dictionary<string, string>
            {
                ["engine"] = "gigaam",
                ["dictation"] = _settings.Current.DictationEnabled ? "true" : "false",
            },
        };
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A failed marker check is only logged, so crash reporting never blocks host start.
        try
        {
            // Checks how the previous run ended before this run's own marker takes its place.
            if (_reporter.Launch(RalsavexVersion.AppVersion, Environment.ProcessId))
                _log.LogWarning("Previous Ralsavex run ended uncleanly — crash report queued");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Crash marker check failed (non-fatal)");
        }

        // Read before subscribing, so the first settings update is compared with the value at
        // start.
        _lastEnabled = _settings.Current.SendCrashReports;
        // ApplicationStopping fires before any hosted service is stopped, so the clean end is
        // recorded even if the shutdown timeout cuts the stop sequence short.
        _stoppingRegistration = _lifetime.ApplicationStopping.Register(EndCleanly);
        _status.Changed += OnStatusChanged;
        if (_policy is not null) _policy.Changed += OnPolicyChanged;
        _session.Updated += OnSettingsUpdated;
        _meeting.PropertyChanged += OnMeetingPropertyChanged;
        if (_power is not null) _power.SessionEnding += OnSessionEnding;
        // Set last, so an event raised while handlers are being attached does not start a drain.
        Interlocked.Exchange(ref _started, 1);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        EndCleanly();
        // Also cancels the token held by any background drain.
        Unsubscribe();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs as soon as the host starts stopping and again from StopAsync; marks this session as ended cleanly.
    /// </summary>
    private void EndCleanly()
    {
        try { _reporter.EndCleanly(); }
        catch (Exception ex) { _log.LogDebug(ex, "Removing the session marker failed"); }
    }

    private void OnStatusChanged(object? sender, EventArgs e)
    {
        // Only Reachable starts a drain; other status changes leave the queue untouched.
        if (_status.Current == ServerStatus.Reachable) DrainInBackground();
    }

    /// <summary>A server whose diagnostics are turned off also drops the reports queued so far.</summary>
    private void OnPolicyChanged(object? sender, EventArgs e)
    {
        // Only an explicit false purges. A policy turning on starts no drain and waits for the
        // next Reachable status or opt-in change.
        if (_policy?.Enabled == false) _reporter.Purge();
    }

    private void OnSettingsUpdated(object? sender, RalsavexSettings settings)
    {
        var enabled = settings.SendCrashReports;
        // Updates that leave the opt-in unchanged stop here: true then true does nothing, false to
        // true drains, and true to false purges.
        if (enabled == _lastEnabled) return;
        _lastEnabled = enabled;

        if (enabled)
        {
            // Turning the opt-in on sends what is already queued.
            DrainInBackground();
        }
        else
        {
            _reporter.Purge();
            _log.LogInformation("Crash reports turned off — queued reports dropped");
        }
    }

    private void OnMeetingPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Marker updates follow only the State property, recording whether a recording is in
        // progress.
        if (e.PropertyName != nameof(IMeetingCoordinator.State)) return;
        try { _reporter.SetRecording(_meeting.State.Mode == CoordinatorMode.Recording); }
        catch (Exception ex) { _log.LogDebug(ex, "Session marker update failed"); }
    }

    private void OnSessionEnding(object? sender, EventArgs e) => MarkSessionEnding();

    /// <summary>Worker.Quit and wWinMain call this directly — see SessionMarker.MarkSessionEnding.</summary>
    public void MarkSessionEnding()
    {
        try { _reporter.MarkSessionEnding(); }
        catch (Exception ex) { _log.LogDebug(ex, "Session marker update failed"); }
    }

    /// <summary>See SessionMarker.SetInstallerExit.</summary>
    public void SetInstallerExit(bool on)
    {
        try { _reporter.SetInstallerExit(on); }
        catch (Exception ex) { _log.LogDebug(ex, "Session marker update failed"); }
    }

    // ── drain ────────────────────────────────────────────────────────────────

    /// <remarks>
    /// Fire-and-forget upload of the queue; does nothing before the service has started or once it is stopping.
    /// </remarks>
    private void DrainInBackground()
    {
        // No new drain starts before StartAsync finishes or after Unsubscribe has cancelled the
        // source.
        if (Volatile.Read(ref _started) == 0 || _cts.IsCancellationRequested) return;
        var token = _cts.Token;
        // Task.Run gets CancellationToken.None so the body is always scheduled. Cancellation
        // reaches DrainAsync through the captured token, and every failure is logged at debug
        // level.
        _ = Task.Run(async () =>
        {
            try { await _reporter.DrainAsync(token).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug(ex, "Crash report drain failed"); }
        }, CancellationToken.None);
    }

    private void Unsubscribe()
    {
        // StopAsync and Dispose both call this. The exchange lets only the first call after a
        // start detach anything, and an unstarted service detaches nothing.
        if (Interlocked.Exchange(ref _started, 0) == 0) return;
        _status.Changed -= OnStatusChanged;
        if (_policy is not null) _policy.Changed -= OnPolicyChanged;
        _session.Updated -= OnSettingsUpdated;
        _meeting.PropertyChanged -= OnMeetingPropertyChanged;
        if (_power is not null) _power.SessionEnding -= OnSessionEnding;
        _stoppingRegistration.Dispose();
        // Cancelling stops drains in flight, and an already disposed source is tolerated.
        try { _cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        Unsubscribe();
        // Disposed only after Unsubscribe has cancelled it.
        _cts.Dispose();
    }
}
