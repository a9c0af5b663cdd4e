/*
 * Wires the recovery services into dependency injection so that the scanner interface and the
 * hosted service both resolve to one shared scanner instance.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Ralsavex.Core.Recovery;

public static class RecoveryServiceCollectionExtensions
{
    public static IServiceCollection AddRalsavexRecovery(this IServiceCollection services)
    {
        services.AddSingleton<IWaveDurationReader, NAudioWaveDurationReader>();
        services.AddSingleton<RecordingsScanner>();
        // Both factories return the concrete singleton; registering the types directly would
        // create separate scanner instances.
        services.AddSingleton<IRecordingsScanner>(sp => sp.GetRequiredService<RecordingsScanner>());
        services.AddHostedService(sp => sp.GetRequiredService<RecordingsScanner>());
        return services;
    }
}
