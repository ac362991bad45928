using System.Diagnostics;
using System.IO;
using System.Management;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Lists running processes (Win32_Process through WMI) as <see cref="ProcessRecord"/> rows with
/// path and file metadata. Signature, location and status are left at their defaults for the scan
/// to fill in. Holds no state, so the real-time watch may call it from a worker while a scan runs.
/// </summary>
public sealed class ProcessCollectorService
{
    /// <summary>
    /// Core Windows processes, compared by image name without extension ("System" and "Registry"
    /// have none).
    /// </summary>
    private static readonly HashSet<string> CriticalNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost", "registry",
    };

    /// <summary>
    /// Without user processes only session 0 is kept: services and system processes, not what
    /// runs on an interactive desktop.
    /// </summary>
    public List<ProcessRecord> Collect(bool includeUserProcesses)
    {
        var result = new List<ProcessRecord>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, ParentProcessId, Name, ExecutablePath, CreationDate, SessionId FROM Win32_Process");
            foreach (ManagementObject mo in searcher.Get())
            {
                try
                {
                    if (!includeUserProcesses && Convert.ToUInt32(mo["SessionId"] ?? 0u) != 0) continue;
                    result.Add(Build(mo));
                }
                catch { /* a process that vanished mid-read should not hide the rest */ }
                finally { mo.Dispose(); }
            }
        }
        catch
        {
            // WMI unavailable - return whatever we have.
        }
        return result;
    }

    /// <summary>
    /// Critical processes live in every session (each desktop has its own csrss and winlogon),
    /// so all sessions are read before filtering.
    /// </summary>
    public List<ProcessRecord> CollectCritical() => Collect(true).Where(r => r.IsCritical).ToList();

    /// <summary>A file on disk as a row of its own, with Pid 0 since no process runs it.</summary>
    public ProcessRecord BuildRecordFromFile(string path)
    {
        var name = Path.GetFileName(path);
        var record = new ProcessRecord { Name = name, Pid = 0, Path = path, IsCritical = IsCriticalName(name) };
        FillFileMetadata(record, path);
        return record;
    }

    private static ProcessRecord Build(ManagementObject mo)
    {
        int pid = Convert.ToInt32(mo["ProcessId"]);
        string name = mo["Name"]?.ToString() ?? "";
        // WMI leaves ExecutablePath empty for processes it cannot open with full query rights;
        // the limited-information query still reads most of those.
        string? path = mo["ExecutablePath"]?.ToString();
        if (string.IsNullOrEmpty(path)) path = NativeMethods.GetProcessImagePath(pid);
        if (string.IsNullOrEmpty(path)) path = null;
        if (name.Length == 0 && path is not null) name = Path.GetFileName(path);

        var record = new ProcessRecord
        {
            Name = name,
            Pid = pid,
            ParentPid = mo["ParentProcessId"] is { } parent ? Convert.ToInt32(parent) : null,
            Path = path,
            IsCritical = IsCriticalName(name),
        };

        // CreationDate is a DMTF string; System and Idle report none.
        try
        {
            if (mo["CreationDate"] is string created && created.Length > 0)
                record.StartTime = ManagementDateTimeConverter.ToDateTime(created);
        }
        catch { /* malformed date - leave StartTime empty */ }

        if (path is not null) FillFileMetadata(record, path);
        return record;
    }

    internal static bool IsCriticalName(string name) =>
        name.Length > 0 && CriticalNames.Contains(Path.GetFileNameWithoutExtension(name));

    /// <summary>
    /// Version-resource fields that are missing or blank keep the model's "-"; a file that cannot
    /// be read keeps all defaults, since a protected image must still appear as a row.
    /// </summary>
    internal static void FillFileMetadata(ProcessRecord record, string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return;
            record.SizeBytes = info.Length;
            record.CreatedUtc = info.CreationTimeUtc;
            record.ModifiedUtc = info.LastWriteTimeUtc;

            var version = FileVersionInfo.GetVersionInfo(path);
            record.FileVersion = OrDash(version.FileVersion);
            record.Company = OrDash(version.CompanyName);
            record.Product = OrDash(version.ProductName);
            record.Description = OrDash(version.FileDescription);
        }
        catch
        {
            // Locked or access-denied file - keep what was read.
        }
    }

    private static string OrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
}
