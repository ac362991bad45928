/*
 * Collects the machine's name-resolution and traffic-routing settings into one numbered list of
 * NetworkIntegrityItem rows, and edits the hosts file on request. Enumerate calls five independent
 * readers (hosts file, adapter DNS servers, the per-user manual proxy, the DNS client cache
 * filtered by the domain lists, and browser Secure DNS settings) and numbers what they return. The
 * static predicates IsPrivateIp, IsKnownGoodDns, IsCriticalDomain and IsSecurityDomain classify
 * those values, and DnsCache uses the two domain predicates to decide what to keep. Hosts edits
 * find a line by the exact HostsLine text that ParseHosts recorded, so an item must come from a
 * current read of the same file.
 */
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// The places that decide where a name resolves or where traffic goes: hosts file, adapter DNS
/// servers, the manual proxy, sensitive names in the DNS cache and browser Secure DNS.
/// </summary>
public sealed class NetworkIntegrityService
{
    /// <summary>
    /// Environment.SystemDirectory is the system32 folder, so this resolves to its
    /// drivers\etc\hosts wherever Windows is installed.
    /// </summary>
    public static string HostsPath { get; } =
        Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>
    /// Entries are in the canonical text that IPAddress.ToString produces, and IsKnownGoodDns
    /// canonicalises its input the same way before looking it up.
    /// </summary>
    private static readonly HashSet<string> KnownGoodDnsServers = new[]
    {
        // Google, Cloudflare (incl. malware / family filters), Quad9, OpenDNS, AdGuard
        "8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844",
        "1.1.1.1", "1.0.0.1", "1.1.1.2", "1.0.0.2", "1.1.1.3", "1.0.0.3",
        "2606:4700:4700::1111", "2606:4700:4700::1001",
        "9.9.9.9", "149.112.112.112", "2620:fe::fe", "2620:fe::9",
        "208.67.222.222", "208.67.220.220", "2620:119:35::35", "2620:119:53::53",
        "94.140.14.14", "94.140.15.15",
    }.ToHashSet();

    /// <summary>
    /// DnsCache keeps a cached record only for these names and their subdomains, or for a name that
    /// IsCriticalDomain flags by a "bank" label.
    /// </summary>
    private static readonly string[] CriticalDomains =
    {
        "microsoft.com", "windowsupdate.com", "windows.com", "windows.net", "live.com",
        "microsoftonline.com", "office.com", "outlook.com",
        "paypal.com", "paypal.me",
        "chase.com", "wellsfargo.com", "citi.com", "hsbc.com", "barclays.co.uk", "santander.com",
    };

    private static readonly string[] SecurityDomains =
    {
        "kaspersky.com", "eset.com", "avast.com", "avg.com", "bitdefender.com", "malwarebytes.com",
        "norton.com", "symantec.com", "mcafee.com", "sophos.com", "trendmicro.com", "f-secure.com",
        "avira.com", "drweb.com", "emsisoft.com", "virustotal.com", "crowdstrike.com", "sentinelone.net",
    };

    /// <summary>Secure DNS (DoH) endpoints of the well-known providers, matched by host.</summary>
    private static readonly (string Host, string Name)[] DohProviders =
    {
        ("cloudflare-dns.com", "Cloudflare"), ("one.one.one.one", "Cloudflare"),
        ("dns.google", "Google"), ("quad9.net", "Quad9"), ("opendns.com", "OpenDNS"),
        ("nextdns.io", "NextDNS"), ("adguard-dns.com", "AdGuard"), ("cleanbrowsing.org", "CleanBrowsing"),
    };

    public List<NetworkIntegrityItem> Enumerate()
    {
        var items = new List<NetworkIntegrityItem>();
        // Each source is read on its own, so one that fails does not hide the others.
        try { items.AddRange(ParseHosts(HostsPath)); } catch { }
        // The try around AddRange also covers the lazy iterators below, because their exceptions
        // only surface while AddRange enumerates them.
        try { items.AddRange(DnsServers()); } catch { }
        try { items.AddRange(Proxy()); } catch { }
        try { items.AddRange(DnsCache()); } catch { }
        try { items.AddRange(SecureDns()); } catch { }
        // Numbers are 1-based and follow source order, with hosts entries first and Secure DNS
        // last; they are assigned afresh on every call.
        for (int i = 0; i < items.Count; i++) items[i].Number = i + 1;
        return items;
    }

