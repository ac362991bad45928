using System.Windows;
using System.Windows.Controls;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.ViewModels;

namespace SysSignInspectorPro.Views
{
    public partial class RemoteAccessAuditView : UserControl
    {
        public RemoteAccessAuditView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the row's actions menu under its button, selecting the row's
        /// audit item first when the owner view model rides in Tag.
        /// </summary>
        private void OnOpenActionsClick(object sender, RoutedEventArgs e)
        {
            // Buttons without a context menu are ignored.
            if (sender is not Button button
                || button.ContextMenu is not ContextMenu menu)
            {
                return;
            }

            // With no view model in Tag the menu still opens, but the selection is not changed, so
            // menu commands act on whatever audit was selected before.
            if (button.Tag is MainViewModel vm
                && button.DataContext is RemoteAccessAuditItem item)
            {
                vm.SelectedAudit = item;
            }
            // Placed against the button so a left click opens the menu under it, not at the mouse
            // pointer.
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }
}
