/*
 * Builds a kernel-driver inventory by merging three views: the WMI Win32_SystemDriver query,
 * driver service keys in the registry, and the currently loaded driver modules. All three readers
 * feed one dictionary through GetOrAdd, keyed by lower-cased file name, so a binary seen by
 * several sources becomes one item whose Source flags record where it appeared. Order matters. WMI
 * runs first, so its service name and path win, and the registry only fills gaps. The
 * loaded-module pass mainly marks items loaded. CollectInventory then adds file existence and size
 * and flags items whose sources disagree.
 */
using System.IO;
using System.Management;
using Microsoft.Win32;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Ring0 驱动枚举：三源收集（WMI / 注册表 / 已加载模块）
///
/// 如果 rootkit 把驱动从某个源摘掉，
/// 只靠单一源就会漏报。三源取并集能暴露"注册表有而 WMI 没有""已加载但
/// 没有注册表项"这类隐藏方式。
///
/// 注意：即使三源一致也不等于安全 —— 真正的 syscall 级隐藏是在 ntoskrnl 内部
/// 生效的，从 user-mode 很难 100% 检测到。已加载模块列表可被 NtQuerySystemInformation
/// Hook 隐藏。
/// </summary>
public sealed class DriverRootkitAuditService
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>False when the last inventory could not read the WMI driver list, so a driver
    /// missing from it says nothing.</summary>
    public bool WmiListRead { get; private set; }

    public List<DriverAuditItem> CollectInventory()
    {
        // The case-insensitive comparer and the lower-cased keys from GetOrAdd together make
        // "Foo.sys" and "foo.SYS" one item.
        var map = new Dictionary<string, DriverAuditItem>(StringComparer.OrdinalIgnoreCase);

        // Runs first because the mismatch check below reads WmiListRead, and the registry reader
        // only fills a service name or path that WMI left empty.
        WmiListRead = ReadWmi(map);
        ReadRegistry(map);
        ReadLoadedModules(map);

        // 补充文件存在性 / 大小
        foreach (var item in map.Values)
        {
            try
            {
                // Access errors leave FileExists false and the size unset instead of stopping the
                // inventory.
                if (item.HasPath && File.Exists(item.Path))
                {
                    item.FileExists = true;
                    item.FileSize = new FileInfo(item.Path).Length;
                }
            }
            catch
            {
                /* ignore */
            }

            // 计算枚举不一致标志：注册表有而 WMI 没有，或已加载但没有注册表项
            var inWmi = (item.Source & DriverSource.Wmi) != 0;
            // Example: a driver seen only in the registry is flagged when WMI was read, but not
            // when the WMI query failed, because its absence from WMI then means nothing.
            var inRegistry = (item.Source & DriverSource.Registry) != 0;
            var inLoaded = (item.Source & DriverSource.LoadedModule) != 0;
            // Flags a registry entry missing from a WMI list that was read, or a loaded module with
            // no registry entry; WMI-only entries are not flagged.
            item.EnumerationMismatch = (inRegistry && !inWmi && WmiListRead) || (inLoaded && !inRegistry);
        }

        // Sorted by Name, which is the file name from whichever source created the item first.
        return map.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static DriverAuditItem GetOrAdd(Dictionary<string, DriverAuditItem> map, string fileName)
    {
        // An empty name gets a fresh random key, so nameless entries never merge with anything.
        var key = string.IsNullOrEmpty(fileName) ? Guid.NewGuid().ToString() : fileName.ToLowerInvariant();
        if (!map.TryGetValue(key, out var item))
        {
            item = new DriverAuditItem { Name = fileName };
            map[key] = item;
        }
        return item;
    }

    private static bool ReadWmi(Dictionary<string, DriverAuditItem> map)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PathName, State, StartMode, Started, DisplayName FROM Win32_SystemDriver");

            foreach (ManagementObject m in searcher.Get())
            {
                var rawPath = m["PathName"]?.ToString();
                var path = NormalizePath(rawPath);
                // Without a PathName, the key is the WMI service name, which merges with the other
                // sources' file-name keys only if the two happen to match.
                var name = path != null ? Path.GetFileName(path) : m["Name"]?.ToString() ?? "";

                var item = GetOrAdd(map, name);
                item.ServiceName = m["Name"]?.ToString() ?? item.ServiceName;
                if (path != null)
                {
                    item.Path = path;
                }
                // Loaded is OR-ed, so once any source marks an item loaded it stays loaded; WMI
                // counts either State "Running" or a true Started value.
                item.Loaded = item.Loaded ||
                              string.Equals(m["State"]?.ToString(), "Running",
                                  StringComparison.OrdinalIgnoreCase) ||
                              (m["Started"] is bool started && started);
                item.StartType = MapStartMode(m["StartMode"]?.ToString(), item.StartType);
                item.TypeText = "Kernel Driver";
                item.Source |= DriverSource.Wmi | DriverSource.Scm;
            }
            return true;
        }
        catch
        {
            // A failure partway through keeps the items already added with their Wmi flag but
            // reports the list as unread.
            return false;
        }
    }

    private static void ReadRegistry(Dictionary<string, DriverAuditItem> map)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServicesKey, writable: false);
            if (key == null)
            {
                return;
            }

            foreach (var subName in key.GetSubKeyNames())
            {
                try
                {
                    using var svc = key.OpenSubKey(subName, writable: false);
                    if (svc == null) continue;

                    // A missing or non-numeric Type reads as 0 and is skipped by the filter below.
                    var type = ToInt(svc.GetValue("Type"));
                    if (type != 1 && type != 2) continue; // 只看 Driver / File-System Driver

                    // Without an ImagePath, the drivers folder plus service name plus ".sys" is
                    // assumed, so service "foo" is keyed as "foo.sys".
                    var imagePath = NormalizePath(svc.GetValue("ImagePath")?.ToString()) ?? DefaultDriverPath(subName);
                    var name = imagePath != null ? Path.GetFileName(imagePath) : subName + ".sys";

                    var item = GetOrAdd(map, name);
                    // Service name and path only fill values WMI left empty, while the start type
                    // below is overwritten whenever the registry value is between 0 and 4.
                    if (string.IsNullOrEmpty(item.ServiceName))
                    {
                        item.ServiceName = subName;
                    }
                    if (string.IsNullOrEmpty(item.Path) && imagePath != null)
                    {
                        item.Path = imagePath;
                    }
                    item.TypeText = type == 1 ? "Kernel Driver" : "File System Driver";
                    // A missing Start value defaults to 3, which maps to Demand; values outside 0
                    // to 4 keep the earlier start type.
                    item.StartType = MapStart(ToInt(svc.GetValue("Start", 3)), item.StartType);
                    item.Source |= DriverSource.Registry;
                }
                catch
                {
                    /* ignore single bad key */
                }
            }
        }
        catch
        {
            /* ignore */
        }
    }

    private static void ReadLoadedModules(Dictionary<string, DriverAuditItem> map)
    {
        // Blank paths normalize to null and are dropped by OfType<string>.
        foreach (var path in NativeMethods.GetLoadedDriverPaths().Select(NormalizePath).OfType<string>())
        {
            var name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name)) continue;

            var item = GetOrAdd(map, name);
            if (string.IsNullOrEmpty(item.Path)) item.Path = path;
            item.Loaded = true;
            // Only an empty or generic label is replaced, so a kernel or file-system type set from
            // WMI or the registry stays.
            if (string.IsNullOrEmpty(item.TypeText) || item.TypeText == "Driver")
            {
                item.TypeText = "Kernel Module";
            }
            item.Source |= DriverSource.LoadedModule;
        }
    }

    private static int ToInt(object? value)
    {
        try
        {
            return value == null ? 0 : Convert.ToInt32(value);
        }
        catch
        {
            return 0;
        }
    }

    private static DriverStartType MapStart(int start, DriverStartType current) => start switch
    {
        0 => DriverStartType.Boot,
        1 => DriverStartType.System,
        2 => DriverStartType.Auto,
        3 => DriverStartType.Demand,
        4 => DriverStartType.Disabled,
        _ => current
    };

    /// <summary>
    /// Matches WMI StartMode strings exactly and case-sensitively; "Manual" maps to Demand, and any
    /// other value keeps the current one.
    /// </summary>
    private static DriverStartType MapStartMode(string? mode, DriverStartType current) => mode switch
    {
        "Boot" => DriverStartType.Boot,
        "System" => DriverStartType.System,
        "Auto" => DriverStartType.Auto,
        "Manual" => DriverStartType.Demand,
        "Disabled" => DriverStartType.Disabled,
        _ => current
    };

    /// <summary>
    /// Turns native and relative driver paths into full paths. With C:\Windows as the Windows
    /// folder, "\SystemRoot\System32\drivers\x.sys" becomes "C:\Windows\System32\drivers\x.sys",
    /// "\??\C:\x.sys" becomes "C:\x.sys", and a blank input gives null.
    /// </summary>
    private static string? NormalizePath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Spaces are trimmed before quotes, so a padded quoted path loses both.
        var path = raw.Trim().Trim('"');
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            path = Path.Combine(windir, path[@"\SystemRoot\".Length..]);
        }
        else if (path.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase))
        {
            path = path[@"\??\".Length..];
        }
        else if (path.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase) ||
                 path.StartsWith(@"SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            // Replace removes every "SystemRoot\" in the string, so "SystemRoot\System32\x.sys"
            // becomes the Windows folder plus "System32\x.sys".
            path = Path.Combine(windir, path.Replace(@"SystemRoot\", "", StringComparison.OrdinalIgnoreCase));
        }
        else if (!Path.IsPathRooted(path))
        {
            // A path that is still not rooted is taken as a name in the drivers folder, so "x.sys"
            // becomes "C:\Windows\System32\drivers\x.sys"; rooted paths such as "C:\x.sys" pass
            // through unchanged.
            path = Path.Combine(windir, "System32", "drivers", path);
        }

        return path;
    }

    private static string? DefaultDriverPath(string serviceName)
    {
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return Path.Combine(windir, "System32", "drivers", serviceName + ".sys");
    }
}
