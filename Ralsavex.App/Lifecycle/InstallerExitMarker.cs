/*
 * Tells the crash reporter's session marker that the app is about to be closed by its own update
 * installer, so the next start does not report the missing clean end as a crash. The mark goes
 * through the running CrashReportingService, whose session marker keeps it in the app-data folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ralsavex.App.Lifecycle;

/// <summary>Отметка «приложение закрывает установщик обновления».</summary>
public interface IInstallerExitMarker
{
    /// <summary>Sets (before the installer starts) or clears (when it did not start) the mark.</summary>
    void Set(bool on);
}

/// <summary>Writes the mark into the session marker of this run.</summary>
public sealed class InstallerExitMarker : IInstallerExitMarker
{
    private readonly IServiceProvider _services;

    public InstallerExitMarker(IServiceProvider services) => _services = services;

    public void Set(bool on) =>
        _services.GetServices<IHostedService>().OfType<CrashReportingService>().FirstOrDefault()?.SetInstallerExit(on);
}
