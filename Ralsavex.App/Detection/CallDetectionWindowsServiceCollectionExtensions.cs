/*
 * Wires the Windows side of call detection: the window list and the process list the detector
 * of AddRalsavexCallDetectionCore reads.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ralsavex.Core.Detection;

namespace Ralsavex.App.Detection;

public static class CallDetectionWindowsServiceCollectionExtensions
{
    public static IServiceCollection AddRalsavexCallDetectionWindows(this IServiceCollection services)
    {
        services.TryAddSingleton<IWindowEnumerator, Win32WindowEnumerator>();
        services.TryAddSingleton<IProcessSnapshotProvider, SystemProcessSnapshotProvider>();
        return services;
    }
}
