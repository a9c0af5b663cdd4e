/*
 * Wires the platform-neutral part of call detection: the detector, its timing, the microphone
 * probe and the wake continuation the auto-recorder attaches to. The window enumerator and the
 * process list come from the program (AddRalsavexCallDetectionWindows).
 */
using Ralsavex.Core.AutoRecord;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ralsavex.Core.Detection;

public static class CallDetectionServiceCollectionExtensions
{
    public static IServiceCollection AddRalsavexCallDetectionCore(this IServiceCollection services)
    {
        services.TryAddSingleton<IClock>(SystemClock.Instance);
        services.TryAddSingleton<CallDetectorOptions>();
        services.TryAddSingleton<IMicSessionProbe, MicSessionProbe>();
        // One detector behind its concrete type, its interface and the hosted service.
        services.TryAddSingleton<ProcessCallDetector>();
        services.TryAddSingleton<ICallDetector>(sp => sp.GetRequiredService<ProcessCallDetector>());
        services.AddHostedService(sp => sp.GetRequiredService<ProcessCallDetector>());
        // The auto-recorder and the sleep handler meet through this one instance.
        services.TryAddSingleton<SleepWakeContinuation>();
        return services;
    }
}
