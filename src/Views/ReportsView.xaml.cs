/*
 * Code-behind that only loads the reports layout.
 */
using System.Windows.Controls;

namespace SysSignInspectorPro.Views
{
    public partial class ReportsView : UserControl
    {
        public ReportsView()
        {
            InitializeComponent();
        }
    }
}
