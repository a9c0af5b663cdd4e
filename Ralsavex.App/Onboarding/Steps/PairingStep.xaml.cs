/*
 * Code-behind for the PairingStep control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ralsavex.App.Onboarding.Steps;

public partial class PairingStep : UserControl
{
    public PairingStep()
    {
        InitializeComponent();
    }
}
