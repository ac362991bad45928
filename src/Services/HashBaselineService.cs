using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Keeps an SHA-256 baseline of seen executables. When a process reappears with a different
/// hash for the same path, the record is flagged <see cref="ProcessRecord.HashChanged"/>.
/// </summary>
public sealed class HashBaselineService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string BaselinePath => Path.Combine(SettingsService.DataFolder, "hashbaseline.json");

    /// <summary>Updates the baseline with current matches; returns the count of changed-hash flags.</summary>
    public int ApplyAndUpdate(IEnumerable<ProcessRecord> records)
    {
        var baseline = Load();
        var changed = 0;

        foreach (var record in records)
        {
            if (!record.HasPath || string.IsNullOrEmpty(record.Sha256))
            {
                continue;
            }

            // A path seen for the first time is never flagged; only a known path whose stored hash
            // differs, ignoring case, counts as changed.
            if (baseline.TryGetValue(record.Path, out var prior) &&
                !prior.Equals(record.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                record.HashChanged = true;
                changed++;
            }

            // Stored after the comparison, so the next run compares against this hash. A path
            // repeated within one call is checked against the earlier record's hash.
            baseline[record.Path] = record.Sha256;
        }

        // Saved even when nothing changed, so new paths are remembered.
        Save(baseline);
        return changed;
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(BaselinePath))
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(BaselinePath));
                if (dict is not null)
                {
                    // Rewrapping with OrdinalIgnoreCase makes later path lookups case-insensitive;
                    // the deserialized dictionary uses the default ordinal comparer. If stored
                    // keys differ only by case, the constructor throws, and the catch falls back
                    // to an empty baseline.
                    return new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch
        {
            // Corrupt baseline — start fresh.
        }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private static void Save(Dictionary<string, string> baseline)
    {
        try
        {
            Directory.CreateDirectory(SettingsService.DataFolder);
            File.WriteAllText(BaselinePath, JsonSerializer.Serialize(baseline, JsonOptions));
        }
        catch
        {
            // Non-fatal.
        }
    }
}
