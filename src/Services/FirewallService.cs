using System.Management;
using System.Net;
using System.Net.Sockets;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Windows Defender Firewall: reads rules and profile state through the HNetCfg.FwPolicy2 COM
/// object and changes them through `netsh advfirewall`, so every change goes through the same
/// tool an administrator would use and shows up in its audit trail.
/// </summary>
public sealed class FirewallService
{
    public sealed class FirewallSnapshot
    {
        public List<FirewallRuleItem> Rules { get; } = new();
        /// <summary>True when at least one profile is enabled.</summary>
        public bool On { get; set; }
        public bool DomainOn { get; set; }
        public bool PrivateOn { get; set; }
        public bool PublicOn { get; set; }
        /// <summary>Null when there is nothing to warn about.</summary>
        public string? Warning { get; set; }
    }

    /// <summary>Written into every rule this program creates; CreatedBy is derived from it on read.</summary>
    internal const string OwnDescription = "Created by SysSign Inspector Pro";
    internal const string OwnCreator = "SysSign Inspector Pro";

    // NET_FW_PROFILE_TYPE2 bits.
    private const int ProfileDomain = 1;
    private const int ProfilePrivate = 2;
    private const int ProfilePublic = 4;
    private const int ProfileAll = 0x7FFFFFFF;

    // HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND): what INetFwRules.Item returns for an unknown name.
    private const int HResultNotFound = unchecked((int)0x80070002);

    // ---------------------------------------------------------------- reading (COM)

    /// <summary>
    /// Throws when the firewall policy object cannot be created; the caller reports that as a
    /// read error. A single unreadable rule is skipped and counted in the warning instead.
    /// </summary>
    public FirewallSnapshot GetSnapshot()
    {
        dynamic policy = CreatePolicy();
        var snap = new FirewallSnapshot
        {
            DomainOn = (bool)policy.FirewallEnabled[ProfileDomain],
            PrivateOn = (bool)policy.FirewallEnabled[ProfilePrivate],
            PublicOn = (bool)policy.FirewallEnabled[ProfilePublic],
        };
        snap.On = snap.DomainOn || snap.PrivateOn || snap.PublicOn;

        int skipped = 0;
        foreach (dynamic rule in (System.Collections.IEnumerable)policy.Rules)
        {
            try { FirewallRuleItem item = MapRule(rule, snap.Rules.Count + 1); snap.Rules.Add(item); }
            catch { skipped++; }
        }

        var warnings = new List<string>();
        // NET_FW_MODIFY_STATE_GP_OVERRIDE: Group Policy rules win over local ones, so changes made
        // here may have no effect.
        try { if ((int)policy.LocalPolicyModifyState == 1) warnings.Add("Group Policy overrides the local firewall settings; changes made here may not take effect."); }
        catch { }
        if (skipped > 0) warnings.Add($"{skipped} rule(s) could not be read and are not listed.");
        snap.Warning = warnings.Count == 0 ? null : string.Join(" ", warnings);
        return snap;
    }

    public bool IsAnyProfileEnabled()
    {
        try
        {
            dynamic policy = CreatePolicy();
            return (bool)policy.FirewallEnabled[ProfileDomain]
                || (bool)policy.FirewallEnabled[ProfilePrivate]
                || (bool)policy.FirewallEnabled[ProfilePublic];
        }
        catch { return false; }
    }

    /// <summary>
    /// A failed read counts as "still there": Recheck clears the block flag on false, and a
    /// rule that could not be checked should not be reported as gone.
    /// </summary>
    public bool RuleExists(string ruleName)
    {
        try
        {
            dynamic policy = CreatePolicy();
            dynamic rule = policy.Rules.Item(ruleName);
            return rule != null;
        }
        // Late-bound COM turns the HRESULT into a mapped exception (FileNotFoundException here),
        // so the code is checked rather than the exception type.
        catch (Exception ex) when (ex.HResult == HResultNotFound) { return false; }
        catch { return true; }
    }

