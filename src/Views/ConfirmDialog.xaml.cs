using System.Windows;

namespace SysSignInspectorPro.Views;

/// <summary>
/// Yes/cancel question before a change to the system; Cancel is the default button, so Enter
/// does not confirm by accident.
/// </summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string title, string message, string confirmText)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
    }

    /// <summary>True only when the confirm button was pressed; Cancel, Escape and closing give false.</summary>
    public static bool Ask(string title, string message, string confirmText)
    {
        var dlg = new ConfirmDialog(title, message, confirmText)
        {
            Owner = Application.Current?.MainWindow
        };
        return dlg.ShowDialog() == true;
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
