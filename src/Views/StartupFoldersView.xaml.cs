using System.Windows;
using System.Windows.Controls;

namespace SysSignInspectorPro.Views;

public partial class StartupFoldersView : UserControl
{
    public StartupFoldersView()
    {
        // Loads the XAML-defined grid; the right-click handler relies on its rows being created.
        InitializeComponent();
    }

    // Selecting the row on right-click makes the context menu act on the row
    // that was actually right-clicked.
    private void OnRowRightClick(object sender, RoutedEventArgs e)
    {
        if (sender is DataGridRow row)
        {
            row.IsSelected = true;
        }
    }
}