    /// <summary>Security Center lists registered third-party firewalls; servers have no SecurityCenter2.</summary>
    public IReadOnlyList<string> GetThirdPartyFirewalls()
    {
        var names = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM FirewallProduct");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    var name = mo["displayName"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                        names.Add(name);
                }
            }
        }
        catch { }
        return names;
    }

    private static dynamic CreatePolicy()
    {
        var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
            ?? throw new InvalidOperationException("The Windows Firewall COM object (HNetCfg.FwPolicy2) is not available.");
        return Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Could not create the Windows Firewall COM object.");
    }

    /// <summary>
    /// Turns one INetFwRule (read late-bound, so any object with the same property names works)
    /// into the text the Firewall Manager shows.
    /// </summary>
    internal static FirewallRuleItem MapRule(dynamic rule, int index)
    {
        string name = (string?)rule.Name ?? "";
        string? description = (string?)rule.Description;
        string? app = (string?)rule.ApplicationName;
        return new FirewallRuleItem
        {
            Index = index,
            RuleName = name,
            RuleId = name,
            // NET_FW_RULE_DIRECTION: 1 = in, 2 = out.
            Direction = (int)rule.Direction == 1 ? "Inbound" : "Outbound",
            // NET_FW_ACTION: 0 = block, 1 = allow.
            Action = (int)rule.Action == 0 ? "Block" : "Allow",
            Enabled = (bool)rule.Enabled,
            // Built-in rules store paths such as %SystemRoot%\system32\svchost.exe; expanding them
            // lets the signature check find the file.
            Program = string.IsNullOrWhiteSpace(app) ? "Any" : Environment.ExpandEnvironmentVariables(app),
            Protocol = ProtocolText((int)rule.Protocol),
            LocalPort = AnyIfWildcard((string?)rule.LocalPorts),
            RemotePort = AnyIfWildcard((string?)rule.RemotePorts),
            LocalIp = AddressText((string?)rule.LocalAddresses),
            RemoteIp = AddressText((string?)rule.RemoteAddresses),
            Profile = ProfileText((int)rule.Profiles),
            CreatedBy = CreatedByFor(description, (string?)rule.Grouping),
            Description = description ?? "",
        };
    }

    /// <summary>
    /// Built-in Windows rules (and packaged-app rules) carry an indirect resource string such as
    /// "@FirewallAPI.dll,-28502" as their group; rules added by hand or by installers do not.
    /// </summary>
    internal static string CreatedByFor(string? description, string? grouping)
    {
        if (description != null && description.Contains(OwnDescription, StringComparison.OrdinalIgnoreCase)) return OwnCreator;
        if (grouping != null && grouping.StartsWith('@')) return "System";
        return "User";
    }

    private static string ProtocolText(int protocol) => protocol switch
    {
        256 => "Any",
        6 => "TCP",
        17 => "UDP",
        1 => "ICMPv4",
        58 => "ICMPv6",
        _ => protocol.ToString(),
    };

    private static string AnyIfWildcard(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Trim() == "*" ? "Any" : value;

    /// <summary>
    /// The API reports a single IPv4 host as "a.b.c.d/255.255.255.255"; the mask is dropped so the
    /// address can be pre-filled into the Block/Allow IP dialog as plain text.
    /// </summary>
    private static string AddressText(string? value)
    {
        var text = AnyIfWildcard(value);
        return text == "Any" ? text : text.Replace("/255.255.255.255", "");
    }

    private static string ProfileText(int profiles)
    {
        int known = profiles & (ProfileDomain | ProfilePrivate | ProfilePublic);
        if (profiles == ProfileAll || known == (ProfileDomain | ProfilePrivate | ProfilePublic)) return "All";
        var parts = new List<string>();
        if ((known & ProfileDomain) != 0) parts.Add("Domain");
        if ((known & ProfilePrivate) != 0) parts.Add("Private");
        if ((known & ProfilePublic) != 0) parts.Add("Public");
        return string.Join(", ", parts);
    }

    // ---------------------------------------------------------------- changing (netsh)

    public (bool ok, string message) SetAllProfilesState(bool on) =>
        RunNetsh("advfirewall set allprofiles state " + (on ? "on" : "off"));

    public (bool ok, string message) DeleteRule(string ruleName) =>
        RunNetsh(BuildDeleteRuleArgs(ruleName));

    public (bool ok, string message) SetRuleEnabled(string ruleId, bool enable) =>
        RunNetsh($"advfirewall firewall set rule name={Quote(ruleId)} new enable={(enable ? "yes" : "no")}");

    public (bool ok, string message) BlockNetwork(string name, string programPath) =>
        AddBothDirections("SysSign Block Network - " + name, "block", programPath, null);

    public (bool ok, string message) AllowNetwork(string name, string programPath)
    {
        // Block rules win over allow rules, so this program's own block rule for the name is
        // lifted first, as AllowIp does; a missing block rule is not an error.
        RunNetsh(BuildDeleteRuleArgs("SysSign Block Network - " + name));
        return AddBothDirections("SysSign Allow Network - " + name, "allow", programPath, null);
    }

    /// <summary>The rule name must stay "SysSign Block IP - {ip}": the Network page deletes that exact name.</summary>
    public (bool ok, string message) BlockIp(string ip)
    {
        if (!IsValidIpOrCidr(ip)) return (false, $"'{ip}' is not a valid IP address or CIDR range.");
        return AddBothDirections("SysSign Block IP - " + ip.Trim(), "block", null, ip.Trim());
    }

    public (bool ok, string message) AllowIp(string ip)
    {
        if (!IsValidIpOrCidr(ip)) return (false, $"'{ip}' is not a valid IP address or CIDR range.");
        ip = ip.Trim();
        // Block rules win over allow rules in Windows Firewall, so this program's own block for
        // the address is lifted first; a missing block rule is not an error.
        RunNetsh(BuildDeleteRuleArgs("SysSign Block IP - " + ip));
        return AddBothDirections("SysSign Allow IP - " + ip, "allow", null, ip);
    }

    public (bool ok, string message) AddOutboundBlockRule(string ruleName, string programPath)
    {
        var (ok, output) = RunNetsh(BuildAddRuleArgs(ruleName, "out", "block", programPath, null));
        return ok ? (true, "Outbound block rule created.") : (false, output);
    }

    public (bool ok, string error) AddIpBlockRule(string ruleName, string ip)
    {
        var (ok, output) = RunNetsh(BuildAddRuleArgs(ruleName, "out", "block", null, ip));
        return ok ? (true, "") : (false, output);
    }

    public (bool ok, string message) BackupRules(string filePath) =>
        RunNetsh("advfirewall export " + Quote(filePath));

    /// <summary>Two rules with the same name; `delete rule name=` later removes both at once.</summary>
    private static (bool ok, string message) AddBothDirections(string ruleName, string action, string? programPath, string? remoteIp)
    {
        foreach (var dir in new[] { "in", "out" })
        {
            var (ok, output) = RunNetsh(BuildAddRuleArgs(ruleName, dir, action, programPath, remoteIp));
            if (!ok) return (false, output);
        }
        return (true, $"Inbound and outbound rules '{ruleName}' created.");
    }

    internal static string BuildAddRuleArgs(string ruleName, string dir, string action, string? programPath, string? remoteIp)
    {
        var args = $"advfirewall firewall add rule name={Quote(ruleName)} dir={dir} action={action}";
        if (!string.IsNullOrEmpty(programPath)) args += " program=" + Quote(programPath);
        if (!string.IsNullOrEmpty(remoteIp)) args += " remoteip=" + remoteIp;
        return args + " enable=yes profile=any description=" + Quote(OwnDescription);
    }

    internal static string BuildDeleteRuleArgs(string ruleName) =>
        "advfirewall firewall delete rule name=" + Quote(ruleName);

    /// <summary>netsh splits its command line on spaces, so names and paths go in double quotes.</summary>
    internal static string Quote(string value) => "\"" + value + "\"";

    /// <summary>
    /// A single IPv4/IPv6 address or a CIDR range. IPAddress.TryParse alone also accepts short
    /// forms such as "10" or "1.2.3", which netsh would read differently, so IPv4 needs four parts.
    /// </summary>
    internal static bool IsValidIpOrCidr(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address)) return false;
        bool v6 = address.AddressFamily == AddressFamily.InterNetworkV6;
        if (!v6 && parts[0].Split('.').Length != 4) return false;
        if (parts.Length == 1) return true;
        return parts[1].Length > 0 && parts[1].All(char.IsAsciiDigit)
            && int.TryParse(parts[1], out int prefix) && prefix <= (v6 ? 128 : 32);
    }

    private static (bool ok, string message) RunNetsh(string arguments) => WdacService.RunTool("netsh.exe", arguments);
}
