/*
 * Shows a modal Yes/No confirmation built in code. A call from a background thread is marshaled to
 * the WPF dispatcher. The dialog is owned by the main window when that window is shown; otherwise
 * it opens topmost and centered on screen.
 */
using System.Windows;
using Ralsavex.Core.Settings;

namespace Ralsavex.App.Settings;

/// <summary>
/// Yes/No confirmation dialog with Russian button labels.
///
/// Must be shown on the UI thread: a call from a background thread is
/// marshaled to the dispatcher instead of crashing on a null MainWindow or
/// blocking ShowDialog on a pool thread.
/// </summary>
public sealed class WpfConfirmationDialog : IConfirmationDialog
{
    public const string YesText = "Да";
    public const string NoText = "Нет";

    public bool Confirm(string title, string message)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no WPF Application, or when already on the UI thread, the dialog is shown directly
        // on the calling thread.
        return dispatcher is not null && !dispatcher.CheckAccess()
            ? dispatcher.Invoke(() => ShowCore(title, message))
            : ShowCore(title, message);
    }

    private static bool ShowCore(string title, string message)
    {
        var dialog = new ConfirmationWindow(title, message);
        var owner = Application.Current?.MainWindow;
        // Application.MainWindow can be the dialog itself when it is the first window created, and
        // a window cannot own itself. An owner that is hidden or not yet loaded is also skipped.
        if (owner is not null && owner.IsLoaded && owner.IsVisible && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // With no usable owner, Topmost and a taskbar entry keep the dialog from opening
            // hidden behind other windows.
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Topmost = true;
            dialog.ShowInTaskbar = true;
        }

        // ShowDialog returns a nullable bool. Closing the window any other way than with Yes gives
        // false.
        return dialog.ShowDialog() == true;
    }
}

/// <summary>
/// Builds its layout in code and takes brushes, font and button styles from application resources
/// by key.
/// </summary>
internal sealed class ConfirmationWindow : Window
{
    public ConfirmationWindow(string title, string message)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        MinWidth = 360;
        MaxWidth = 520;
        // Resource references resolve at runtime; a missing key leaves the default value.
        SetResourceReference(BackgroundProperty, "CanvasBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        SetResourceReference(FontFamilyProperty, "FontUi");
        // FontSizeBody is applied only if it resolves to a double.
        if (TryFindResource("FontSizeBody") is double fontSize)
        {
            FontSize = fontSize;
        }

        var text = new System.Windows.Controls.TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 20)
        };
        // The message is also set as the accessible name for screen readers.
        System.Windows.Automation.AutomationProperties.SetName(text, message);
        var yes = new System.Windows.Controls.Button
        {
            Content = WpfConfirmationDialog.YesText,
            IsDefault = true,
            MinWidth = 96,
            Margin = new Thickness(0, 0, 8, 0)
        };
        var no = new System.Windows.Controls.Button
        {
            Content = WpfConfirmationDialog.NoText,
            IsCancel = true,
            MinWidth = 96
        };
        ApplyStyle(yes, "PrimaryButton");
        ApplyStyle(no, "GhostButton");
        // Setting DialogResult closes the modal window. IsDefault maps Enter to Yes, and IsCancel
        // maps Escape to No.
        yes.Click += (_, _) => DialogResult = true;
        no.Click += (_, _) => DialogResult = false;

        var actions = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        actions.Children.Add(yes);
        actions.Children.Add(no);
        var stack = new System.Windows.Controls.StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        stack.Children.Add(text);
        stack.Children.Add(actions);
        Content = stack;
        // Focus moves to Yes once the window has loaded.
        Loaded += (_, _) => yes.Focus();
    }

    private void ApplyStyle(System.Windows.Controls.Button button, string key)
    {
        if (TryFindResource(key) is Style style)
        {
            button.Style = style;
            return;
        }

        // Fallback when the style key is missing: padding only, so the button still has space
        // around its text.
        button.Padding = new Thickness(12, 4, 12, 4);
    }
}
