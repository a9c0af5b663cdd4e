/*
 * The pages the main window shows, one at a time: the home page, the embedded settings and the
 * setup wizard.
 */
namespace Ralsavex.App.Main;

/// <summary>The page the main window shows; the window switches its content on this value.</summary>
public enum MainPage
{
    Home,
    Settings,
    Wizard,
}
