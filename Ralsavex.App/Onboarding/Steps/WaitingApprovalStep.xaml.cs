/*
 * Code-behind for the WaitingApprovalStep control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ralsavex.App.Onboarding.Steps;

public partial class WaitingApprovalStep : UserControl
{
    public WaitingApprovalStep()
    {
        InitializeComponent();
    }
}
