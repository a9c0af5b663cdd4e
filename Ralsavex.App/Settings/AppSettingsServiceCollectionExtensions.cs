/*
 * Registers the settings UI. Dialogs, the window coordinator, the microphone enumerator and the
 * diagnostics exporter are singletons. The update checker is picked by build profile. Tab view
 * models are transient.
 */
using Ralsavex.App.Diagnostics;
using Ralsavex.App.HotKey;
using Ralsavex.App.Lifecycle;
using Ralsavex.App.Main;
using Ralsavex.App.Onboarding;
using Ralsavex.App.Settings.ViewModels;
using Ralsavex.Core.App;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Ralsavex.App.Settings;

public static class AppSettingsServiceCollectionExtensions
{
    public static IServiceCollection AddRalsavexSettingsUi(this IServiceCollection services)
    {
        services.AddSingleton<IMicrophoneEnumerator, WpfMicrophoneEnumerator>();
        services.AddSingleton<IConfirmationDialog, WpfConfirmationDialog>();
        services.AddSingleton<ISettingsWindowCoordinator, SettingsWindowCoordinator>();
        services.AddSingleton<IDiagnosticsExporter, DiagnosticsExporter>();
        // The build profile decides this once, at registration time.
        if (AppConstants.Profile.IsCustomServerBuild)
        {
            services.AddSingleton<IUpdateChecker, OwnServerUpdateChecker>();
        }
        else
        {
            services.AddSingleton<IUpdateChecker, VelopackUpdateChecker>();
        }
        // Transient tabs give each resolved SettingsViewModel its own fresh set.
        services.AddTransient<GeneralTabViewModel>();
        services.AddTransient<RecordingTabViewModel>();
        services.AddTransient<ModelTabViewModel>();
        services.AddTransient<ConnectionTabViewModel>();
        services.AddTransient<SettingsViewModel>();
        return services;
    }
}
