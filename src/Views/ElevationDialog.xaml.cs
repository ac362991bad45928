using System.Windows;

namespace SysSignInspectorPro.Views;

/// <summary>
/// Offered once at start when the program is not elevated; closing it counts as Continue.
/// </summary>
public partial class ElevationDialog : Window
{
    public ElevationChoice Result { get; private set; }

    public ElevationDialog()
    {
        InitializeComponent();
    }

    private void OnRestartClick(object sender, RoutedEventArgs e) => Choose(ElevationChoice.Restart);

    private void OnContinueClick(object sender, RoutedEventArgs e) => Choose(ElevationChoice.Continue);

    private void OnExitClick(object sender, RoutedEventArgs e) => Choose(ElevationChoice.Exit);

    private void Choose(ElevationChoice choice)
    {
        Result = choice;
        Close();
    }
}
