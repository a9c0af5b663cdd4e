/*
 * The WPF window behind the tray's last-failure item: the whole error text in a read-only,
 * scrollable box, a copy button, and the retry / reveal buttons when the coordinator offers them.
 * A button closes the window before it runs its action. Built on the UI thread; a call from
 * another thread is queued there.
 */
using System.Windows;
using System.Windows.Controls;
using Serilog;

namespace Ralsavex.App.Tray;

/// <summary>Shows the last failure in a small non-modal window.</summary>
public sealed class WpfLastFailureDialog : ILastFailureDialog
{
    /// <summary>
    /// Show looks up the WPF application's dispatcher and either runs ShowCore at once or queues it
    /// there with BeginInvoke, in which case it returns before any window exists. ShowCore builds
    /// the window in code, with no XAML. It adds a button for each non-null action through
    /// ActionButton, so the caller decides which choices appear by passing null or an action.
    /// </summary>
    public void Show(string text, Action? retry, Action? reveal)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without a current WPF application there is no UI thread to build on, so the failure text
        // is dropped without any log.
        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // Anything ShowCore throws here is raised on the dispatcher thread, not to the caller
            // of Show.
            dispatcher.BeginInvoke(() => ShowCore(text, retry, reveal));
            return;
        }

        ShowCore(text, retry, reveal);
    }

    private static void ShowCore(string text, Action? retry, Action? reveal)
    {
        // Only the width is fixed; the height follows the text box, which is capped at 300 before
        // it scrolls, plus the button row.
        var window = new Window
        {
            Title = "Ralsavex — последняя ошибка",
            Width = 520,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true,
            Topmost = true,
        };

        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 300,
            Margin = new Thickness(0, 0, 0, 12),
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The buttons appear left to right as retry, reveal, copy and close, packed to the right
        // edge.
        if (retry is not null)
        {
            buttons.Children.Add(ActionButton(window, "Повторить", retry));
        }

        if (reveal is not null)
        {
            buttons.Children.Add(ActionButton(window, "Открыть папку", reveal));
        }

        var copy = new Button { Content = "Скопировать", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        copy.Click += (_, _) =>
        {
            try
            {
                // Setting the clipboard can fail while another process holds it, so the failure is
                // only logged and the window stays open.
                Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Last failure text could not be copied");
            }
        };
        buttons.Children.Add(copy);
        // IsCancel lets Escape press this button.
        var close = new Button { Content = "Закрыть", IsCancel = true, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => window.Close();
        buttons.Children.Add(close);

        var content = new StackPanel { Margin = new Thickness(16) };
        content.Children.Add(box);
        content.Children.Add(buttons);
        window.Content = content;
        window.Show();
        window.Activate();
    }

    private static Button ActionButton(Window window, string caption, Action action)
    {
        var button = new Button { Content = caption, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        button.Click += (_, _) =>
        {
            // Because the window closes first, it is gone even when the action throws, and that
            // exception is logged rather than passed on.
            window.Close();
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Last failure action {Caption} failed", caption);
            }
        };
        return button;
    }
}
