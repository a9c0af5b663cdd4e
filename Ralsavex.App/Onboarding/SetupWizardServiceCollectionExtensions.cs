/*
 * Registers the setup wizard's UI layer: the UI dispatcher over the WPF application's dispatcher
 * (looked up on first use, once the Application exists), the MAX link launcher, the wizard
 * coordinator and the wizard view model. The view model is transient: the main window resolves it
 * in the wizard page's own scope, with a fresh PairingFlow each time.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace Ralsavex.App.Onboarding;

public static class SetupWizardServiceCollectionExtensions
{
    public static IServiceCollection AddRalsavexSetupWizard(this IServiceCollection services)
    {
        services.AddSingleton<IUiDispatcher>(_ => new WpfUiDispatcher(() => Application.Current.Dispatcher));
        services.AddSingleton<IMaxLinkLauncher, ShellMaxLinkLauncher>();
        services.AddSingleton<ISetupWizardCoordinator, SetupWizardCoordinator>();
        services.AddTransient<SetupWizardViewModel>();
        return services;
    }
}
