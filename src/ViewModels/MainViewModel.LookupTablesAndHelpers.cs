/*
 * Part of the main view model: a flow that deletes a WMI persistence object, plus static lookup
 * tables and small helpers. DeleteWmi runs these steps in order: confirmation, an extra prompt for
 * removals that are not High risk, elevation, backup, delete. On success it updates the WMI list,
 * counts and summary text. The lookup tables are static readonly, and every string set in them
 * compares case-insensitively. The clipboard commands fall back to the current selection when the
 * command parameter is not the expected item type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Views;
using MessageBox = System.Windows.MessageBox;

namespace SysSignInspectorPro.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// isRemove only changes the verb shown and whether the extra risk prompt runs; both paths end
    /// in the same Delete call.
    /// </summary>
    private void DeleteWmi(WmiPersistenceItem? item, bool isRemove)
    {
        if (item == null) return;
        var verb = isRemove ? "Remove" : "Disable";
        if (!ConfirmDialog.Ask(verb + " WMI object",
                $"{verb} the WMI {item.TypeDisplay} '{item.Name}'?\n\n" +
                $"Target / command: {item.TargetCommand}\nRisk: {item.RiskDisplay}\n\n" +
                "WMI subscription objects cannot be toggled off - this DELETES the object. " +
                "A JSON backup is exported first so it can be recreated manually if needed.\n\n" +
                "Only do this for objects you understand. Continue?", verb))
            return;
        // This second Yes/No appears only when removing an item ranked below WmiRisk.High; the
        // disable path and High-risk items skip it.
        if (isRemove && item.Risk < WmiRisk.High && MessageBox.Show(
                $"'{item.Name}' is not classified as High risk. Removing a legitimate WMI object can break software or Windows features. Are you absolutely sure you want to remove it?",
                "Confirm removal", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        if (!EnsureElevated($"Removing the WMI object '{item.Name}'")) return;

        // The backup is taken before Delete, but a null backup does not stop the deletion; it only
        // drops the backup path from the log and message.
        var backup = _wmi.Backup(item);
        if (backup != null) Log("WMI backup saved: " + backup);
        var (ok, msg) = _wmi.Delete(item);
        if (ok)
        {
            // The item leaves the list only after Delete reports success, and the counts are
            // raised before the summary is rebuilt from WmiTotal, WmiSuspicious and WmiHighRisk.
            WmiItems.Remove(item);
            RaiseWmiCounts();
            WmiSummary = $"{WmiTotal} WMI persistence item(s) - {WmiSuspicious} suspicious, {WmiHighRisk} high risk.";
            Log($"WMI object '{item.Name}' removed." + (backup != null ? " Backup: " + backup : ""));
            MessageBox.Show("WMI object removed." + (backup != null ? "\n\nBackup saved to:\n" + backup : ""),
                verb, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            Log($"Could not remove WMI object '{item.Name}': {msg}");
            // A non-elevated run whose failure message contains "denied" in any case is routed
            // back to the elevation prompt instead of showing the raw error.
            if (!IsElevatedMode && msg.Contains("denied", StringComparison.OrdinalIgnoreCase))
                EnsureElevated($"Removing the WMI object '{item.Name}'");
            else
                MessageBox.Show(msg, verb, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static readonly string[] NormalDriverDirs =
        { @"\System32\drivers", @"\System32\", @"\SysWOW64\", @"\Windows\", @"\Program Files\", @"\Program Files (x86)\" };
    private static readonly string[] SuspiciousDirs =
        { @"\Temp\", @"\Downloads\", @"\AppData\", @"\ProgramData\", @"\Users\Public\", @"\Tmp\" };
    private static readonly HashSet<string> KnownGoodPublishers = new(StringComparer.OrdinalIgnoreCase)
        { "Google LLC", "Google Inc.", "Microsoft Corporation", "Mozilla" };
    private static readonly string[] SuspiciousExtNames =
        { "search manager", "browser search", "cryptotab", "goobzo", "coupon",
          "video downloader pro", "pdf converter search", "free vpn", "security protection", "search by", "web search" };

    /// <summary>
    /// Keys here are port strings, while SuspiciousPorts and CommonPorts hold ints, so callers must
    /// look ports up by text in one and by number in the others. 3389 is both Medium here and
    /// present in CommonPorts.
    /// </summary>
    private static readonly Dictionary<string, FirewallRisk> RiskyPorts = new()
    {
        ["23"] = FirewallRisk.High, ["21"] = FirewallRisk.High, ["5900"] = FirewallRisk.High,
        ["3389"] = FirewallRisk.Medium, ["445"] = FirewallRisk.Medium, ["135"] = FirewallRisk.Medium,
        ["139"] = FirewallRisk.Medium, ["5985"] = FirewallRisk.Medium, ["5986"] = FirewallRisk.Medium,
    };
    private static readonly HashSet<int> SuspiciousPorts = new() { 6667, 4444, 1337, 31337, 8080, 9001, 1080 };
    private static readonly HashSet<int> CommonPorts = new() { 443, 80, 53, 123, 22, 25, 110, 143, 993, 995, 3389 };

    private static readonly HashSet<string> ProtectedAccounts = new(StringComparer.OrdinalIgnoreCase)
        { "Administrator", "DefaultAccount", "WDAGUtilityAccount", "SYSTEM", "LocalSystem" };
    private static readonly HashSet<string> BlockProtectedNames = new(StringComparer.OrdinalIgnoreCase)
        { "winlogon", "lsass", "csrss", "smss", "services", "svchost", "wininit", "system", "registry" };

    /// <summary>User has already reviewed this process (blocklisted or whitelisted).</summary>
    private static bool IsTrustListed(ProcessRecord r) => r.IsBlocklisted || r.IsWhitelisted;

    // CSV cell escaping: quote if it contains a comma, an existing quote or a line break.
    private static string CsvCell(string? v)
    {
        // A null value becomes empty, which contains none of the trigger characters and so comes
        // back unquoted.
        v ??= "";
        // Commas, quotes and line breaks force quoting; embedded quotes are doubled, so a"b
        // becomes "a""b".
        return v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }

    /// <summary>
    /// Only the file name is lowercased and tested, so "NSRL_Schema.sql" matches while a file
    /// inside a folder called schema does not.
    /// </summary>
    private static bool IsNsrlSchemaFile(string f) => Path.GetFileName(f).ToLowerInvariant().Contains("schema");

    private void CopyTaskCommand(object? p)
    {
        // If p is null or another type, the selected task is used; if both are null, null is
        // passed on to CopyToClipboard.
        CopyToClipboard((p as ScheduledTaskItem ?? SelectedScheduledTask)?.Command, "command");
    }
    private void CopyTaskPath(object? p)
    {
        CopyToClipboard((p as ScheduledTaskItem ?? SelectedScheduledTask)?.ActionPath, "path");
    }
    private void CopyTaskHash(object? p)
    {
        CopyToClipboard((p as ScheduledTaskItem ?? SelectedScheduledTask)?.Sha256, "hash");
    }
    private void CopyStartupPath(object? p)
    {
        // Same fallback as the task commands: the parameter wins, then SelectedStartupFolderItem.
        CopyToClipboard((p as StartupFolderItem ?? SelectedStartupFolderItem)?.Target, "path");
    }
    private void CopyStartupHash(object? p)
    {
        CopyToClipboard((p as StartupFolderItem ?? SelectedStartupFolderItem)?.Sha256, "hash");
    }
}
