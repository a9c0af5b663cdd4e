/*
 * The two notices Program.Main shows when a run ends in failure: the start failed, or the running
 * app stopped on an internal error. Both name the log folder. Showing a notice never throws.
 */
using System.Windows;
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;
using Serilog;

namespace Ralsavex.App.Lifecycle;

/// <summary>Message boxes for a failed start and for an unexpected stop.</summary>
public static class StartupFailureDialog
{
    /// <summary>The app did not start; the text names the cause found in <paramref name="ex"/>.</summary>
    public static void ShowStartFailed(Exception ex) =>
        Show(StartupFailureText.Describe(ex, RalsavexPaths.LogDirectory), StartupFailureText.Title);

    /// <summary>The app was running and stopped on an error it could not recover from.</summary>
    public static void ShowStoppedUnexpectedly() =>
        Show(StartupFailureText.DescribeUnexpectedStop(RalsavexPaths.LogDirectory), StartupFailureText.StoppedTitle);

    private static void Show(string text, string title)
    {
        try
        {
            MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failure notice could not be shown");
        }
    }
}
