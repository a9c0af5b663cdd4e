using Ralsavex.Core.Audio;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ralsavex.Core.App;

/// <summary>
/// Cross-lane dependency defaults, registered by first call on any side
/// (TryAdd).
/// </summary>
public static class CrossLaneServiceCollectionExtensions
{
    /// <summary>
    /// Registers the default for each cross-lane service: a permissive
    /// microphone consent, no dead letters, a file-backed last-failure
    /// store in the app data folder, and an idle busy state. Services
    /// registered earlier are left in place.
    /// </summary>
    public static IServiceCollection AddRalsavexCrossLaneDefaults(this IServiceCollection services)
    {
        // Each TryAdd only registers when no service of that type is present yet, so a host that
        // registers its own implementation before this call keeps it.
        services.TryAddSingleton<IMicrophoneConsent>(PermissiveMicrophoneConsent.Instance);
        services.TryAddSingleton<IDeadLetters>(NoDeadLetters.Instance);
        // The factory runs on first resolve, so the logger is optional: GetService returns null
        // when logging is not registered.
        services.TryAddSingleton<ILastFailureStore>(sp => new JsonLastFailureStore(
            RalsavexPaths.AppDataDir,
            sp.GetService<Microsoft.Extensions.Logging.ILogger<JsonLastFailureStore>>()));
        services.TryAddSingleton<IBusyState>(IdleBusyState.Instance);
        return services;
    }
}
