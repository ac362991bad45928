using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Explicit whitelist/blocklist entries:
/// %ProgramData%\SysSignInspectorPro\whitelist.json and ...\blocklist.json.
/// </summary>
public sealed class TrustListService
{
    /// <summary>
    /// Enum values are written and read as names rather than numbers, so list files stay readable
    /// and survive reordering of enum members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string WhitelistPath => Path.Combine(SettingsService.DataFolder, "whitelist.json");
    private static string BlocklistPath => Path.Combine(SettingsService.DataFolder, "blocklist.json");

    public List<WhitelistEntry> LoadWhitelist() => LoadFile<WhitelistEntry>(WhitelistPath);

    public List<BlocklistEntry> LoadBlocklist() => LoadFile<BlocklistEntry>(BlocklistPath);

    public string? SaveWhitelist(IEnumerable<WhitelistEntry> entries) => SaveFile(WhitelistPath, entries);

    public string? SaveBlocklist(IEnumerable<BlocklistEntry> entries) => SaveFile(BlocklistPath, entries);

    public void ExportTo<T>(string filePath, IEnumerable<T> entries) =>
        File.WriteAllText(filePath, JsonSerializer.Serialize(entries.ToList(), JsonOptions));

    /// <summary>
    /// A file containing the JSON literal null imports as an empty list; malformed JSON throws to
    /// the caller.
    /// </summary>
    public List<T> ImportFrom<T>(string filePath) =>
        JsonSerializer.Deserialize<List<T>>(File.ReadAllText(filePath), JsonOptions) ?? new List<T>();

    /// <summary>
    /// A missing, unreadable or malformed file yields an empty list, never an exception; callers
    /// cannot tell "no entries" from "corrupt file".
    /// </summary>
    internal static List<T> LoadFile<T>(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), JsonOptions) ?? new List<T>();
        }
        catch
        {
            // corrupt list file - start fresh
        }
        return new List<T>();
    }

    /// <summary>
    /// Never throws: a save that hits a locked or read-only file leaves the old file and returns
    /// the reason (null when saved), which the trust lists report and history ignores.
    /// </summary>
    internal static string? SaveFile<T>(string path, IEnumerable<T> entries)
    {
        try
        {
            Directory.CreateDirectory(SettingsService.DataFolder);
            File.WriteAllText(path, JsonSerializer.Serialize(entries.ToList(), JsonOptions));
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
