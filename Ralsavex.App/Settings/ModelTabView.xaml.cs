/*
 * The Model settings tab: the state of the GigaAM model bundled with the installer. The host sets
 * the DataContext to ModelTabViewModel; the code-behind only loads the XAML.
 */
using System.Windows.Controls;

namespace Ralsavex.App.Settings;

public partial class ModelTabView : UserControl
{
    public ModelTabView()
    {
        InitializeComponent();
    }
}
