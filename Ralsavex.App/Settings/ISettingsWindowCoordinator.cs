/*
 * Opens Settings from the tray, toasts and the Connection tab, and leaves it again before the
 * setup wizard takes the window.
 */
namespace Ralsavex.App.Settings;

/// <summary>Показ страницы настроек главного окна.</summary>
public interface ISettingsWindowCoordinator
{
    /// <summary>Shows the main window on Settings, on <paramref name="initialTab"/> when given.</summary>
    Task ShowAsync(SettingsTab? initialTab = null);

    /// <summary>Navigates the main window back to its home page.</summary>
    void RequestClose();
}
