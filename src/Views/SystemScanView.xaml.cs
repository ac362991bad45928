using System.Windows.Controls;
using SysSignInspectorPro.ViewModels;

namespace SysSignInspectorPro.Views;

public partial class SystemScanView : UserControl
{
    public SystemScanView()
    {
        InitializeComponent();

        // Whenever a new log line arrives, keep the view pinned to the bottom
        // so the user always sees the most recent activity.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
            {
                // The subscription is added on every DataContext change and never removed, so a
                // reassigned or repeated context adds more handlers.
                vm.LogEntries.CollectionChanged += (_, _) => LogScroll.ScrollToEnd();
            }
        };
    }
}
