/*
 * Wires the notification stack into the container. The toast platform and microphone consent
 * singletons are swapped in, and the notification center and shell launcher are added. Lazy
 * wrappers let the action dispatcher defer resolving its heavier collaborators, and a hosted
 * listener turns reauthorization signals into toasts.
 */
using Ralsavex.Core.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ralsavex.App.Notifications;

/// <summary>
/// The single composition point for everything that crosses the user's attention.
/// </summary>
public static class NotificationsServiceCollectionExtensions
{
    /// <summary>
    /// Registers the tray-anchored toast platform, the microphone consent check, the notification center
    /// and the activation dispatcher. Existing toast platform and microphone consent registrations are
    /// removed first, so these replace them.
    /// </summary>
    public static IServiceCollection AddRalsavexNotifications(this IServiceCollection services)
    {
        // RemoveAll first makes this the only registration, so resolving the interface yields the
        // tray balloon platform even when an earlier call registered another.
        services.RemoveAll<IToastPlatform>();
        services.AddSingleton<IToastPlatform, TrayBalloonToastPlatform>();

        services.RemoveAll<Ralsavex.Core.Audio.IMicrophoneConsent>();
        services.AddSingleton<Ralsavex.Core.Audio.IMicrophoneConsent, WindowsMicrophoneConsent>();

        services.AddSingleton<IUserNotificationStateProbe, ShellUserNotificationStateProbe>();
        services.AddRalsavexNotificationCenter();
        services.AddSingleton<IShellLauncher, ShellLauncher>();
        // The dispatcher reaches these services lazily, so they are resolved only when an action needs them.
        services.AddSingleton(sp => new Lazy<Ralsavex.Core.Pipeline.IMeetingCoordinator>(() => sp.GetRequiredService<Ralsavex.Core.Pipeline.IMeetingCoordinator>()));
        services.AddSingleton(sp => new Lazy<INotificationCenter>(() => sp.GetRequiredService<INotificationCenter>()));
        services.AddSingleton(sp => new Lazy<Ralsavex.Core.Pipeline.IProcessingQueue>(() => sp.GetRequiredService<Ralsavex.Core.Pipeline.IProcessingQueue>()));
        // Unlike the other wrappers this one uses GetService, so when no update actions are
        // registered the Lazy yields null instead of throwing. The dispatcher checks for that
        // null.
        services.AddSingleton(sp => new Lazy<Ralsavex.App.Lifecycle.IUpdateActions>(
            () => sp.GetService<Ralsavex.App.Lifecycle.IUpdateActions>()));
        services.AddSingleton<IToastActionDispatcher, ToastActionDispatcher>();
        // The balloon platform reaches the dispatcher lazily: the dispatcher's collaborators post
        // toasts through the center that owns the platform.
        services.AddSingleton(sp => new Lazy<IToastActionDispatcher>(sp.GetRequiredService<IToastActionDispatcher>));
        // Registered as a hosted service so the host calls its start and stop around the app
        // lifetime.
        services.AddHostedService<ReauthToastListener>();

        return services;
    }
}
