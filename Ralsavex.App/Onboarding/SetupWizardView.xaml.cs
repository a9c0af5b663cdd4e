/*
 * The wizard page of the main window: a header with the step indicator and a close button, and the
 * seven step views, of which the one matching SetupWizardViewModel.Step is visible. The host sets
 * the DataContext to the wizard's view model; the code-behind only loads the XAML.
 */
using System.Windows.Controls;

namespace Ralsavex.App.Onboarding;

public partial class SetupWizardView : UserControl
{
    public SetupWizardView()
    {
        InitializeComponent();
    }
}
