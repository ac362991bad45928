/*
 * Tests the static helpers of NetworkIntegrityService and NetworkUsageTracker on temporary files.
 * The hosts tests write a hosts file, parse it into one item per host name, comment out or delete
 * single lines in place, and copy the file into a backup folder. The classification tests run IP
 * and domain inputs through the private-address, known-DNS, critical-domain and security-domain
 * checks. The tracker tests cover byte formatting, per-window usage sums that survive a save and
 * reload, and connection ids built from raw table rows.
 */
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using Xunit;

namespace SysSignInspectorPro.Tests;

public class NetworkTests
{
    /// <summary>
    /// Writes the text unchanged into a fresh folder, so each test's line endings reach the parser
    /// exactly as written.
    /// </summary>
    private static string WriteHosts(string text)
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "hosts");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ParseHosts_GivesOneItemPerNameOfEachActiveLine()
    {
        // Only active lines that start with an address yield items. Comment, blank,
        // whitespace-only and commented-out lines add nothing, as does a line that starts with a
        // non-address. Text after "#" on an active line is not read as a host.
        var path = WriteHosts(
            "# comment line\n\n127.0.0.1 localhost\n   \n0.0.0.0\tads.example.com  tracker.example.com # blockers\n" +
            "#10.0.0.1 disabled.example.com\nnot-an-address host.example.com\n");

        var items = NetworkIntegrityService.ParseHosts(path);

        Assert.Equal(new[] { "localhost", "ads.example.com", "tracker.example.com" }, items.Select(i => i.DomainSetting));
        Assert.All(items, i => { Assert.Equal(NetItemKind.Hosts, i.Kind); Assert.Equal(path, i.HostsPath); });
        // Both names from the tab-separated line share its target, and each keeps the whole raw
        // line, trailing comment included, as HostsLine.
        Assert.Equal("0.0.0.0", items[2].ValueTarget);
        Assert.Equal("0.0.0.0\tads.example.com  tracker.example.com # blockers", items[2].HostsLine);
    }

    [Fact]
    public void EditHostsLine_ChangesExactlyOneLineAndReportsAMissingOne()
    {
        const string line = "1.2.3.4 bank.example.com";
        // The same line appears twice with CRLF endings. Commenting out changes only the first
        // copy. Removal then skips the "# " copy, which no longer matches, and deletes the second
        // copy together with its line ending.
        var path = WriteHosts($"# header\r\n{line}\r\n127.0.0.1 localhost\r\n{line}\r\n");

        var (ok, _) = NetworkIntegrityService.EditHostsLine(path, line, commentOut: true);
        Assert.True(ok);
        Assert.Equal($"# header\r\n# {line}\r\n127.0.0.1 localhost\r\n{line}\r\n", File.ReadAllText(path));

        Assert.True(NetworkIntegrityService.EditHostsLine(path, line, commentOut: false).ok);
        Assert.Equal($"# header\r\n# {line}\r\n127.0.0.1 localhost\r\n", File.ReadAllText(path));

        // With no matching line left, the edit fails with a message and leaves the file exactly as
        // it was.
        var missing = NetworkIntegrityService.EditHostsLine(path, line, commentOut: false);
        Assert.False(missing.ok);
        Assert.Contains("not found", missing.message);
        Assert.Equal($"# header\r\n# {line}\r\n127.0.0.1 localhost\r\n", File.ReadAllText(path));
    }

    [Fact]
    public void BackupHosts_CopiesTheFileIntoTheBackupFolder()
    {
        var path = WriteHosts("127.0.0.1 localhost\n");
        // The backups folder does not exist beforehand, so BackupHosts must create it. For a
        // source file that does not exist it returns null instead.
        var folder = Path.Combine(TestEnvironment.NewFolder(), "backups");

        var backup = NetworkIntegrityService.BackupHosts(path, folder);

        Assert.NotNull(backup);
        Assert.StartsWith(folder, backup);
        Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(backup));
        Assert.Null(NetworkIntegrityService.BackupHosts(path + ".missing", folder));
    }

    /// <summary>
    /// The private check takes loopback, link-local, site-local and unique-local IPv6, IPv4-mapped
    /// IPv6 and the name localhost, but not 172.32 outside the 172.16 block. Domain checks accept a
    /// listed domain or its subdomains. A longer name that ends in the same letters, or one that
    /// begins with a listed domain, is rejected.
    /// </summary>
    [Theory]
    [InlineData("private", "10.1.2.3", true)]
    [InlineData("private", "172.16.0.1", true)]
    [InlineData("private", "172.32.0.1", false)]
    [InlineData("private", "192.168.1.1", true)]
    [InlineData("private", "127.0.0.1", true)]
    [InlineData("private", "169.254.10.10", true)]
    [InlineData("private", "fe80::1", true)]
    [InlineData("private", "fec0:0:0:ffff::1", true)]
    [InlineData("private", "fd12:3456::1", true)]
    [InlineData("private", "::ffff:192.168.0.1", true)]
    [InlineData("private", "localhost", true)]
    [InlineData("private", "8.8.8.8", false)]
    [InlineData("private", "2001:4860:4860::8888", false)]
    [InlineData("private", "junk", false)]
    [InlineData("gooddns", "1.1.1.1", true)]
    [InlineData("gooddns", "2001:4860:4860:0:0:0:0:8888", true)]
    [InlineData("gooddns", "5.6.7.8", false)]
    [InlineData("gooddns", "junk", false)]
    [InlineData("critical", "microsoft.com", true)]
    [InlineData("critical", "download.windowsupdate.com", true)]
    [InlineData("critical", "www.paypal.com", true)]
    [InlineData("critical", "online.mybank.net", true)]
    [InlineData("critical", "notmicrosoft.com", false)]
    [InlineData("critical", "microsoft.com.evil.net", false)]
    [InlineData("critical", "example.org", false)]
    [InlineData("critical", "", false)]
    [InlineData("security", "update.eset.com", true)]
    [InlineData("security", "virustotal.com", true)]
    [InlineData("security", "fakekaspersky.com", false)]
    [InlineData("security", "microsoft.com", false)]
    public void NetworkRules_ClassifyEachKindOfInput(string rule, string input, bool expected)
    {
        bool actual = rule switch
        {
            "private" => NetworkIntegrityService.IsPrivateIp(input),
            "gooddns" => NetworkIntegrityService.IsKnownGoodDns(input),
            "critical" => NetworkIntegrityService.IsCriticalDomain(input),
            _ => NetworkIntegrityService.IsSecurityDomain(input),
        };
        Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(5L * 1024 * 1024, "5.0 MB")]
    [InlineData(3L * 1024 * 1024 * 1024 / 2, "1.5 GB")]
    [InlineData(2L * 1024 * 1024 * 1024 * 1024, "2.0 TB")]
    public void FormatBytes_PicksTheUnit(long bytes, string expected)
    {
        // The expected text uses a dot that is swapped for the current culture's decimal
        // separator. Units step by 1024, so 1536 bytes is 1.5 KB while 1023 stays in bytes.
        Assert.Equal(expected.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator),
            NetworkUsageTracker.FormatBytes(bytes));
    }

    [Fact]
    public void Usage_SumsPerWindowAndSurvivesSaveAndLoad()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "usage.json");
        var now = DateTime.UtcNow;
        var key = NetworkUsageTracker.KeyFor(@"C:\Apps\Browser.exe", "Browser");
        // The using block disposes the first tracker after Save, so the second instance sees only
        // what reached the file.
        using (var tracker = new NetworkUsageTracker(file))
        {
            tracker.Record(key, 100, 1000, now.AddMinutes(-10));
            tracker.Record(key, 50, 500, now.AddMinutes(-12));
            tracker.Record(key, 20, 200, now.AddHours(-3));
            tracker.Record(key, 7, 70, now.AddDays(-3));
            tracker.Record(key, 9999, 9999, now.AddDays(-8));
            tracker.Record("other.exe", 1, 1, now);
            tracker.Save();
        }

        var loaded = new NetworkUsageTracker(file);
        // Hour sums the records from 10 and 12 minutes ago (150/1500). Day adds the 3-hour-old
        // record (170/1700), and Week adds the 3-day-old one (177/1770). The other key's bytes
        // never mix in.
        Assert.Equal((150L, 1500L), loaded.Get(key, NetworkUsageTracker.Window.Hour, now));
        Assert.Equal((170L, 1700L), loaded.Get(key, NetworkUsageTracker.Window.Day, now));
        Assert.Equal((177L, 1770L), loaded.Get(key, NetworkUsageTracker.Window.Week, now));
        Assert.Equal((0L, 0L), loaded.Get("unknown", NetworkUsageTracker.Window.Week, now));
        // The 8-day-old bucket was pruned on save, so even a window reaching back 12 days omits it.
        Assert.Equal((177L, 1770L), loaded.Get(key, NetworkUsageTracker.Window.Week, now.AddDays(-5)));
    }

    [Fact]
    public void ConnectionId_IgnoresTheTcpStateButNotTheEndpoints()
    {
        var v4 = new byte[24];
        v4[0] = 5; v4[8] = 1; // ESTABLISHED, local port
        var v4Closing = (byte[])v4.Clone(); v4Closing[0] = 8; // CLOSE_WAIT
        var v4Other = (byte[])v4.Clone(); v4Other[16] = 2; // another remote port
        // The id must not change when only the state byte changes. It must change when the remote
        // port or the owning PID does.
        Assert.Equal(NetworkUsageTracker.ConnectionId(true, v4), NetworkUsageTracker.ConnectionId(true, v4Closing));
        Assert.NotEqual(NetworkUsageTracker.ConnectionId(true, v4), NetworkUsageTracker.ConnectionId(true, v4Other));

        var v6 = new byte[56];
        v6[48] = 5; v6[52] = 9; // state, PID
        var v6Closing = (byte[])v6.Clone(); v6Closing[48] = 8;
        var v6OtherPid = (byte[])v6.Clone(); v6OtherPid[52] = 10;
        Assert.Equal(NetworkUsageTracker.ConnectionId(false, v6), NetworkUsageTracker.ConnectionId(false, v6Closing));
        Assert.NotEqual(NetworkUsageTracker.ConnectionId(false, v6), NetworkUsageTracker.ConnectionId(false, v6OtherPid));
    }
}
