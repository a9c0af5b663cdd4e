/*
 * Code-behind that moves keyboard focus into NameBox, the user-name text box, each time the
 * control becomes visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Ralsavex.App.Onboarding.Steps;

public partial class EnterNameStep : UserControl
{
    public EnterNameStep()
    {
        InitializeComponent();
        // The step lives in a Visible/Collapsed ContentControl, never actually unloaded,
        // so Loaded/FocusManager fire only once — focus follows the step's visibility.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                // Focus is queued at Input priority so it runs after pending layout work, and
                // IsVisible is checked again because the step may be collapsed before the queued
                // call runs.
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsVisible)
                    {
                        NameBox.Focus();
                    }
                }, DispatcherPriority.Input);
            }
        };
    }
}
