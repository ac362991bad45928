using System.IO;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Scan history in %APPDATA%\SysSignInspectorPro\history.json, read and written the way the
/// trust lists are: a missing or corrupt file reads as empty, and writes are best effort. Every
/// summary is kept; the view model trims only its in-memory copy.
/// </summary>
public sealed class HistoryService
{
    private static string HistoryPath => Path.Combine(SettingsService.DataFolder, "history.json");

    /// <summary>Newest first, the order the history list shows.</summary>
    public IEnumerable<ScanSummary> Load() =>
        TrustListService.LoadFile<ScanSummary>(HistoryPath).OrderByDescending(s => s.Timestamp).ToList();

    public void Append(ScanSummary summary)
    {
        var all = TrustListService.LoadFile<ScanSummary>(HistoryPath);
        all.Add(summary);
        TrustListService.SaveFile(HistoryPath, all);
    }

    public void Clear()
    {
        try { File.Delete(HistoryPath); }
        catch { /* locked file - the history stays until the next attempt */ }
    }
}
