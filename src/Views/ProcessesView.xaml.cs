/*
 * Code-behind that only loads the processes view layout.
 */
using System.Windows;
using System.Windows.Controls;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.ViewModels;

namespace SysSignInspectorPro.Views
{
    public partial class ProcessesView : UserControl
    {
        public ProcessesView()
        {
            InitializeComponent();
        }
    }
}
