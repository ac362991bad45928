/*
 * Modal single-line text prompt: Ask shows it over the main window and returns the trimmed text,
 * or null when cancelled, closed or left blank.
 */
using System.Windows;
using System.Windows.Input;

namespace SysSignInspectorPro.Views;

public partial class TextInputDialog : Window
{
    public string? Value { get; private set; }

    public TextInputDialog(string title, string message, string initialValue)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text   = title;
        MessageText.Text = message;
        InputBox.Text    = initialValue;

        // Focusing and selecting after Loaded lets typing replace the initial value at once.
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    /// <summary>Shows the dialog and returns the result, or null if cancelled.</summary>
    public static string? Ask(string title, string message, string initialValue = "")
    {
        var dlg = new TextInputDialog(title, message, initialValue)
        {
            Owner = Application.Current?.MainWindow
        };
        return dlg.ShowDialog() == true ? dlg.Value : null;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Value = InputBox.Text?.Trim();
        // Blank or whitespace input sets DialogResult false, so Ask returns null just as for
        // Cancel.
        DialogResult = !string.IsNullOrWhiteSpace(Value);
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape route through the same handlers as the buttons.
        if (e.Key == Key.Enter) OnOkClick(sender, e);
        else if (e.Key == Key.Escape) OnCancelClick(sender, e);
    }
}
