using System.Windows;
using System.Windows.Controls;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.ViewModels;

namespace SysSignInspectorPro.Views;

public partial class WmiPersistenceView : UserControl
{
    public WmiPersistenceView()
    {
        InitializeComponent();
    }

    // Opens the row's action menu. The menu is bound to the view model via the
    // button's Tag because ContextMenus don't inherit the DataGrid's DataContext.
    private void OnOpenActionsClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is not { } menu)
            return;

        // Selecting the row's item first makes the menu commands act on this row, not the
        // previously selected one.
        if (button.Tag is MainViewModel vm && button.DataContext is WmiPersistenceItem item)
        {
            vm.SelectedWmiItem = item;
        }

        // Setting PlacementTarget anchors the menu under the button on a left click, which does
        // not open context menus by itself.
        menu.PlacementTarget = button;
        menu.IsOpen = true;
    }
}
