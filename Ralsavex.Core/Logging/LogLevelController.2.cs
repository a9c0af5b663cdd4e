/*
 * Hosted service that sets the shared level switch on start and again after each settings update.
 * It picks Information when verbose logging is on by setting or by environment variable, and
 * Warning otherwise. Stop and dispose both unsubscribe, and a flag makes sure this happens only
 * once.
 */
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog.Events;

namespace Ralsavex.Core.Logging;

/// <summary>
/// Subscribes to <see cref="SettingsEditSession.Updated"/> and keeps
/// <see cref="LoggingLevelSwitchHolder.Switch"/> in lockstep with the persisted
/// <see cref="RalsavexSettings.EnableVerboseLogging"/> value, so the change applies without a
/// restart. The RALSAVEX_VERBOSE_LOG environment variable ("1" or "true") overrides a `false`
/// setting.
/// </summary>
public sealed class LogLevelController : IHostedService, IDisposable
{
    private const string EnvVarName = "RALSAVEX_VERBOSE_LOG";

    private readonly SettingsEditSession _session;
    private readonly ILogger<LogLevelController> _log;

    private bool _subscribed;

    public LogLevelController(SettingsEditSession session, ILogger<LogLevelController> log)
    {
        _session = session;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Applying before subscribing gives the right level from start, even if no update ever
        // arrives.
        ApplyLevel();
        _session.Updated += OnSettingsUpdated;
        _subscribed = true;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The flag makes stop followed by dispose, or repeated calls, remove the handler only
        // once.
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

    private void OnSettingsUpdated(object? sender, RalsavexSettings settings) => ApplyLevel();

    private void ApplyLevel()
    {
        var envOverride = EnvOverrideEnabled();
        var settingValue = _session.Current.EnableVerboseLogging;
        var effectiveDebug = envOverride || settingValue;

        var target = effectiveDebug ? LogEventLevel.Information : LogEventLevel.Warning;
        // The early return keeps a settings save that leaves verbose logging unchanged from
        // writing a log line.
        if (LoggingLevelSwitchHolder.Switch.MinimumLevel == target)
        {
            return;
        }

        LoggingLevelSwitchHolder.Switch.MinimumLevel = target;

        // Logged at Warning so the change is recorded whether the new minimum is Information or
        // Warning.
        _log.LogWarning(
            "LogLevelController: verbose logging {State} — level={Level} (setting={Setting}, envOverride={Env})",
            effectiveDebug ? "ENABLED" : "DISABLED",
            target,
            settingValue,
            envOverride);
    }

    private static bool EnvOverrideEnabled()
    {
        var value = Environment.GetEnvironmentVariable(EnvVarName);
        // Only "1" or "true" in any case turns the override on; "0", "yes" or an unset variable
        // leave the setting in charge.
        return !string.IsNullOrEmpty(value)
               && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
    }
}
