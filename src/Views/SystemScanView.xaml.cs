using System.Collections.Specialized;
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
        DataContextChanged += (_, e) =>
        {
            // The handler moves from the old context to the new one, so a reassigned context
            // neither adds a second handler nor keeps the view alive from the old view model.
            if (e.OldValue is MainViewModel old)
                old.LogEntries.CollectionChanged -= OnLogEntriesChanged;
            if (e.NewValue is MainViewModel vm)
                vm.LogEntries.CollectionChanged += OnLogEntriesChanged;
        };
    }

    private void OnLogEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e) => LogScroll.ScrollToEnd();
}
