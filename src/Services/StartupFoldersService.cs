using System.IO;
using System.Runtime.InteropServices;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Lists the current-user and all-users Startup folders and enables/disables an item by moving
/// its file into or out of a "Disabled" subfolder, so nothing is ever deleted.
/// </summary>
public sealed class StartupFoldersService
{
    private const string DisabledFolder = "Disabled";

    private static readonly string[] Interpreters = { "powershell", "pwsh", "cmd", "wscript", "cscript", "mshta" };
    private static readonly string[] HiddenMarkers = { "hidden", "-enc", "bypass", "-nop", "iex" };

    public List<StartupFolderItem> Enumerate() =>
        Enumerate(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                  Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));

    /// <summary>
    /// The two folders are parameters so the listing can be pointed at any folder.
    /// </summary>
    internal List<StartupFolderItem> Enumerate(string currentUserFolder, string allUsersFolder)
    {
        var items = new List<StartupFolderItem>();
        AddFolder(currentUserFolder, StartupScope.CurrentUser, items);
        AddFolder(allUsersFolder, StartupScope.AllUsers, items);
        return items;
    }

    public (bool ok, string msg) Disable(StartupFolderItem item) =>
        Move(item, Path.Combine(item.StartupFolderPath, DisabledFolder), enabled: false);

    public (bool ok, string msg) Enable(StartupFolderItem item) =>
        Move(item, item.StartupFolderPath, enabled: true);

    private static void AddFolder(string folder, StartupScope scope, List<StartupFolderItem> items)
    {
        // An empty path means the folder is unknown on this account (GetFolderPath gives "").
        if (string.IsNullOrEmpty(folder)) return;
        AddFiles(folder, folder, scope, enabled: true, items);
        AddFiles(Path.Combine(folder, DisabledFolder), folder, scope, enabled: false, items);
    }

    private static void AddFiles(string dir, string startupFolder, StartupScope scope, bool enabled, List<StartupFolderItem> items)
    {
        string[] files;
        try
        {
            if (!Directory.Exists(dir)) return;
            files = Directory.GetFiles(dir);
        }
        catch { return; }

        foreach (var file in files)
        {
            // desktop.ini only carries the folder's localized name; Explorer never runs it.
            if (Path.GetFileName(file).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            try { items.Add(Build(file, startupFolder, scope, enabled)); } catch { }
        }
    }

    private static StartupFolderItem Build(string file, string startupFolder, StartupScope scope, bool enabled)
    {
        var type = TypeOf(file);
        var item = new StartupFolderItem
        {
            Name = Path.GetFileName(file),
            Type = type,
            DiskPath = file,
            StartupFolderPath = startupFolder,
            Scope = scope,
            Enabled = enabled,
            Target = file,
            TargetPath = file,
        };

        if (type == "Shortcut")
        {
            var (target, args) = ResolveShortcut(file);
            item.Target = target;
            item.Arguments = args;
            item.TargetPath = string.IsNullOrWhiteSpace(target) ? null : Environment.ExpandEnvironmentVariables(target);
        }
        else if (type == "URL")
        {
            // An Internet shortcut is an INI file; its URL= line is what runs at logon. An
            // unreadable file keeps its row, with the file itself as the target.
            try
            {
                var url = File.ReadLines(file).FirstOrDefault(l => l.StartsWith("URL=", StringComparison.OrdinalIgnoreCase));
                if (url != null) item.Target = url[4..].Trim();
            }
            catch { }
        }

        item.TargetExists = item.TargetPath != null && File.Exists(item.TargetPath);
        item.Publisher = ScheduledTasksService.ReadPublisher(item.TargetExists ? item.TargetPath : null);
        item.UsesHiddenInterpreter = UsesHiddenInterpreter(item.TargetPath, item.Arguments);
        return item;
    }

    internal static string TypeOf(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".lnk" => "Shortcut",
        ".exe" or ".com" or ".scr" or ".pif" => "Executable",
        ".bat" or ".cmd" or ".ps1" or ".vbs" or ".vbe" or ".js" or ".jse" or ".wsf" or ".wsh" or ".hta" => "Script",
        ".url" => "URL",
        _ => "File"
    };

    /// <summary>
    /// An interpreter started with hiding, encoding or policy-bypass switches is the usual shape
    /// of a malicious logon shortcut; the interpreter alone is not.
    /// </summary>
    internal static bool UsesHiddenInterpreter(string? targetPath, string arguments)
    {
        if (string.IsNullOrEmpty(targetPath) || string.IsNullOrEmpty(arguments)) return false;
        // The target may be a Windows path, so the file name is cut at the last backslash here
        // rather than with Path, which splits on '/' only outside Windows.
        var name = targetPath[(targetPath.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
        var stem = Path.GetFileNameWithoutExtension(name);
        return Interpreters.Contains(stem, StringComparer.OrdinalIgnoreCase)
               && HiddenMarkers.Any(m => arguments.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads a .lnk through WScript.Shell; an unreadable shortcut gives empty target and
    /// arguments, which the caller shows as a broken entry.
    /// </summary>
    internal static (string target, string args) ResolveShortcut(string lnkPath)
    {
        dynamic? shell = null;
        dynamic? link = null;
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return ("", "");
            shell = Activator.CreateInstance(type);
            if (shell is null) return ("", "");
            link = shell.CreateShortcut(lnkPath);
            return ((string?)link.TargetPath ?? "", (string?)link.Arguments ?? "");
        }
        catch { return ("", ""); }
        finally
        {
            try { if (link != null) Marshal.FinalReleaseComObject(link); } catch { }
            try { if (shell != null) Marshal.FinalReleaseComObject(shell); } catch { }
        }
    }

    private static (bool ok, string msg) Move(StartupFolderItem item, string destDir, bool enabled)
    {
        try
        {
            if (!File.Exists(item.DiskPath)) return (false, $"The file no longer exists: {item.DiskPath}");
            Directory.CreateDirectory(destDir);
            var dest = FreeName(destDir, Path.GetFileName(item.DiskPath));
            File.Move(item.DiskPath, dest);

            // A plain file is its own target, so the target follows the move; a shortcut's target
            // stays where it is.
            if (item.TargetPath == item.DiskPath) item.TargetPath = dest;
            item.DiskPath = dest;
            item.Enabled = enabled;
            return (true, enabled
                ? $"'{item.Name}' was moved back into the Startup folder."
                : $"'{item.Name}' was moved to {destDir}.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// A file of the same name already in the destination is kept; the moved one gets " (2)",
    /// " (3)"... like Explorer does.
    /// </summary>
    private static string FreeName(string dir, string fileName)
    {
        var dest = Path.Combine(dir, fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (int n = 2; File.Exists(dest) || Directory.Exists(dest); n++)
            dest = Path.Combine(dir, $"{stem} ({n}){ext}");
        return dest;
    }
}
