/*
 * Registers both services as singletons, so every tab shares one edit session; a later
 * IServerStatusFeed registration wins over the fallback when one feed is resolved.
 */
using Ralsavex.Core.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Ralsavex.Core.Settings;

/// <summary>
/// Регистрация настроек Core-слоя: <see cref="SettingsEditSession"/> и заглушка
/// <see cref="IServerStatusFeed"/>.
/// </summary>
public static class SettingsServiceCollectionExtensions
{
    public static IServiceCollection AddRalsavexSettingsCore(this IServiceCollection services)
    {
        services.AddSingleton<SettingsEditSession>();
        services.AddSingleton<IServerStatusFeed, StubServerStatusFeed>();
        return services;
    }
}