    /// <summary>
    /// One item per host name of every active line; commented and blank lines are skipped, and
    /// a trailing "# comment" is not part of the entry.
    /// </summary>
    internal static List<NetworkIntegrityItem> ParseHosts(string path)
    {
        var items = new List<NetworkIntegrityItem>();
        // A missing hosts file gives an empty list, not an error.
        if (!File.Exists(path)) return items;
        foreach (var line in File.ReadAllLines(path))
        {
            var content = line;
            int hash = content.IndexOf('#');
            // Cutting at the first # drops a trailing comment, and a line that starts with #
            // becomes empty and yields no parts.
            if (hash >= 0) content = content[..hash];
            var parts = content.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Windows ignores a line whose first field is not an address, so it is no entry.
            if (parts.Length < 2 || !IPAddress.TryParse(parts[0], out _)) continue;
            // Each alias on the line becomes its own item, and all of them carry the same raw
            // HostsLine, so editing one of them changes the whole line.
            foreach (var host in parts.Skip(1))
                items.Add(new NetworkIntegrityItem
                {
                    Kind = NetItemKind.Hosts,
                    Source = "Hosts file",
                    EntryType = "Hosts entry",
                    DomainSetting = host,
                    ValueTarget = parts[0],
                    Location = path,
                    Status = "Active",
                    HostsLine = line,
                    HostsPath = path
                });
        }
        return items;
    }

    /// <summary>
    /// Returns the backup path, or null when the folder cannot be created or the copy fails.
    /// </summary>
    public string? BackupHosts() => BackupHosts(HostsPath, Path.Combine(SettingsService.DataFolder, "HostsBackups"));

