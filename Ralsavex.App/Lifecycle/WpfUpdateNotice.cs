/*
 * Shows the user a line about an update or rollback they asked for (that it waits for the
 * recording, that there is no version to go back to). A call from a background thread is marshaled
 * to the WPF dispatcher.
 */
using System.Windows;

namespace Ralsavex.App.Lifecycle;

/// <summary>Сообщение пользователю об обновлении.</summary>
public interface IUpdateNotice
{
    void Show(string message);
}

/// <summary>A plain information message box.</summary>
public sealed class WpfUpdateNotice : IUpdateNotice
{
    public void Show(string message)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ShowCore(message));
        }
        else
        {
            ShowCore(message);
        }
    }

    private static void ShowCore(string message) =>
        MessageBox.Show(message, "Ralsavex", MessageBoxButton.OK, MessageBoxImage.Information);
}
