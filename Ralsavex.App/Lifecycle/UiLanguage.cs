/*
 * Puts the whole interface into Russian whatever the Windows language: the thread cultures, and
 * the language WPF formats bound values with (WPF uses en-US unless told otherwise).
 */
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Ralsavex.Core.App;

namespace Ralsavex.App.Lifecycle;

/// <summary>Applies the interface language before any window or message box is shown.</summary>
public static class UiLanguage
{
    private static int _applied;

    public static void Apply()
    {
        UiCulture.Apply();
        // Metadata can be overridden once per type and process.
        if (Interlocked.Exchange(ref _applied, 1) != 0)
        {
            return;
        }

        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(UiCulture.Name)));
    }
}
