/*
 * Code-behind of the main window. The view model comes from DI; the window re-reads the pairing
 * state each time it is shown, asks DWM for the dark title bar once its handle exists, and hides
 * instead of closing, so the app keeps running in the tray. It is also the IMainWindowController
 * the tray and the coordinators bring it up through.
 */
using System.ComponentModel;
using System.Windows;

namespace Ralsavex.App.Main;

public partial class MainWindow : Window, IMainWindowController
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        // The handle exists from SourceInitialized on, before the first paint.
        SourceInitialized += (_, _) => Win11Chrome.Apply(this);
        IsVisibleChanged += OnIsVisibleChanged;
    }

    /// <summary>Safe from any thread: the work is passed to this window's dispatcher.</summary>
    public void ShowAndActivate()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(ShowAndActivate);
            return;
        }

        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    /// <summary>
    /// Closing only hides the window; the app ends from the tray. When the application shuts
    /// down, WPF closes its windows regardless of this cancel.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        e.Cancel = true;
        Hide();
    }

    private async void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true)
        {
            return;
        }

        // HydrateAsync handles its own read failures; this only guards the async void.
        try
        {
            await _viewModel.HydrateAsync();
        }
        catch (Exception)
        {
        }
    }
}
