/*
 * The tabs of the Settings page, in the order the page shows them: the value is the tab index.
 */
namespace Ralsavex.App.Settings;

/// <summary>Вкладки страницы «Настройки».</summary>
public enum SettingsTab
{
    General,
    Recording,
    Model,
    Connection,
}
