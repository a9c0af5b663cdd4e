/*
 * Code-behind for the FailedStep control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ralsavex.App.Onboarding.Steps;

public partial class FailedStep : UserControl
{
    public FailedStep()
    {
        InitializeComponent();
    }
}
