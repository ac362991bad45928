/*
 * Services view whose per-row button opens an actions menu for that row's service.
 */
using System.Windows;
using System.Windows.Controls;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.ViewModels;

namespace SysSignInspectorPro.Views
{
    public partial class ServicesView : UserControl
    {
        public ServicesView()
        {
            InitializeComponent();
        }

        private void OnOpenActionsClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu is ContextMenu menu)
            {
                // The view model comes in through Tag. The service is selected only when both the
                // Tag and the DataContext match, but the menu opens either way.
                if (button.Tag is MainViewModel vm
                    && button.DataContext is ServiceItem item)
                {
                    vm.SelectedService = item;
                }
                // Placing the menu on the button opens it under that button rather than at the
                // mouse pointer.
                menu.PlacementTarget = button;
                menu.IsOpen = true;
            }
        }
    }
}
