/*
 * Keeps one process-wide Serilog level switch and a hosted service that drives it. At host start
 * the service applies the level once, then subscribes to settings updates and applies it again on
 * each one; stopping or disposing unsubscribes. The level is Debug when the verbose setting or the
 * environment override is on, and Information otherwise.
 */
using Ralsavex.Core.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Ralsavex.Core.Logging;

/// <summary>
/// The bootstrap's Serilog reloadable level switch (dev-spec "Logging infrastructure" +
/// "User-facing logging settings ... VERBOSE level"). The logger is built in Program.Main
/// BEFORE the host, so the switch object must be a static both Main and DI wiring can see —
/// hence this tiny holder. Default Information; the settings toggle flips it live (no
/// restart).
/// </summary>
public static class LoggingLevelSwitchHolder
{
    public static readonly LoggingLevelSwitch Switch = new(LogEventLevel.Information);
}

/// <summary>Applies the "Verbose logging" setting + RALSAVEX_VERBOSE_LOG env override to the
/// switch, once at startup and on every settings change. Registered as a hosted service so
/// it runs at host start (and its subscription holds for the host's lifetime).</summary>
public sealed class LogLevelController : IHostedService, IDisposable
{
    private const string EnvVarName = "RALSAVEX_VERBOSE_LOG";

    private readonly SettingsEditSession _session;
    private readonly ILogger<LogLevelController> _log;
    /// <summary>
    /// Records whether the handler is attached, so StopAsync and Dispose can both run and still
    /// remove it only once.
    /// </summary>
    private bool _subscribed;

    public LogLevelController(SettingsEditSession session, ILogger<LogLevelController> log)
    {
        _session = session;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Applying before subscribing sets the level from the settings already loaded, so startup
        // does not wait for a first change.
        ApplyLevel();
        _session.Updated += OnSettingsUpdated;
        _subscribed = true;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (_subscribed)
        {
            _session.Updated -= OnSettingsUpdated;
            _subscribed = false;
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_subscribed)
        {
            _session.Updated -= OnSettingsUpdated;
            _subscribed = false;
        }
    }

    private void OnSettingsUpdated(object? sender, Storage.RalsavexSettings settings) => ApplyLevel();

    private void ApplyLevel()
    {
        var envOn = EnvOverrideEnabled();
        var settingOn = _session.Current.EnableVerboseLogging;
        // The two sources are OR'ed, and the variable is read again on every apply. Turning the
        // setting off therefore leaves Debug in place while the override is on.
        var verbose = envOn || settingOn;
        var target = verbose ? LogEventLevel.Debug : LogEventLevel.Information;
        // If the level is unchanged the method returns early, so repeated settings saves do not
        // log the warning again.
        if (LoggingLevelSwitchHolder.Switch.MinimumLevel == target) return;
        LoggingLevelSwitchHolder.Switch.MinimumLevel = target;
        // A switch flip is rare and diagnostically valuable — log it loudly (above the floor).
        _log.LogWarning(
            "LogLevelController: verbose logging {State} — level={Level} (setting={Setting}, envOverride={Env})",
            verbose ? "ENABLED" : "DISABLED", target, settingOn, envOn);
    }

    /// <summary>RALSAVEX_VERBOSE_LOG=1 or =true (case-insensitive) forces Debug for one session
    /// without touching the settings file — support/diagnostics convenience. Anything else is
    /// ignored.</summary>
    private static bool EnvOverrideEnabled()
    {
        var value = Environment.GetEnvironmentVariable(EnvVarName);
        // Only exactly "1" or any casing of "true" counts; values such as "yes" or " 1" leave the
        // override off.
        return !string.IsNullOrEmpty(value) && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
    }
}
