using System.IO;
using System.Text.Json;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Scan history in %APPDATA%\SysSignInspectorPro\history.json. Every summary is kept; the view
/// model trims only its in-memory copy.
/// </summary>
public sealed class HistoryService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string HistoryPath => Path.Combine(SettingsService.DataFolder, "history.json");

    /// <summary>Newest first, the order the history list shows.</summary>
    public IEnumerable<ScanSummary> Load() => ReadAll().OrderByDescending(s => s.Timestamp).ToList();

    public void Append(ScanSummary summary)
    {
        var all = ReadAll();
        all.Add(summary);
        try
        {
            Directory.CreateDirectory(SettingsService.DataFolder);
            File.WriteAllText(HistoryPath, JsonSerializer.Serialize(all, JsonOptions));
        }
        catch
        {
            // best-effort persistence
        }
    }

    public void Clear()
    {
        try { File.Delete(HistoryPath); }
        catch { /* locked file - the history stays until the next attempt */ }
    }

    /// <summary>
    /// A missing, unreadable or malformed file reads as empty, so a corrupt history never blocks
    /// startup; the next Append then overwrites it.
    /// </summary>
    private static List<ScanSummary> ReadAll()
    {
        try
        {
            if (File.Exists(HistoryPath))
                return JsonSerializer.Deserialize<List<ScanSummary>>(File.ReadAllText(HistoryPath), JsonOptions) ?? new List<ScanSummary>();
        }
        catch
        {
            // corrupt history file - start fresh
        }
        return new List<ScanSummary>();
    }
}
