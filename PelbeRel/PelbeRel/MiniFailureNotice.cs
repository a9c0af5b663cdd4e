/*
 * Shows at most one error box per process, with a startup or crash wording, a user-facing
 * description and the log folder.
 */
using System.Threading;
using System.Windows;
using Ralsavex.Core.Errors;

namespace PelbeRel;

internal static class MiniFailureNotice
{
    private static int _shown;

    public static void Show(Exception error, bool startup)
    {
        // Only the first caller on any thread passes, even if its box fails to show.
        if (Interlocked.Exchange(ref _shown, 1) != 0) return;
        try
        {
            var action = startup ? "PelbeRel не удалось запустить." : "PelbeRel завершится из-за ошибки.";
            MessageBox.Show(
                action + " " + UserFacing.Describe(error)
                + "\nЖурнал: " + MiniPaths.LogDirectory,
                "PelbeRel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
            // The real failure has already been logged; no secondary error path is possible.
        }
    }
}
