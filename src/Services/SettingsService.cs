/*
 * Stores AppSettings as indented JSON in a per-user application-data folder. Load reads the file
 * back, and Save writes it; neither one lets an exception escape.
 */
using System.IO;
using System.Text.Json;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

public sealed class SettingsService
{
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SysSignInspectorPro");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string SettingsPath => Path.Combine(DataFolder, "settings.json");

    /// <summary>
    /// Returns a fresh AppSettings when the file is missing, unreadable or malformed, or when it
    /// holds a JSON null, so callers get a usable object instead of an exception.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var loaded = JsonSerializer.Deserialize<AppSettings>(json);
                if (loaded != null) return loaded;
            }
        }
        catch
        {
            // ignore and fall back to defaults
        }

        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        try
        {
            // WriteAllText does not create folders, so the folder must exist before the first
            // save. A failure is silently dropped, and callers cannot tell whether the settings
            // were stored.
            Directory.CreateDirectory(DataFolder);
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // best effort
        }
    }
}
