/*
 * Registers the storage services as singletons, plus two hosted services, in the
 * dependency-injection container.
 */
using System.Runtime.Versioning;
using Ralsavex.Core.Server;
using Microsoft.Extensions.DependencyInjection;

namespace Ralsavex.Core.Storage;

public static class StorageServiceCollectionExtensions
{
    [SupportedOSPlatform("windows5.1.2600")]
    public static IServiceCollection AddRalsavexStorage(this IServiceCollection services)
    {
        services.AddOptions<SettingsStoreOptions>();
        services.AddSingleton<ISettingsStore, JsonSettingsStore>();
        services.AddSingleton<IWindowsCredentialApi, WindowsCredentialApi>();
        services.AddSingleton<IDeviceTokenStore, WindowsCredentialStore>();
        services.AddSingleton<IDeviceInstallIdStore, WindowsDeviceInstallIdStore>();
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<SqlitePendingTranscriptQueue>();
        // These three interfaces resolve through factories to the single
        // SqlitePendingTranscriptQueue registration, so the origin scope, the queue and the
        // delivery ledger share one instance and its state.
        services.AddSingleton<IServerOriginScope>(sp => sp.GetRequiredService<SqlitePendingTranscriptQueue>());
        services.AddSingleton<IPendingTranscriptQueue>(sp => sp.GetRequiredService<SqlitePendingTranscriptQueue>());
        services.AddSingleton<ITranscriptDeliveryLedger>(sp => sp.GetRequiredService<SqlitePendingTranscriptQueue>());

        services.AddSingleton<IServerEndpointProvider, SettingsServerEndpointProvider>();
        services.AddHostedService<StorageInitializer>();
        services.AddHostedService<SettingsFlushOnShutdown>();
        return services;
    }
}
