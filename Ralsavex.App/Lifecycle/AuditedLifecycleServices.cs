/*
 * Extension methods that register the lifecycle services. AddAuditedLifecycle adds the singletons
 * and two startup hosted services, and AddAuditedLifecycleObservers turns some of those same
 * singletons into hosted services. Interfaces are registered as factories that resolve the
 * concrete singleton, so every consumer and the host share one instance.
 */
using Ralsavex.Core;
using Ralsavex.Core.App;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>
/// DI registration for the lifecycle services: busy state, recordings ownership and relocation, diagnostics,
/// update health, autostart and the quiet-window probe. Split out of <c>App.xaml.cs</c> so their wiring grows here.
/// </summary>
internal static class AuditedLifecycleServices
{
    public static IServiceCollection AddAuditedLifecycle(this IServiceCollection services)
    {
        // Singleton here; its hosted-service registration lives in AddAuditedLifecycleObservers.
        services.AddSingleton<LiveBusyState>();
        // Resolving the LiveBusyState singleton instead of creating a second object means
        // IBusyState readers see what the hosted observer updates.
        services.AddSingleton<Core.App.IBusyState>(sp => sp.GetRequiredService<LiveBusyState>());
        services.AddSingleton<Core.Storage.IRecordingsOwnershipStore>(_ => new RecordingsOwnershipStore(RalsavexPaths.AppDataDir));
        // Resolves the owner identity for a captured server origin, using the device install id
        // that is fetched or created for that server.
        services.AddSingleton<Func<string, CancellationToken, Task<RecordingFileOwner?>>>(sp => async (capturedOrigin, ct) =>
        {
            var origin = Core.Server.ServerOrigin.Normalize(capturedOrigin);
            // Only an origin already in normalized form gets an owner. One that Normalize rejects
            // or would rewrite yields null, never an owner under a different origin string.
            if (origin is null || origin != capturedOrigin) return null;
            var deviceId = await sp.GetRequiredService<Core.Server.IDeviceInstallIdStore>().GetOrCreateForServerAsync(new Uri(origin), ct).ConfigureAwait(false);
            return new RecordingFileOwner(AppConstants.Profile.CredentialTargetPrefix, origin, deviceId);
        });
        services.AddSingleton<IRecordingPathsRelocator, PendingRecordingPathsRelocator>();
        // Built by a factory because it also needs the app-data path and the credential prefix,
        // which are not DI services.
        services.AddSingleton(sp => new RecordingsRelocation(
            sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<Core.App.IBusyState>(), sp.GetRequiredService<Core.Storage.IRecordingsOwnershipStore>(),
            sp.GetRequiredService<IRecordingPathsRelocator>(), RalsavexPaths.AppDataDir, AppConstants.Profile.CredentialTargetPrefix,
            sp.GetRequiredService<ILogger<RecordingsRelocation>>()));
        services.AddSingleton<Core.Storage.IRecordingsRelocationService>(sp => sp.GetRequiredService<RecordingsRelocation>());
        // Registered here rather than with the observers, so test hosts also run relocation
        // recovery. Under sequential start it finishes before any hosted service registered after
        // it starts.
        services.AddHostedService<RelocationInitializer>();
        services.AddSingleton<Core.Diagnostics.IServerDiagnosticsPolicy, ServerDiagnosticsPolicy>();
        services.AddSingleton<IUpdateHealthSignalStore, UpdateHealthSignalStore>();

        // The version is passed as a delegate, so it is read when used rather than fixed at
        // registration.
        services.AddSingleton<DiagnosticsTelemetry>(sp => new DiagnosticsTelemetry(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<Core.Diagnostics.IServerDiagnosticsPolicy>(),
            sp.GetRequiredService<Core.Server.IServerClient>(),
            sp.GetRequiredService<Core.Server.IServerEndpointProvider>(),
            RalsavexPaths.AppDataDir,
            () => RalsavexVersion.AppVersion));
        services.AddSingleton<IDiagnosticsReporter>(sp => sp.GetRequiredService<DiagnosticsTelemetry>());
        // Built explicitly with the app-data path, the version delegate and the
        // custom-server-build flag, and reports through the same DiagnosticsTelemetry singleton.
        services.AddHostedService<UpdateHealthStartupService>(sp => new UpdateHealthStartupService(
            sp.GetRequiredService<IUpdateHealthSignalStore>(),
            RalsavexPaths.AppDataDir,
            () => RalsavexVersion.AppVersion,
            AppConstants.Profile.IsCustomServerBuild,
            sp.GetRequiredService<ILogger<UpdateHealthStartupService>>(),
            sp.GetRequiredService<IDiagnosticsReporter>()));
        services.AddSingleton<WindowsAutostartService>();
        services.AddSingleton<IAutostartService>(sp => sp.GetRequiredService<WindowsAutostartService>());
        services.AddSingleton<Core.Updates.IQuietWindowProbe, WindowsQuietWindowProbe>();
        return services;
    }

    /// <summary>
    /// Hosted-service observers — registered for the real host only; a test host gets the services above only.
    /// </summary>
    public static IServiceCollection AddAuditedLifecycleObservers(this IServiceCollection services)
    {
        // The factory hands the host the existing singleton, so start and stop act on the instance
        // other services already hold; AddHostedService<LiveBusyState> alone would create a second
        // one.
        services.AddHostedService(sp => sp.GetRequiredService<LiveBusyState>());

        // Hosted services start in registration order.
        services.AddHostedService(sp => sp.GetRequiredService<WindowsAutostartService>());
        // Registered after the autostart service, so under sequential start it begins only once
        // autostart's StartAsync has returned.
        services.AddHostedService<DiagnosticsTelemetryService>();
        return services;
    }
}
