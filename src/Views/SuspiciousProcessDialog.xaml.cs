/*
 * Modal prompt asking what to do about a flagged process, returning Blocklist, Whitelist or
 * Ignore. Ask shows it over the main window, blocks in ShowDialog, then reads Result, which each
 * action button sets before closing. A separate button opens the file's VirusTotal page, using the
 * given hash or one computed from the path on click.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;

namespace SysSignInspectorPro.Views;

public partial class SuspiciousProcessDialog : Window
{
    private string _sha256;
    private readonly string _path;

    /// <summary>
    /// Keeps the enum's default value if the window is closed without an action button.
    /// </summary>
    public SuspiciousAction Result { get; private set; }

    public SuspiciousProcessDialog(string message, string sha256, string path)
    {
        InitializeComponent();
        MessageText.Text = message;

        _sha256 = sha256 ?? "";
        _path = path ?? "";

        // Enabled if a hash is known or the file exists, so one can be computed later.
        VirusTotalButton.IsEnabled = !string.IsNullOrEmpty(_sha256) ||
            (!string.IsNullOrEmpty(_path) && File.Exists(_path));
    }

    public static SuspiciousAction Ask(string message, string sha256, string path)
    {
        var dlg = new SuspiciousProcessDialog(message, sha256, path)
        {
            Owner = Application.Current?.MainWindow
        };
        dlg.ShowDialog();
        return dlg.Result;
    }

    private void OnBlocklistClick(object sender, RoutedEventArgs e)
    {
        Result = SuspiciousAction.Blocklist;
        Close();
    }

    private void OnWhitelistClick(object sender, RoutedEventArgs e)
    {
        Result = SuspiciousAction.Whitelist;
        Close();
    }

    private void OnIgnoreClick(object sender, RoutedEventArgs e)
    {
        Result = SuspiciousAction.Ignore;
        Close();
    }

    private void OnVirusTotalClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_sha256) && !string.IsNullOrEmpty(_path) && File.Exists(_path))
        {
            // Storing the hash means a later click skips rereading the file.
            _sha256 = TryComputeSha256(_path);
        }

        if (string.IsNullOrEmpty(_sha256))
        {
            MessageBox.Show(
                "Could not read the file to compute its hash (it may be locked). You can still upload the file manually at virustotal.com.",
                "VirusTotal", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo($"https://www.virustotal.com/gui/file/{_sha256}") { UseShellExecute = true });
        }
        catch { /* Ignore navigation errors when no default browser is available */ }
    }

    private static string TryComputeSha256(string path)
    {
        try
        {
            // Read, write and delete sharing lets the file be hashed while another process holds
            // it open.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(fs));
        }
        catch
        {
            // An empty hash makes the caller show the manual-upload message.
            return "";
        }
    }
}
