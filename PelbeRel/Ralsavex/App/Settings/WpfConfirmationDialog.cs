/*
 * Shows a modal yes/no window themed from application resources and returns true only when Yes
 * closes it. Confirm runs the dialog on the application's dispatcher thread, blocking a caller
 * from another thread until it closes. ShowCore owns the window to a visible main window, or else
 * centres it on screen as a topmost taskbar window. ConfirmationWindow builds its content in code
 * and looks up brushes, font and button styles by resource key, falling back when a key is
 * missing.
 */
using System.Windows;
using System.Windows.Automation;
using Ralsavex.Core.Settings;

namespace Ralsavex.App.Settings;

/// <summary>A themed yes/no modal for confirming an action.</summary>
public sealed class WpfConfirmationDialog : IConfirmationDialog
{
    public const string YesText = "Да";
    public const string NoText = "Нет";

    public bool Confirm(string title, string message)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without an Application, or when already on its thread, the dialog is shown directly;
        // Invoke waits for the result.
        return dispatcher is not null && !dispatcher.CheckAccess()
            ? dispatcher.Invoke(() => ShowCore(title, message))
            : ShowCore(title, message);
    }

    private static bool ShowCore(string title, string message)
    {
        var window = new ConfirmationWindow(title, message);
        // The main window can own the dialog only when it is loaded and visible, and never when it
        // is this window itself.
        if (Application.Current?.MainWindow is { IsLoaded: true, IsVisible: true } owner && owner != window)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // With no usable owner, Topmost and a taskbar entry keep the dialog from ending up
            // hidden behind other windows.
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Topmost = true;
            window.ShowInTaskbar = true;
        }

        // ShowDialog returns bool?, so closing the window without choosing gives false, the same
        // as No.
        return window.ShowDialog() == true;
    }
}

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
        // Resource references follow later theme changes; a missing key leaves the default value.
        SetResourceReference(BackgroundProperty, "CanvasBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        SetResourceReference(FontFamilyProperty, "FontUi");
        // FontSizeBody is applied only when the resource exists and is a double.
        if (TryFindResource("FontSizeBody") is double fontSize)
            FontSize = fontSize;

        var text = new System.Windows.Controls.TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20) };
        // Gives screen readers the message as the text block's name.
        AutomationProperties.SetName(text, message);
        // IsDefault makes Enter choose Yes, and IsCancel makes Esc close with No.
        var yes = new System.Windows.Controls.Button { Content = WpfConfirmationDialog.YesText, IsDefault = true, MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };
        var no = new System.Windows.Controls.Button { Content = WpfConfirmationDialog.NoText, IsCancel = true, MinWidth = 96 };
        ApplyStyle(yes, "PrimaryButton");
        ApplyStyle(no, "GhostButton");
        // Setting DialogResult on a modal window closes it and becomes ShowDialog's result.
        yes.Click += (_, _) => DialogResult = true;
        no.Click += (_, _) => DialogResult = false;

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        Content = new System.Windows.Controls.StackPanel
        {
            Margin = new Thickness(24, 20, 24, 20),
            Children = { text, buttons }
        };
        // Focus goes to Yes once loaded so the keyboard works without clicking.
        Loaded += (_, _) => yes.Focus();
    }

    /// <summary>
    /// Uses the named button style when the resource exists; otherwise only padding is set, so the
    /// text is not cramped.
    /// </summary>
    private void ApplyStyle(System.Windows.Controls.Button button, string key)
    {
        if (TryFindResource(key) is Style style)
            button.Style = style;
        else
            button.Padding = new Thickness(12, 4, 12, 4);
    }
}
