using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml.Linq;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Remote Access &amp; Users Audit: local accounts and administrators (WMI), logon and
/// account-change events from the Security log, the current sessions (WTS API) and
/// remote-control tools found among services and processes.
/// </summary>
public sealed class RemoteAccessAuditService
{
    public sealed record AuditResult(List<RemoteAccessAuditItem> Items, string? Warning);

    /// <summary>
    /// This is the well-known SID of the built-in Administrators group, the same in every language.
    /// </summary>
    private const string AdministratorsSid = "S-1-5-32-544";

    // Seven days back, newest first; the read cap bounds the time on a busy machine, where
    // thousands of logons a day are normal.
    private const string SecurityQuery =
        "*[System[(EventID=4624 or EventID=4625 or EventID=4720 or EventID=4726 or EventID=4732 or " +
        "EventID=4672 or EventID=1102) and TimeCreated[timediff(@SystemTime) <= 604800000]]]";
    /// <summary>
    /// The query's 604800000 ms is 7 × 24 × 3600 × 1000. Reading newest first, the cap keeps the
    /// latest 5000 matching events and drops older ones of the week without notice.
    /// </summary>
    private const int MaxEventsRead = 5000;

    /// <summary>
    /// Every element of the event XML lives in this namespace, so a lookup by bare name finds
    /// nothing.
    /// </summary>
    private static readonly XNamespace EventNs = "http://schemas.microsoft.com/win/2004/08/events/event";

    /// <summary>
    /// Known remote-control tools: service names match by prefix (several tools add an instance
    /// suffix), process names exactly.
    /// </summary>
    private static readonly (string Tool, string[] Services, string[] Processes)[] RemoteTools =
    {
        ("TeamViewer", new[] { "TeamViewer" }, new[] { "TeamViewer", "TeamViewer_Service", "tv_w32", "tv_x64" }),
        ("AnyDesk", new[] { "AnyDesk" }, new[] { "AnyDesk" }),
        ("RustDesk", new[] { "RustDesk" }, new[] { "rustdesk" }),
        ("Chrome Remote Desktop", new[] { "chromoting" }, new[] { "remoting_host" }),
        ("Splashtop", new[] { "SplashtopRemoteService" }, new[] { "SRService", "SRManager", "SRServer" }),
        ("ScreenConnect", new[] { "ScreenConnect Client" }, new[] { "ScreenConnect.ClientService", "ScreenConnect.WindowsClient" }),
        ("LogMeIn", new[] { "LogMeIn", "LMIGuardianSvc" }, new[] { "LogMeIn", "LMIGuardianSvc" }),
        ("RealVNC", new[] { "vncserver" }, new[] { "vncserver" }),
        ("TightVNC", new[] { "tvnserver" }, new[] { "tvnserver" }),
        ("UltraVNC", new[] { "uvnc_service" }, new[] { "winvnc" }),
        ("Radmin", new[] { "RServer3" }, new[] { "rserver3" }),
        ("Ammyy Admin", Array.Empty<string>(), new[] { "AA_v3", "Ammyy" }),
        ("Remote Utilities", new[] { "RManService" }, new[] { "rutserv", "rfusclient" }),
        ("Supremo", new[] { "SupremoService" }, new[] { "Supremo", "SupremoService" }),
        ("Atera", new[] { "AteraAgent" }, new[] { "AteraAgent" }),
        ("MeshCentral", new[] { "Mesh Agent" }, new[] { "MeshAgent" }),
        ("DWService", new[] { "DWAgent" }, new[] { "dwagsvc", "dwagent" }),
        ("Quick Assist", Array.Empty<string>(), new[] { "QuickAssist" }),
        ("OpenSSH Server", new[] { "sshd" }, new[] { "sshd" }),
    };

    /// <summary>Never throws: a source that cannot be read adds its reason to Warning.</summary>
    public AuditResult Enumerate()
    {
        var items = new List<RemoteAccessAuditItem>();
        var warnings = new List<string>();
        Run(() => AddLocalUsers(items), "Local users could not be read", warnings);
        Run(() => AddAdministrators(items), "The Administrators group could not be read", warnings);
        Run(() => AddSecurityEvents(items), "The Security log could not be read (it needs administrator rights)", warnings);
        Run(() => AddSessions(items), "Sessions could not be listed", warnings);
        Run(() => AddRemoteTools(items), "Remote tools could not be listed", warnings);
        // Warning is null only when every source was read; messages join in the order the sources
        // ran.
        return new AuditResult(items, warnings.Count == 0 ? null : string.Join(" ", warnings));
    }

