/*
 * Code-behind that only loads the network monitor layout.
 */
using System.Windows;
using System.Windows.Controls;
using SysSignInspectorPro.ViewModels;

namespace SysSignInspectorPro.Views
{
    public partial class NetworkMonitorView : UserControl
    {
        public NetworkMonitorView()
        {
            InitializeComponent();
        }
    }
}
