/*
 * The Connection settings tab: server address and status, pairing, recordings without a server
 * address, logging, crash reports and the diagnostics archive. The host sets the DataContext to
 * ConnectionTabViewModel; the code-behind only loads the XAML.
 */
using System.Windows.Controls;

namespace Ralsavex.App.Settings;

public partial class ConnectionTabView : UserControl
{
    public ConnectionTabView()
    {
        InitializeComponent();
    }
}
