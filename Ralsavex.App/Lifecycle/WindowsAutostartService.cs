/*
 * Starting Ralsavex when the user signs in: a value under HKCU\...\Run named after the build's
 * instance id, so each build keeps its own entry, holding the autostart command line of the
 * running executable. The choice is kept in settings; at start the entry is brought in line with
 * it, which also points an existing entry at the executable that runs now. Windows' own "off"
 * (Task Manager's startup list) is read, never overwritten, except when the user turns autostart
 * on here.
 */
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>Автозапуск при входе в Windows.</summary>
public sealed class WindowsAutostartService : IAutostartService, IHostedService
{
    private readonly ISettingsStore _settings;
    private readonly ILogger<WindowsAutostartService> _log;

    public WindowsAutostartService(ISettingsStore settings, ILogger<WindowsAutostartService> log)
    {
        _settings = settings;
        _log = log;
    }

    private static string ValueName => AppConstants.Profile.InstanceId;

    public AutostartStatus GetStatus() => AutostartEntry.Read(ValueName);

    public void SetEnabled(bool enabled)
    {
        Write(enabled);
        if (enabled)
        {
            AutostartEntry.ClearWindowsOff(ValueName);
        }

        _settings.QueueUpdate(current => current with { AutostartEnabled = enabled });
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            Write(_settings.Current.AutostartEnabled);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Autostart entry not brought in line with the settings");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Writes or removes the Run value; the uninstall hook removes it through here too.</summary>
    internal static void Write(bool enabled) => AutostartEntry.Write(ValueName, enabled);
}
