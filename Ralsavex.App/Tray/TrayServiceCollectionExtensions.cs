/*
 * Registers the tray services. A no-op toast service is added only if none exists yet. The tray
 * view is created on the WPF dispatcher thread. TrayIconCoordinator is both a singleton and the
 * hosted service.
 */
using Ralsavex.App.HotKey;
using Ralsavex.App.Lifecycle;
using Ralsavex.App.Onboarding;
using Ralsavex.Core.App;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Transcription;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace Ralsavex.App.Tray;

public static class TrayServiceCollectionExtensions
{
    public static IServiceCollection AddRalsavexTray(this IServiceCollection services)
    {
        services.TryAddSingleton<IToastNotificationService, NoOpToastNotificationService>();
        services.AddSingleton<ITrayIconView>(sp =>
        {
            // Needs the WPF Application to exist; resolving the view earlier throws.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                throw new InvalidOperationException("ITrayIconView must be resolved after WPF Application is created.");
            }

            // Invoke builds the view on the UI thread even when resolution happens on another
            // thread.
            return dispatcher.Invoke(() => new HNotifyIconTrayIconView());
        });
        // Lets DictationHistoryMenuBinder and the balloon toast platform hold the view before the
        // WPF application exists; the first Value builds it.
        services.AddSingleton(sp => new Lazy<ITrayIconView>(sp.GetRequiredService<ITrayIconView>));
        services.AddSingleton<ILastFailureDialog, WpfLastFailureDialog>();
        services.AddSingleton<INotificationPermissionProbe, ToastNotifierPermissionProbe>();
        services.AddSingleton<TrayIconViewModel>();
        services.AddSingleton<TrayIconCoordinator>();
        // A factory is used here so the host runs the same singleton that others resolve, not a
        // second instance.
        services.AddHostedService(sp => sp.GetRequiredService<TrayIconCoordinator>());
        return services;
    }
}
