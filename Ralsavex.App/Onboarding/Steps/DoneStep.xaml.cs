/*
 * Code-behind for the DoneStep control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ralsavex.App.Onboarding.Steps;

public partial class DoneStep : UserControl
{
    public DoneStep()
    {
        InitializeComponent();
    }
}
