/*
 * Lists the services that WMI's Win32_Service class reports as ServiceItem records sorted by name,
 * and starts, stops, restarts or changes the start mode of a service through WMI method calls.
 * Enumerate runs one query and hands each result to Build, which derives the executable path from
 * the command line, a startup-type label, a short account name and the file's company name. Start,
 * Stop and SetStartMode all go through Invoke, which binds a fresh object by escaped service name
 * and turns a nonzero return code into a message. Restart chains Stop, a state poll and Start.
 */
using System.IO;
using System.Management;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Enumerates Windows services with start mode, binary path, state, account and publisher -
/// the same information services.msc shows, plus "can I change this?" and publisher confidence.
/// </summary>
public sealed class WindowsServicesService
{
    /// <summary>Services whose loss breaks Windows - warned before Stop/Disable/Delete.</summary>
    public static readonly HashSet<string> CriticalServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "WinDefend", "wuauserv", "BITS", "EventLog", "RpcSs", "Winmgmt", "PlugPlay",
        "Dhcp", "Dnscache", "LanmanWorkstation", "LanmanServer", "Schedule", "SecurityHealthService",
    };

    public List<ServiceItem> Enumerate()
    {
        var result = new List<ServiceItem>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, DisplayName, State, StartMode, PathName, StartName, DelayedAutoStart, Description FROM Win32_Service");
            // Each object is disposed in the finally block, so an entry that Build rejects is
            // still released.
            foreach (ManagementObject mo in searcher.Get())
            {
                try { result.Add(Build(mo)); }
                catch { /* one malformed service entry should not hide the rest */ }
                finally { mo.Dispose(); }
            }
        }
        catch
        {
            // WMI unavailable - return whatever we have.
        }
        // The sort ignores case, so the list order does not depend on how each service's name is
        // capitalised.
        return result.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private ServiceItem Build(ManagementObject mo)
    {
        string name = Str(mo, "Name");
        string startMode = Str(mo, "StartMode");         // Auto | Manual | Disabled | Boot | System
        bool delayed = false;
        // Only a property that holds a true bool sets the flag; a null value or a failed read
        // leaves it false.
        try { delayed = mo["DelayedAutoStart"] is bool b && b; } catch { }

        string pathName = Str(mo, "PathName");
        // An empty PathName gives a null path, so FileExists is false and ReadPublisher returns
        // "Unknown".
        string? exePath = ExtractExePath(pathName);
        bool fileExists = exePath != null && File.Exists(exePath);

        return new ServiceItem
        {
            Name = name,
            DisplayName = Str(mo, "DisplayName"),
            State = Str(mo, "State"),
            StartMode = startMode,
            DelayedAutoStart = delayed,
            StartupTypeDisplay = StartupTypeText(startMode, delayed),
            PathName = pathName,
            ExePath = exePath,
            FileExists = fileExists,
            Account = FriendlyAccount(Str(mo, "StartName")),
            IsCritical = CriticalServices.Contains(name),
            Publisher = ReadPublisher(exePath),
        };
    }

    /// <summary>
    /// The mode is lower-cased before matching, so "Auto" with delayed true gives "Automatic
    /// (Delayed Start)". Any other text, including empty, is returned unchanged.
    /// </summary>
    private static string StartupTypeText(string startMode, bool delayed) => startMode.ToLowerInvariant() switch
    {
        "auto" when !delayed => "Automatic",
        "auto" => "Automatic (Delayed Start)",
        "manual" => "Manual",
        "disabled" => "Disabled",
        "boot" => "Boot",
        "system" => "System",
        _ => startMode,
    };

    public (bool ok, string message) Start(ServiceItem item) => Invoke(item, "StartService", null, "started");

    public (bool ok, string message) Stop(ServiceItem item) => Invoke(item, "StopService", null, "stopped");

    public (bool ok, string message) SetStartMode(ServiceItem item, string mode)
    {
        // The success message repeats the mode as passed, for example "Service start mode changed
        // to Disabled.".
        var (ok, msg) = Invoke(item, "ChangeStartMode", new object[] { mode }, "start mode changed to " + mode);
        if (ok)
        {
            // ChangeStartMode takes "Automatic", but Win32_Service reports (and the counts read)
            // the start mode as "Auto".
            item.StartMode = mode.Equals("Automatic", StringComparison.OrdinalIgnoreCase) ? "Auto" : mode;
            // The label is rebuilt from the stored mode; DelayedAutoStart is not re-read, so it
            // keeps its old value.
            item.StartupTypeDisplay = StartupTypeText(item.StartMode, item.DelayedAutoStart);
        }
        return (ok, msg);
    }

    public (bool ok, string message) Restart(ServiceItem item)
    {
        // The loop polls up to 20 times at 250 ms, about 5 seconds, and starts anyway if the
        // service is still stopping.
        var stop = Stop(item);
        // Stop() of an already-stopped service returns an error code that is not surfaced; a
        // refused stop (e.g. dependent services running) that leaves it running is.
        if (!stop.ok && CurrentState(item.Name) == "Running")
            return (false, "Could not stop the service: " + stop.message);
        // Any state other than Running or Stop Pending ends the wait early, including "Unknown"
        // from a failed read.
        for (int i = 0; i < 20; i++)
        {
            string state = CurrentState(item.Name);
            if (state != "Running" && state != "Stop Pending") break;
            Thread.Sleep(250);
        }
        var r = Start(item);
        if (!r.ok) return (false, "Stopped, but could not start again: " + r.message);
        return (true, "Service restarted.");
    }

    private (bool ok, string message) Invoke(ServiceItem item, string method, object[]? args, string okVerb)
    {
        try
        {
            // The name is escaped so that a quote or backslash still forms a valid object path;
            // a'b becomes Win32_Service.Name='a\'b'.
            using var mo = new ManagementObject($"Win32_Service.Name='{Escape(item.Name)}'");
            mo.Get();
            // Only a return code of 0 counts as success; any other value is looked up in
            // ReturnCodeMessage.
            uint rc = Convert.ToUInt32(mo.InvokeMethod(method, args));
            return rc == 0 ? (true, $"Service {okVerb}.") : (false, ReturnCodeMessage(rc));
        }
        catch (ManagementException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            // This branch is chosen by matching the exception message text, so other WMI errors
            // fall through to the general handler.
            return (false, "Service not found.");
        }
        catch (UnauthorizedAccessException)
        {
            return (false, "Access denied. This action requires administrator rights.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static string CurrentState(string name)
    {
        try
        {
            using var mo = new ManagementObject($"Win32_Service.Name='{Escape(name)}'");
            mo.Get();
            return mo["State"]?.ToString() ?? "Unknown";
        }
        catch { return "Unknown"; }
    }

    public void RefreshState(ServiceItem item) => item.State = CurrentState(item.Name);

    /// <summary>
    /// Codes not listed here fall through to the generic text, so 8 gives "The operation failed
    /// (WMI code 8).".
    /// </summary>
    private static string ReturnCodeMessage(uint code) => code switch
    {
        2 => "Access denied.",
        3 => "Dependent services are running.",
        5 => "Service cannot accept control at this time.",
        7 => "The service did not respond in time.",
        10 => "The service is already running.",
        14 => "The service is disabled - enable it first.",
        17 => "The service has no execution thread.",
        18 => "Circular dependency.",
        21 => "Invalid parameters.",
        22 => "Account name is invalid.",
        24 => "The service is paused.",
        _ => $"The operation failed (WMI code {code}).",
    };

    private static string Str(ManagementObject mo, string prop)
    {
        try { return mo[prop]?.ToString() ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. The other order would double the
    /// backslash added in front of each quote. For example, a\b'c becomes a\\b\'c.
    /// </summary>
    internal static string Escape(string name) => name.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>
    /// Pulls the executable path out of a service's PathName command line, handling
    /// quoted paths and trailing arguments.
    /// </summary>
    internal static string? ExtractExePath(string pathName)
    {
        if (string.IsNullOrWhiteSpace(pathName)) return null;
        try
        {
            // Environment variables are expanded first, so %SystemRoot%\System32\x.exe becomes an
            // absolute path that File.Exists can check.
            string s = Environment.ExpandEnvironmentVariables(pathName.Trim());
            string exe;
            if (s.StartsWith('"'))
            {
                int end = s.IndexOf('"', 1);
                // A quoted path yields the text up to the second quote, so "C:\Program
                // Files\x.exe" -k gives C:\Program Files\x.exe. With no closing quote, or with
                // empty quotes, the quotes are trimmed from the whole string.
                exe = end > 1 ? s.Substring(1, end - 1) : s.Trim('"');
            }
            else
            {
                // Unquoted: take through the first ".exe", else up to the first space.
                int exeIdx = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // For C:\Windows\system32\svchost.exe -k netsvcs this keeps everything through
                // ".exe" and drops the arguments. Spaces before ".exe" are kept. A match at index
                // 0 falls through to the space rule.
                if (exeIdx > 0)
                    exe = s.Substring(0, exeIdx + 4);
                else
                {
                    int space = s.IndexOf(' ');
                    exe = space > 0 ? s.Substring(0, space) : s;
                }
            }
            return exe.Trim();
        }
        catch { return null; }
    }

    private static string FriendlyAccount(string account)
    {
        // An empty StartName is shown as LocalSystem.
        if (string.IsNullOrWhiteSpace(account)) return "LocalSystem";
        string a = account.Trim();
        if (a.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)) return "LocalSystem";
        // Any account whose name ends in \LocalService is shortened, whatever its domain prefix.
        if (a.EndsWith("\\LocalService", StringComparison.OrdinalIgnoreCase) || a.Equals("NT AUTHORITY\\LocalService", StringComparison.OrdinalIgnoreCase))
            return "LocalService";
        if (a.EndsWith("\\NetworkService", StringComparison.OrdinalIgnoreCase) || a.Equals("NT AUTHORITY\\NetworkService", StringComparison.OrdinalIgnoreCase))
            return "NetworkService";
        return a;
    }

    private static string ReadPublisher(string? path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                // The company name comes from the file's version resource, not from a signature. A
                // missing, blank or unreadable value gives "Unknown".
                string? company = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).CompanyName;
                if (!string.IsNullOrWhiteSpace(company)) return company.Trim();
            }
        }
        catch { /* unreadable/locked file - no publisher */ }
        return "Unknown";
    }
}
