/*
 * Code-behind for the OpenBotStep control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ralsavex.App.Onboarding.Steps;

public partial class OpenBotStep : UserControl
{
    public OpenBotStep()
    {
        InitializeComponent();
    }
}
