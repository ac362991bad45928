/*
 * Scheduled-tasks view whose only logic selects a row when it is right-clicked.
 */
using System.Windows;
using System.Windows.Controls;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.ViewModels;

namespace SysSignInspectorPro.Views
{
    public partial class ScheduledTasksView : UserControl
    {
        public ScheduledTasksView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selects the right-clicked row, so the selection follows a right-click just as it follows
        /// a left-click.
        /// </summary>
        private void OnRowRightClick(object sender, RoutedEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                row.IsSelected = true;
            }
        }
    }
}
