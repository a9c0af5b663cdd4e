/*
 * Opens settings inside the main window instead of a separate one. ShowAsync navigates the main
 * view model to settings and then shows and activates the window. RequestClose navigates back
 * home.
 */
using Ralsavex.App.Diagnostics;
using Ralsavex.App.Main;
using Ralsavex.App.Settings.ViewModels;
using Ralsavex.App.Onboarding;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Settings;

public sealed class SettingsWindowCoordinator : ISettingsWindowCoordinator
{
    /// <summary>
    /// Lazy defers building the main window view model and controller until first use.
    /// </summary>
    private readonly Lazy<MainWindowViewModel> _vm;
    private readonly Lazy<IMainWindowController> _window;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<SettingsWindowCoordinator> _log;

    public SettingsWindowCoordinator(
        Lazy<MainWindowViewModel> vm,
        Lazy<IMainWindowController> window,
        IUiDispatcher dispatcher,
        ILogger<SettingsWindowCoordinator> log)
    {
        _vm = vm;
        _window = window;
        _dispatcher = dispatcher;
        _log = log;
    }

    public Task ShowAsync(SettingsTab? initialTab = null)
    {
        // Tray "Настройки…" must land on the SAME settings UI as the main window.
        return _dispatcher.InvokeAsync(() =>
        {
            // Diagnostics: any deliberate open of Settings (tray menu, Cmd+,, deep link, error
            // toast) leaves a trail — "the window wouldn't open" is otherwise undiagnosable.
            _log.LogInformation("Navigating MainWindow to Settings (initialTab={Tab})", initialTab);
            // Navigation comes before showing, so the window appears already on the requested tab.
            _vm.Value.NavigateToSettings(initialTab);
            _window.Value.ShowAndActivate();
        });
    }

    public void RequestClose()
    {
        _ = _dispatcher.InvokeAsync(_vm.Value.NavigateToHome);
    }
}