    internal static string? BackupHosts(string hostsPath, string backupFolder)
    {
        try
        {
            Directory.CreateDirectory(backupFolder);
            // The name is precise only to the second and the copy overwrites, so two backups in
            // the same second leave only the later one.
            var dest = Path.Combine(backupFolder, $"hosts_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
            File.Copy(hostsPath, dest, overwrite: true);
            return dest;
        }
        catch { return null; }
    }

    public (bool ok, string message) EditHostsLine(string hostsLine, bool commentOut) =>
        EditHostsLine(HostsPath, hostsLine, commentOut);

    /// <summary>
    /// Comments out ("# " prefix) or deletes the first line equal to <paramref name="hostsLine"/>;
    /// every other line, and each line's own ending, is written back unchanged.
    /// </summary>
    internal static (bool ok, string message) EditHostsLine(string path, string hostsLine, bool commentOut)
    {
        try
        {
            // Splitting on \n alone keeps each \r attached to its line, so both CRLF and LF
            // endings survive the rejoin below.
            var lines = File.ReadAllText(path).Split('\n').ToList();
            // The \r is trimmed only for the comparison, because File.ReadAllLines had already
            // removed it when ParseHosts stored HostsLine; only the first identical line is
            // changed.
            int index = lines.FindIndex(l => l.TrimEnd('\r') == hostsLine);
            if (index < 0)
                return (false, "The hosts entry was not found. The file may have changed; refresh and try again.");
            // With the "# " prefix, ParseHosts treats the whole line as a comment on the next
            // read.
            if (commentOut) lines[index] = "# " + lines[index];
            else lines.RemoveAt(index);
            // Joining on '\n' restores the separators removed by the split, so untouched lines
            // come back byte for byte apart from encoding.
            File.WriteAllText(path, string.Join('\n', lines));
            return (true, commentOut ? "The hosts entry was commented out." : "The hosts entry was removed.");
        }
        catch (UnauthorizedAccessException)
        {
            return (false, "Access denied. Editing the hosts file needs administrator rights.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public (bool ok, string message) FlushDnsCache()
    {
        // On failure the tool's own output becomes the message shown to the user.
        var (ok, output) = WdacService.RunTool("ipconfig.exe", "/flushdns");
        return ok ? (true, "The DNS resolver cache was flushed.") : (false, output);
    }

    /// <summary>
    /// Loopback, private, link-local and carrier-grade NAT ranges (IPv4), and ::1, fe80::/10,
    /// fec0::/10 (the site-local placeholders Windows lists as DNS servers) and fc00::/7 (IPv6).
    /// "localhost" counts too, as a proxy is often written with it.
    /// </summary>
    public static bool IsPrivateIp(string ip)
    {
        // "localhost" is checked by name first because IPAddress cannot parse it.
        if (string.Equals(ip.Trim(), "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (!IPAddress.TryParse(ip.Trim(), out var addr)) return false;
        if (addr.IsIPv4MappedToIPv6) addr = addr.MapToIPv4();
        if (IPAddress.IsLoopback(addr)) return true;
        var b = addr.GetAddressBytes();
        // Ranges by leading bytes: 10/8, 172.16/12 (second byte 16 to 31), 192.168/16, 169.254/16
        // and 100.64/10 (second byte 64 to 127).
        if (addr.AddressFamily == AddressFamily.InterNetwork)
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
        // Masking the low bit of the first byte covers fc00::/7: for fd12:: the test is 0xFD &
        // 0xFE = 0xFC, a match.
        return addr.IsIPv6LinkLocal || addr.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC;
    }

    /// <summary>
    /// Parsing first normalises the spelling, so 2001:4860:4860:0:0:0:0:8888 matches the compressed
    /// entry; text that is not an address is never known-good.
    /// </summary>
    public static bool IsKnownGoodDns(string ip) =>
        IPAddress.TryParse(ip.Trim(), out var addr) && KnownGoodDnsServers.Contains(addr.ToString());

    /// <summary>
    /// SkipLast(1) drops the top-level label, so "mybank.example.com" counts through "mybank" while
    /// a ".bank" ending on its own does not; the "bank" test is case-sensitive.
    /// </summary>
    public static bool IsCriticalDomain(string domain) =>
        MatchesAny(domain, CriticalDomains) || domain.Split('.').SkipLast(1).Any(l => l.Contains("bank"));

    public static bool IsSecurityDomain(string domain) => MatchesAny(domain, SecurityDomains);

    /// <summary>The name itself or any subdomain of one of the listed domains.</summary>
    private static bool MatchesAny(string domain, IEnumerable<string> list)
    {
        // A trailing root dot is removed, so "paypal.com." matches; matching is ordinal, which is
        // why DnsCache lowercases names first.
        var d = domain.Trim().TrimEnd('.');
        return list.Any(s => d == s || d.EndsWith("." + s, StringComparison.Ordinal));
    }

    private static IEnumerable<NetworkIntegrityItem> DnsServers()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only adapters that are up and not loopback contribute servers.
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            // Each address is rebuilt from its bytes, which drops any IPv6 scope id, so the shown
            // text has no %suffix and is in the canonical form that IsKnownGoodDns compares.
            foreach (var dns in nic.GetIPProperties().DnsAddresses)
                yield return new NetworkIntegrityItem
                {
                    Kind = NetItemKind.Dns,
                    Source = "Network adapter",
                    EntryType = "DNS server",
                    DomainSetting = nic.Name,
                    ValueTarget = new IPAddress(dns.GetAddressBytes()).ToString(),
                    Location = nic.Description,
                    Status = "Active"
                };
        }
    }

    private static IEnumerable<NetworkIntegrityItem> Proxy()
    {
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsKey);
        // A missing key leaves key null and ends here, so the later key.GetValue never runs on
        // null; a ProxyEnable value that is not a DWORD counts as off.
        if (key?.GetValue("ProxyEnable") is not int enabled || enabled == 0) yield break;
        if (key.GetValue("ProxyServer") is not string server || string.IsNullOrWhiteSpace(server)) yield break;
        yield return new NetworkIntegrityItem
        {
            Kind = NetItemKind.Proxy,
            Source = "Internet Settings",
            EntryType = "Manual proxy",
            DomainSetting = "ProxyServer",
            ValueTarget = server.Trim(),
            Location = @"HKCU\" + InternetSettingsKey,
            Status = "Enabled"
        };
    }

    /// <summary>
    /// MSFT_DNSClientCache is the data behind Get-DnsClientCache; unlike ipconfig /displaydns its
    /// field names do not change with the display language.
    /// </summary>
    private static IEnumerable<NetworkIntegrityItem> DnsCache()
    {
        var items = new List<NetworkIntegrityItem>();
        // Produces one item per distinct name and address pair: a name cached with three addresses
        // yields three items, and repeats of the same pair are dropped.
        var seen = new HashSet<string>();
        using var searcher = new ManagementObjectSearcher(@"root\StandardCimv2",
            "SELECT Entry, Data, Type FROM MSFT_DNSClientCache");
        foreach (ManagementObject mo in searcher.Get())
        {
            using (mo)
            {
                // Lowercased here because MatchesAny compares ordinally.
                var name = (mo["Entry"] as string ?? "").ToLowerInvariant();
                var data = mo["Data"] as string ?? "";
                // A (1) and AAAA (28) records are the ones that say where a name goes.
                var type = Convert.ToInt32(mo["Type"] ?? 0);
                if (type is not (1 or 28) || name.Length == 0) continue;
                if (!IsCriticalDomain(name) && !IsSecurityDomain(name)) continue;
                if (!seen.Add(name + "|" + data)) continue;
                items.Add(new NetworkIntegrityItem
                {
                    Kind = NetItemKind.Cache,
                    Source = "DNS cache",
                    EntryType = type == 1 ? "A record" : "AAAA record",
                    DomainSetting = name,
                    ValueTarget = data,
                    Location = "DNS Client cache",
                    Status = "Active"
                });
            }
        }
        return items;
    }

    private static IEnumerable<NetworkIntegrityItem> SecureDns()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Both browsers keep the setting in the Local State file of their default user data
        // folder.
        foreach (var (browser, folder) in new[] { ("Chrome", @"Google\Chrome"), ("Edge", @"Microsoft\Edge") })
        {
            var path = Path.Combine(local, folder, "User Data", "Local State");
            if (!File.Exists(path)) continue;
            // A yield return cannot sit inside a try that has a catch, so the item is built in the
            // try and yielded after it; a malformed or unreadable Local State gives no item for
            // that browser.
            NetworkIntegrityItem? item = null;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("dns_over_https", out var doh))
                {
                    var mode = doh.TryGetProperty("mode", out var m) ? m.GetString() ?? "" : "";
                    var templates = doh.TryGetProperty("templates", out var t) ? t.GetString() ?? "" : "";
                    // Any mode other than "off" counts as enabled, including a missing mode, which
                    // appears as "mode: default".
                    item = SecureDnsItem(browser, path, mode, templates, mode != "off");
                }
            }
            catch { }
            if (item != null) yield return item;
        }

        var profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
        if (!Directory.Exists(profiles)) yield break;
        // Each profile folder is read separately, and one whose prefs.js is missing, unreadable or
        // has no network.trr.mode is skipped.
        foreach (var dir in Directory.GetDirectories(profiles))
        {
            var prefs = Path.Combine(dir, "prefs.js");
            if (!File.Exists(prefs)) continue;
            string text;
            try { text = File.ReadAllText(prefs); } catch { continue; }
            var mode = Pref(text, "network.trr.mode");
            if (mode == null) continue;
            // A custom URI takes precedence over the default one, and with neither the value shows
            // as the default provider.
            var uri = Pref(text, "network.trr.custom_uri") ?? Pref(text, "network.trr.uri") ?? "";
            // network.trr.mode 2 = DoH first, 3 = DoH only; 0 and 5 turn it off.
            yield return SecureDnsItem("Firefox (" + Path.GetFileName(dir) + ")", prefs,
                "trr.mode " + mode, uri, mode is "2" or "3");
        }
    }

