/*
 * Registers the notification center as one singleton reached through three service types, together
 * with its clock, its JSON state store and the two hosted services that drive it.
 */
using Ralsavex.Core.Detection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ralsavex.Core.Notifications;

/// <summary>DI wiring for the notification center.</summary>
public static class NotificationCenterServiceCollectionExtensions
{
    public static IServiceCollection AddRalsavexNotificationCenter(
        this IServiceCollection services,
        string? statePath = null)
    {
        // TryAdd keeps any clock, store or center registered earlier, such as a test double,
        // instead of replacing it.
        services.TryAddSingleton<IClock, SystemClock>();
        services.TryAddSingleton<INotificationStateStore>(_ =>
            new JsonNotificationStateStore(statePath ?? Path.Combine(Storage.RalsavexPaths.AppDataDir, "notifications.json")));
        services.TryAddSingleton<NotificationCenter>();
        // Forwards to the concrete registration so both service types resolve the same instance.
        services.TryAddSingleton<INotificationCenter>(sp => sp.GetRequiredService<NotificationCenter>());
        // The center is the single toast gate — app-wide callers keep injecting IToastNotificationService.
        // RemoveAll first: a second registration must not leave two delegators
        // for the same interface.
        services.RemoveAll<IToastNotificationService>();
        services.AddSingleton<IToastNotificationService>(sp => sp.GetRequiredService<NotificationCenter>());
        // Hosted services start in registration order, so stale toasts are withdrawn before the
        // monitor pushes its first activity.
        services.AddHostedService<NotificationStartupService>();
        services.AddHostedService<NotificationActivityMonitor>();
        return services;
    }
}
