/*
 * Code-behind for a settings control whose only logic opens a clicked hyperlink's address in the
 * shell's default handler and ignores launch failures.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace SysSignInspectorPro.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void OnLinkNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // Ignore shell errors (no default browser, etc.)
        }
        // Marking the request handled stops it routing any further.
        e.Handled = true;
    }
}