    private static NetworkIntegrityItem SecureDnsItem(string browser, string path, string mode, string templates, bool enabled)
    {
        string value;
        if (string.IsNullOrWhiteSpace(templates)) value = "Default provider";
        else
        {
            var provider = DohProviders.FirstOrDefault(p => templates.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(u => HostOf(u) is { } h && (h == p.Host || h.EndsWith("." + p.Host))));
            // With no match, FirstOrDefault returns the default tuple, whose Name is null.
            value = provider.Name != null ? $"{provider.Name} ({templates})" : $"Custom: {templates}";
        }
        return new NetworkIntegrityItem
        {
            Kind = NetItemKind.SecureDns,
            Source = browser,
            EntryType = "Secure DNS (DoH)",
            DomainSetting = string.IsNullOrEmpty(mode) ? "mode: default" : "mode: " + mode,
            ValueTarget = value,
            Location = path,
            Status = enabled ? "Enabled" : "Disabled"
        };
    }

    /// <summary>
    /// The {?dns} template placeholder is stripped before parsing; a string that is still not an
    /// absolute URI gives null, which fails the match and makes the template Custom.
    /// </summary>
    private static string? HostOf(string url) =>
        Uri.TryCreate(url.Replace("{?dns}", ""), UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : null;

    private static string? Pref(string prefsJs, string name)
    {
        // Regex.Escape makes the dots in the pref name literal, and the quotes around the value
        // are optional: user_pref("network.trr.mode", 2); yields "2", while a quoted URI yields
        // the URI without quotes. Only the first occurrence is read.
        var m = Regex.Match(prefsJs, @"user_pref\(""" + Regex.Escape(name) + @""",\s*""?([^""\)]*)""?\);");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }
}