    public (bool ok, string message) DisableUser(string user)
    {
        var (ok, output) = WdacService.RunTool("net.exe", $"user \"{user}\" /active:no");
        return ok ? (true, $"The account '{user}' was disabled.") : (false, output);
    }

    public (bool ok, string message) RemoveFromAdministrators(string user)
    {
        try
        {
            // The group's name is localized ("Administratoren", "Administrateurs"...), so it is
            // looked up from its well-known SID.
            var account = new SecurityIdentifier(AdministratorsSid).Translate(typeof(NTAccount)).Value;
            // Translate gives DOMAIN\name, and net localgroup takes only the part after the last
            // backslash. Without a backslash, LastIndexOf is -1 and the whole name is kept. A SID
            // that cannot be mapped throws, which the catch reports.
            var group = account[(account.LastIndexOf('\\') + 1)..];
            var (ok, output) = WdacService.RunTool("net.exe", $"localgroup \"{group}\" \"{user}\" /delete");
            return ok ? (true, $"'{user}' was removed from {group}.") : (false, output);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// True only for a globally routable address; "-", unparseable text, loopback, private,
    /// link-local, multicast and unspecified addresses are not public.
    /// </summary>
    public static bool IsPublicIp(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip.Trim(), out var a)) return false;
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any) || NetworkIntegrityService.IsPrivateIp(ip)) return false;
        // Multicast: 224.0.0.0 and up for IPv4, ff00::/8 for IPv6.
        var b = a.GetAddressBytes();
        return a.AddressFamily == AddressFamily.InterNetwork ? b[0] < 224 : b[0] != 0xff;
    }

    /// <summary>
    /// One Security-log event (its XML) as an audit row; null for events that are not about a
    /// person: logons and privilege grants of SYSTEM, the service accounts, the window-manager
    /// and font-driver sessions, computer accounts and service logons, which would otherwise
    /// bury the real ones.
    /// </summary>
    internal static RemoteAccessAuditItem? FromEventXml(string xml)
    {
        // Malformed XML throws here, and AddSecurityEvents catches it per event.
        var doc = XDocument.Parse(xml);
        var system = doc.Root?.Element(EventNs + "System");
        if (system == null) return null;
        // An EventID that does not parse becomes 0, which falls to the default case and gives no
        // row.
        int id = int.TryParse(system.Element(EventNs + "EventID")?.Value, out var n) ? n : 0;
        // SystemTime is UTC and is shown in local time; a value that does not parse leaves Time
        // null.
        DateTime? time = DateTimeOffset.TryParse(system.Element(EventNs + "TimeCreated")?.Attribute("SystemTime")?.Value,
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t.LocalDateTime : null;

        // EventData holds <Data Name="..."> pairs; 1102 keeps its fields as named elements under
        // UserData instead.
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in doc.Root!.Elements(EventNs + "EventData").Elements(EventNs + "Data"))
            if (d.Attribute("Name") is { } name) data[name.Value] = d.Value.Trim();
        // Only leaf elements are taken, keyed by local name without namespace, so 1102's
        // SubjectUserName is found under the same key as an EventData field.
        foreach (var e in doc.Root.Elements(EventNs + "UserData").Descendants().Where(e => !e.HasElements))
            data[e.Name.LocalName] = e.Value.Trim();
        // A missing or empty field reads as "-", never null, so the tests below compare with "-".
        string F(string key) => data.TryGetValue(key, out var v) && v.Length > 0 ? v : "-";

        var item = new RemoteAccessAuditItem { EventId = id, Time = time };
        switch (id)
        {
            case 4624:
            case 4625:
                // Only successful logons are filtered, so a failed logon (4625) of a service or
                // computer account is still listed. Logon type 5 is a service start.
                if (id == 4624 && (IsServiceAccount(F("TargetUserSid"), F("TargetUserName")) || F("LogonType") == "5")) return null;
                // Logon type 10 gets its own kind only on success; a failed Remote Desktop logon
                // stays FailedLogon.
                item.Kind = id == 4625 ? AuditKind.FailedLogon : F("LogonType") == "10" ? AuditKind.RemoteDesktop : AuditKind.Logon;
                item.User = F("TargetUserName");
                item.LogonTypeDisplay = F("LogonType");
                item.AccessMethod = LogonTypeName(F("LogonType"));
                item.SourceIp = F("IpAddress");
                item.Workstation = F("WorkstationName");
                item.Status = id == 4625 ? "Failed" : "Success";
                item.Details = id == 4625
                    ? $"Failed logon for {F("TargetDomainName")}\\{F("TargetUserName")} (status {F("Status")}, sub-status {F("SubStatus")}) via {F("LogonProcessName")}/{F("AuthenticationPackageName")}."
                    : $"Logon of {F("TargetDomainName")}\\{F("TargetUserName")} via {F("LogonProcessName")}/{F("AuthenticationPackageName")}, process {F("ProcessName")}.";
                break;
            case 4672:
                if (IsServiceAccount(F("SubjectUserSid"), F("SubjectUserName"))) return null;
                item.Kind = AuditKind.AccountChange;
                item.User = F("SubjectUserName");
                item.AccessMethod = "Special privileges";
                // The privileges come separated by whitespace, line breaks included, and are
                // rejoined with commas. No list gives "-".
                item.Details = "Privileges assigned at logon: " + string.Join(", ", F("PrivilegeList").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                break;
            case 4720:
            case 4726:
                item.Kind = AuditKind.AccountChange;
                item.User = F("TargetUserName");
                item.AccessMethod = id == 4720 ? "User created" : "User deleted";
                item.Details = $"Account {F("TargetDomainName")}\\{F("TargetUserName")} {(id == 4720 ? "created" : "deleted")} by {F("SubjectDomainName")}\\{F("SubjectUserName")}.";
                break;
            case 4732:
                item.Kind = AuditKind.AccountChange;
                // Local accounts have no distinguished name, so the member is often only a SID.
                item.User = F("MemberName") != "-" ? F("MemberName") : F("MemberSid");
                item.AccessMethod = "Added to group";
                item.Details = $"{item.User} added to the group {F("TargetDomainName")}\\{F("TargetUserName")} by {F("SubjectDomainName")}\\{F("SubjectUserName")}.";
                break;
            case 1102:
                item.Kind = AuditKind.AccountChange;
                item.User = F("SubjectUserName");
                item.AccessMethod = "Log cleared";
                item.Details = $"The Security audit log was cleared by {F("SubjectDomainName")}\\{F("SubjectUserName")}.";
                break;
            default:
                return null;
        }
        return item;
    }

    /// <summary>
    /// S-1-5-18, -19 and -20 are LocalSystem, LocalService and NetworkService; a name ending in '$'
    /// is a computer account.
    /// </summary>
    private static bool IsServiceAccount(string sid, string name) =>
        sid is "S-1-5-18" or "S-1-5-19" or "S-1-5-20"
        || sid.StartsWith("S-1-5-90-", StringComparison.Ordinal)   // Window Manager (DWM-n)
        || sid.StartsWith("S-1-5-96-", StringComparison.Ordinal)   // Font Driver Host (UMFD-n)
        || name.EndsWith('$');

    /// <summary>
    /// Logon types not listed here, and "-", show as "-".
    /// </summary>
    private static string LogonTypeName(string type) => type switch
    {
        "2" => "Interactive",
        "3" => "Network",
        "4" => "Batch",
        "5" => "Service",
        "7" => "Unlock",
        "8" => "Network (cleartext)",
        "9" => "New credentials",
        "10" => "Remote Desktop",
        "11" => "Cached interactive",
        "12" => "Cached Remote Desktop",
        "13" => "Cached unlock",
        _ => "-"
    };

    private static void Run(Action read, string what, List<string> warnings)
    {
        // A source that throws part way keeps the rows it had already added; only the warning
        // shows that the list is short.
        try { read(); }
        catch (Exception ex) { warnings.Add($"{what}: {ex.Message}"); }
    }

    private static void AddLocalUsers(List<RemoteAccessAuditItem> items)
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, Disabled, Description, SID FROM Win32_UserAccount WHERE LocalAccount=True");
        foreach (ManagementObject m in searcher.Get())
        {
            using (m)
            {
                items.Add(new RemoteAccessAuditItem
                {
                    Kind = AuditKind.LocalUser,
                    User = m["Name"]?.ToString() ?? "-",
                    Status = m["Disabled"] is true ? "Disabled" : "Enabled",
                    AccessMethod = "Local account",
                    Details = $"SID {m["SID"]}. {m["Description"]}".Trim(),
                });
            }
        }
    }

    private static void AddAdministrators(List<RemoteAccessAuditItem> items)
    {
        using var groups = new ManagementObjectSearcher(
            $"SELECT Name, Domain FROM Win32_Group WHERE LocalAccount=True AND SID='{AdministratorsSid}'");
        foreach (ManagementObject g in groups.Get())
        {
            using (g)
            {
                string group = g["Name"]?.ToString() ?? "", domain = g["Domain"]?.ToString() ?? "";
                // Domain and group sit in quoted keys of the WQL object path, so both go through
                // WindowsServicesService.Escape. The doubled braces are the literal braces of that
                // path.
                using var members = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_Group.Domain='{WindowsServicesService.Escape(domain)}',Name='{WindowsServicesService.Escape(group)}'}} " +
                    "WHERE AssocClass=Win32_GroupUser Role=GroupComponent");
                foreach (ManagementObject m in members.Get())
                {
                    using (m)
                    {
                        string name = m["Name"]?.ToString() ?? "-", memberDomain = m["Domain"]?.ToString() ?? "";
                        // A member can also be a group or a system account, and only
                        // Win32_UserAccount has Disabled.
                        bool isUser = m.ClassPath.ClassName == "Win32_UserAccount";
                        items.Add(new RemoteAccessAuditItem
                        {
                            Kind = AuditKind.Administrator,
                            // Local members keep the bare name that `net user` expects; a domain
                            // member needs DOMAIN\name for `net localgroup ... /delete`.
                            User = memberDomain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? name : $"{memberDomain}\\{name}",
                            Status = isUser ? (m["Disabled"] is true ? "Disabled" : "Enabled") : "-",
                            AccessMethod = isUser ? "User" : "Group",
                            Details = $"Member of {domain}\\{group}: {memberDomain}\\{name}.",
                        });
                    }
                }
            }
        }
    }

    private static void AddSecurityEvents(List<RemoteAccessAuditItem> items)
    {
        var query = new EventLogQuery("Security", PathType.LogName, SecurityQuery) { ReverseDirection = true };
        using var reader = new EventLogReader(query);
        for (int read = 0; read < MaxEventsRead; read++)
        {
            using var rec = reader.ReadEvent();
            // Null means the query has no more events.
            if (rec == null) break;
            try
            {
                var item = FromEventXml(rec.ToXml());
                if (item != null) items.Add(item);
            }
            catch { /* one malformed event does not end the audit */ }
        }
    }

    // ---- sessions (WTS API) ----

    private const int WTSUserName = 5, WTSDomainName = 7, WTSClientName = 10, WTSClientAddress = 14,
                      WTSClientProtocolType = 16, WTSSessionInfo = 24;
    /// <summary>
    /// Session states other than these two show as "Connected".
    /// </summary>
    private const int WTSActive = 0, WTSDisconnected = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public IntPtr pWinStationName;
        public int State;
    }

    /// <summary>
    /// Field order and the fixed character counts have to match the native WTSINFOW, or every field
    /// after a mismatch is read from the wrong offset. The times are FILETIME values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTSINFOW
    {
        public int State, SessionId, IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames,
                   IncomingCompressedBytes, OutgoingCompressedBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        public long ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    private static void AddSessions(List<RemoteAccessAuditItem> items)
    {
        // A zero server handle means this machine; reserved must be 0 and version 1.
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var list, out var count))
            throw new System.ComponentModel.Win32Exception();
        try
        {
            // The list holds count structs side by side; with sequential layout the managed size
            // equals the native stride.
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(list + i * size);
                var user = QueryString(s.SessionId, WTSUserName);
                // Session 0 and the RDP listener have no user; they are not logons.
                if (string.IsNullOrEmpty(user)) continue;

                // The protocol type is a 16-bit value, and 2 means RDP, so every other session
                // counts as console.
                bool rdp = Query(s.SessionId, WTSClientProtocolType, p => Marshal.ReadInt16(p) == 2);
                // The cast makes T a nullable WTSINFOW, so a failed query gives null rather than a
                // zeroed struct.
                var info = Query(s.SessionId, WTSSessionInfo, p => (WTSINFOW?)Marshal.PtrToStructure<WTSINFOW>(p));
                var client = QueryString(s.SessionId, WTSClientName);
                items.Add(new RemoteAccessAuditItem
                {
                    Kind = AuditKind.ActiveSession,
                    Time = info is { LogonTime: > 0 } ? DateTime.FromFileTime(info.Value.LogonTime) : null,
                    User = user,
                    // The logon type numbers of the Security log, so sessions and events read alike.
                    LogonTypeDisplay = rdp ? "10" : "2",
                    AccessMethod = rdp ? "Remote Desktop" : "Console",
                    SourceIp = rdp ? Query(s.SessionId, WTSClientAddress, ClientAddress) ?? "-" : "-",
                    Workstation = string.IsNullOrEmpty(client) ? "-" : client,
                    Status = s.State switch { WTSActive => "Active", WTSDisconnected => "Disconnected", _ => "Connected" },
                    Details = $"Session {s.SessionId} ({Marshal.PtrToStringUni(s.pWinStationName)}) of {QueryString(s.SessionId, WTSDomainName)}\\{user}.",
                });
            }
        }
        finally { WTSFreeMemory(list); }
    }

    private static T? Query<T>(int sessionId, int infoClass, Func<IntPtr, T> read)
    {
        // On failure, or with a null buffer, default(T) comes back: "" after QueryString, false
        // for the protocol check, null for the session info.
        if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out var buffer, out _) || buffer == IntPtr.Zero)
            return default;
        // The buffer is freed right after read, even when read throws, so read must copy
        // everything out and keep no pointer.
        try { return read(buffer); }
        finally { WTSFreeMemory(buffer); }
    }

    private static string QueryString(int sessionId, int infoClass) =>
        Query(sessionId, infoClass, p => Marshal.PtrToStringUni(p)) ?? "";

    /// <summary>
    /// WTS_CLIENT_ADDRESS: the address family, then 20 bytes in which an IPv4 address starts
    /// at offset 2; other families are shown as unknown.
    /// </summary>
    private static string ClientAddress(IntPtr p)
    {
        // 2 is the IPv4 address family. The 20-byte array starts after the 4-byte family field and
        // the IPv4 address sits at offset 2 in it, so the four bytes are read from p + 6.
        if (Marshal.ReadInt32(p) != 2) return "-";
        var b = new byte[4];
        Marshal.Copy(p + 4 + 2, b, 0, 4);
        return new IPAddress(b).ToString();
    }

    // ---- remote tools ----

    private static void AddRemoteTools(List<RemoteAccessAuditItem> items)
    {
        var found = new Dictionary<string, RemoteAccessAuditItem>();
        // There is one row per tool, created on first use, however many services and processes
        // point to it.
        RemoteAccessAuditItem Row(string tool) => found.TryGetValue(tool, out var r) ? r : found[tool] = new RemoteAccessAuditItem
        {
            Kind = AuditKind.RemoteTool,
            AccessMethod = tool,
            Status = "Installed",
        };

        using (var searcher = new ManagementObjectSearcher("SELECT Name, DisplayName, PathName, State FROM Win32_Service"))
        {
            foreach (ManagementObject m in searcher.Get())
            {
                using (m)
                {
                    var name = m["Name"]?.ToString() ?? "";
                    // The first tool in list order whose prefix fits wins; with none,
                    // FirstOrDefault yields the default tuple and Tool is null.
                    var tool = RemoteTools.FirstOrDefault(t => t.Services.Any(s => name.StartsWith(s, StringComparison.OrdinalIgnoreCase))).Tool;
                    if (tool == null) continue;
                    var row = Row(tool);
                    bool running = string.Equals(m["State"]?.ToString(), "Running", StringComparison.OrdinalIgnoreCase);
                    // ??= keeps the first service's name and path when a tool has several
                    // services.
                    row.ServiceName ??= name;
                    row.FilePath ??= WindowsServicesService.ExtractExePath(m["PathName"]?.ToString() ?? "");
                    // Status only rises from Installed to Active, never back.
                    if (running) row.Status = "Active";
                    row.Details += $"Service '{m["DisplayName"]}' ({name}) is {m["State"]}. ";
                }
            }
        }

        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                // ProcessName carries no ".exe", so the list holds bare names, and the match
                // ignores case.
                var tool = RemoteTools.FirstOrDefault(t => t.Processes.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase)).Tool;
                if (tool == null) continue;
                var row = Row(tool);
                // When no image path comes back, the service's path stays.
                var path = NativeMethods.GetProcessImagePath(p.Id);
                // The running image is what is really there, so it wins over the service's path.
                if (path != null) row.FilePath = path;
                row.Status = "Active";
                row.Details += $"Process {p.ProcessName} (PID {p.Id}) is running. ";
            }
        }

        foreach (var row in found.Values)
        {
            // The file name stands in the user column: whitelisting a tool row makes a process
            // record named after it.
            row.User = row.FilePath != null ? Path.GetFileName(row.FilePath) : row.AccessMethod;
            // Details are built from pieces ending in ". ", and the trim drops the last space.
            row.Details = row.Details.Trim();
            items.Add(row);
        }
    }
}
