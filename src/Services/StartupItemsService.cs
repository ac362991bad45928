using System.IO;
using Microsoft.Win32;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Startup Manager: the registry Run keys and the two Startup folders. Entries are switched on
/// and off the way Task Manager does it, through Explorer's StartupApproved values, so the entry
/// itself is never removed.
/// </summary>
public sealed class StartupItemsService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32Key = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    /// <summary>Runs from the view-model constructor, so every source is read best effort.</summary>
    public List<StartupItem> Enumerate()
    {
        var items = new List<StartupItem>();
        ReadRun(Registry.CurrentUser, RunKey, StartupSource.HkcuRun, items);
        // The 64-bit view is opened explicitly so a 32-bit process does not get redirected to
        // WOW6432Node, which is read separately as the 32-bit Run key.
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            ReadRun(hklm, RunKey, StartupSource.HklmRun, items);
            ReadRun(hklm, Run32Key, StartupSource.HklmRun32, items);
        }
        catch { }
        ReadFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup), StartupSource.StartupFolderUser, items);
        ReadFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), StartupSource.StartupFolderCommon, items);
        return items;
    }

    /// <summary>
    /// Writes the StartupApproved value for the entry; Item1 is success, Item2 the message.
    /// </summary>
    public (bool, string) SetEnabled(StartupItem item, bool enabled)
    {
        try
        {
            var (hive, sub) = ApprovedLocation(item.Source);
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = root.CreateSubKey(ApprovedKey + "\\" + sub, writable: true);
            key.SetValue(item.Name, ApprovedBytes(enabled, DateTime.UtcNow), RegistryValueKind.Binary);
            item.Enabled = enabled;
            return (true, enabled ? "Enabled." : "Disabled.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Disables every enabled entry that starts the given file; entries it cannot change (e.g.
    /// machine-wide ones without elevation) are skipped.
    /// </summary>
    public int DisableByExePath(string exePath)
    {
        int n = 0;
        foreach (var item in Enumerate())
        {
            if (item.Enabled && string.Equals(item.ExePath, exePath, StringComparison.OrdinalIgnoreCase)
                && SetEnabled(item, false).Item1)
                n++;
        }
        return n;
    }

    /// <summary>
    /// Explorer and Task Manager treat an odd first byte (03) as disabled and an even one (02)
    /// as enabled; a missing value means the entry was never switched off.
    /// </summary>
    internal static bool IsApprovedEnabled(byte[]? data) => data is not { Length: > 0 } || (data[0] & 1) == 0;

    /// <summary>
    /// The 12-byte layout Task Manager writes: the flag, three zero bytes, then the time the
    /// entry was disabled as a FILETIME (zero when enabled).
    /// </summary>
    internal static byte[] ApprovedBytes(bool enabled, DateTime utcNow)
    {
        var data = new byte[12];
        data[0] = enabled ? (byte)0x02 : (byte)0x03;
        if (!enabled) BitConverter.GetBytes(utcNow.ToFileTimeUtc()).CopyTo(data, 4);
        return data;
    }

    private static void ReadRun(RegistryKey root, string path, StartupSource source, List<StartupItem> items)
    {
        try
        {
            using var run = root.OpenSubKey(path, writable: false);
            if (run == null) return;
            var approved = ReadApproved(root, ApprovedLocation(source).sub);
            foreach (var name in run.GetValueNames())
            {
                // The unnamed default value is not a startup entry.
                if (string.IsNullOrEmpty(name)) continue;
                var command = run.GetValue(name)?.ToString() ?? "";
                var exe = WindowsServicesService.ExtractExePath(command);
                items.Add(new StartupItem
                {
                    Name = name,
                    Command = command,
                    ExePath = exe,
                    Publisher = ScheduledTasksService.ReadPublisher(exe),
                    Source = source,
                    Enabled = IsApprovedEnabled(approved.GetValueOrDefault(name)),
                });
            }
        }
        catch { }
    }

    private static void ReadFolder(string folder, StartupSource source, List<StartupItem> items)
    {
        try
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            var hive = ApprovedLocation(source).hive;
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            var approved = ReadApproved(root, "StartupFolder");
            foreach (var file in Directory.GetFiles(folder))
            {
                var name = Path.GetFileName(file);
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                string command = file;
                string? exe = file;
                if (StartupFoldersService.TypeOf(file) == "Shortcut")
                {
                    var (target, args) = StartupFoldersService.ResolveShortcut(file);
                    exe = string.IsNullOrWhiteSpace(target) ? null : Environment.ExpandEnvironmentVariables(target);
                    if (exe != null) command = string.IsNullOrEmpty(args) ? target : $"\"{target}\" {args}";
                }
                items.Add(new StartupItem
                {
                    // Explorer keys the StartupApproved value by the file name, so Name keeps the
                    // extension and SetEnabled can use it as is.
                    Name = name,
                    Command = command,
                    ExePath = exe,
                    Publisher = ScheduledTasksService.ReadPublisher(exe),
                    Source = source,
                    Enabled = IsApprovedEnabled(approved.GetValueOrDefault(name)),
                });
            }
        }
        catch { }
    }

    private static Dictionary<string, byte[]?> ReadApproved(RegistryKey root, string sub)
    {
        var map = new Dictionary<string, byte[]?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var key = root.OpenSubKey(ApprovedKey + "\\" + sub, writable: false);
            if (key == null) return map;
            foreach (var name in key.GetValueNames()) map[name] = key.GetValue(name) as byte[];
        }
        catch { }
        return map;
    }

    private static (RegistryHive hive, string sub) ApprovedLocation(StartupSource source) => source switch
    {
        StartupSource.HkcuRun => (RegistryHive.CurrentUser, "Run"),
        StartupSource.HklmRun => (RegistryHive.LocalMachine, "Run"),
        StartupSource.HklmRun32 => (RegistryHive.LocalMachine, "Run32"),
        StartupSource.StartupFolderUser => (RegistryHive.CurrentUser, "StartupFolder"),
        _ => (RegistryHive.LocalMachine, "StartupFolder"),
    };
}
