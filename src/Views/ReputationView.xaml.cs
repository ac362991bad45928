/*
 * Code-behind that only loads the reputation view layout.
 */
using System.Windows;
using System.Windows.Controls;
using SysSignInspectorPro.ViewModels;

namespace SysSignInspectorPro.Views
{
    public partial class ReputationView : UserControl
    {
        public ReputationView()
        {
            InitializeComponent();
        }
    }
}
