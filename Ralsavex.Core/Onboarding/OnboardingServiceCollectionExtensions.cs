/*
 * Registers the onboarding services and binds the "Pairing" configuration section to
 * PairingOptions.
 */
using Ralsavex.Core.Transcription;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ralsavex.Core.Onboarding;

public static class OnboardingServiceCollectionExtensions
{
    public static IServiceCollection AddRalsavexOnboardingCore(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services
            .AddOptions<PairingOptions>()
            .Bind(configuration.GetSection("Pairing"));
        services.AddSingleton<IPairingDelay, SystemPairingDelay>();
        services.AddSingleton<IAppVersionProvider, EnvironmentAppVersionProvider>();
        services.AddSingleton<IEnvironmentInfo, DefaultEnvironmentInfo>();
        // TryAdd keeps any earlier registration of these two services, whereas the plain Add calls
        // always append. When a single instance is resolved, the last registration wins.
        services.TryAddSingleton<IPairingModelRecommender, WhisperModelRecommenderAdapter>();
        services.TryAddSingleton<IPairingMethodSource, PairingMethodSource>();
        // Transient, so each resolution gets a new PairingFlow instance.
        services.AddTransient<PairingFlow>();
        return services;
    }
}
