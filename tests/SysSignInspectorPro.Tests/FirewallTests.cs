/*
 * Exercises FirewallService without touching the live firewall. MapRule gets ExpandoObject values
 * that carry the COM rule property names, and the tests check how raw direction, action, protocol,
 * profile and address values turn into display strings. The static helpers are called directly:
 * CreatedByFor for rule ownership, IsValidIpOrCidr for typed addresses, and BuildAddRuleArgs and
 * BuildDeleteRuleArgs for the netsh argument text. A last test checks that
 * AppLockerService.HasDenyExecuteAcl answers false for a path that does not exist.
 */
using System.Dynamic;
using SysSignInspectorPro.Services;
using Xunit;

namespace SysSignInspectorPro.Tests;

public class FirewallTests
{
    // Stands in for an INetFwRule: MapRule reads it late-bound, by the COM property names.
    private static dynamic ComRule(string name, int direction, int action, string? app, int protocol,
        string? localPorts, string? remoteAddresses, int profiles, string? description, string? grouping)
    {
        // Members are added by assignment, so the object has exactly the property names MapRule
        // reads. RemotePorts and LocalAddresses are always "*" and Enabled is always true.
        dynamic r = new ExpandoObject();
        r.Name = name; r.Description = description; r.ApplicationName = app; r.Protocol = protocol;
        r.LocalPorts = localPorts; r.RemotePorts = "*"; r.LocalAddresses = "*"; r.RemoteAddresses = remoteAddresses;
        r.Direction = direction; r.Action = action; r.Enabled = true; r.Profiles = profiles; r.Grouping = grouping;
        return r;
    }

    /// <summary>
    /// Direction 1, action 1, protocol 6 and profile mask 1 | 2 are expected to read as Inbound,
    /// Allow, TCP and "Domain, Private". A "*" port or address reads as Any, and the second
    /// argument comes back unchanged as Index.
    /// </summary>
    [Fact]
    public void MapRule_InboundAllowWithProgram()
    {
        // The variable is set for the whole test process, and MapRule must expand
        // %SYSSIGN_FW_TEST% inside ApplicationName, so the program becomes /opt/tools/tool.exe.
        Environment.SetEnvironmentVariable("SYSSIGN_FW_TEST", "/opt/tools");
        var item = FirewallService.MapRule(
            ComRule("Tool (TCP-In)", 1, 1, "%SYSSIGN_FW_TEST%/tool.exe", 6, "8080", "*", 1 | 2, null, "Tool"), 7);

        Assert.Equal(7, item.Index);
        Assert.Equal("Tool (TCP-In)", item.RuleId);
        Assert.Equal("Inbound", item.Direction);
        Assert.Equal("Allow", item.Action);
        Assert.Equal("/opt/tools/tool.exe", item.Program);
        Assert.Equal("TCP", item.Protocol);
        Assert.Equal("8080", item.LocalPort);
        Assert.Equal("Any", item.RemotePort);
        Assert.Equal("Any", item.RemoteIp);
        Assert.Equal("Domain, Private", item.Profile);
        Assert.Equal("User", item.CreatedBy);
    }

    [Fact]
    public void MapRule_OutboundBlockOnRemoteIp()
    {
        var item = FirewallService.MapRule(
            ComRule("SysSign Block IP - 203.0.113.7", 2, 0, null, 256, null, "203.0.113.7/255.255.255.255",
                0x7FFFFFFF, "Created by SysSign Inspector Pro", null), 1);

        Assert.Equal("Outbound", item.Direction);
        Assert.Equal("Block", item.Action);
        Assert.Equal("Any", item.Program);
        Assert.Equal("Any", item.Protocol);
        Assert.Equal("Any", item.LocalPort);
        Assert.Equal("203.0.113.7", item.RemoteIp);
        Assert.Equal("All", item.Profile);
        Assert.Equal("SysSign Inspector Pro", item.CreatedBy);
        Assert.True(item.IsBlock && item.HasSpecificRemoteIp);
    }

    /// <summary>
    /// The app's own description gives its product name, and the resource-style grouping gives
    /// System. A plain grouping name, or no data at all, falls back to User.
    /// </summary>
    [Theory]
    [InlineData("Created by SysSign Inspector Pro", null, "SysSign Inspector Pro")]
    [InlineData("Allows Remote Desktop", "@FirewallAPI.dll,-28752", "System")]
    [InlineData("Opened by the installer", "My Game", "User")]
    [InlineData(null, null, "User")]
    public void CreatedBy_OwnBuiltInOrUser(string? description, string? grouping, string expected) =>
        Assert.Equal(expected, FirewallService.CreatedByFor(description, grouping));

    /// <summary>
    /// Surrounding spaces are tolerated, but the address must be a complete IPv4 or IPv6 literal.
    /// An optional prefix must be a single number after one slash, at most 32 for IPv4 and 128 for
    /// IPv6. Host names are rejected.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.7", true)]
    [InlineData(" 10.0.0.0/8 ", true)]
    [InlineData("2001:db8::1", true)]
    [InlineData("2001:db8::/32", true)]
    [InlineData(null, false)]
    [InlineData("", false)]
    [InlineData("   ", false)]
    [InlineData("1.2.3", false)]
    [InlineData("300.1.1.1", false)]
    [InlineData("10.0.0.0/33", false)]
    [InlineData("10.0.0.0/", false)]
    [InlineData("10.0.0.0/8/1", false)]
    [InlineData("2001:db8::/129", false)]
    [InlineData("evil.example", false)]
    public void IpOrCidr_Validation(string? text, bool valid) =>
        Assert.Equal(valid, FirewallService.IsValidIpOrCidr(text));

    /// <summary>
    /// Input that fails the address check must come back as a failed pair with an explanatory
    /// message, not as an exception.
    /// </summary>
    [Fact]
    public void BlockIp_RefusesMalformedInputBeforeRunningNetsh()
    {
        var (ok, message) = new FirewallService().BlockIp("1.2.3.4; rm");
        Assert.False(ok);
        Assert.Contains("not a valid IP", message);
    }

    /// <summary>
    /// The rule name and the program path are quoted so that spaces stay inside one netsh argument,
    /// while the remote IP is left bare. A null program or IP leaves its key out entirely.
    /// </summary>
    [Fact]
    public void NetshLines_BlockIpAndProgram_QuoteNames()
    {
        Assert.Equal(
            "advfirewall firewall add rule name=\"SysSign Block IP - 203.0.113.7\" dir=in action=block remoteip=203.0.113.7 " +
            "enable=yes profile=any description=\"Created by SysSign Inspector Pro\"",
            FirewallService.BuildAddRuleArgs("SysSign Block IP - 203.0.113.7", "in", "block", null, "203.0.113.7"));
        Assert.Equal(
            "advfirewall firewall add rule name=\"SysSign Block Network - my app\" dir=out action=block " +
            "program=\"C:\\Program Files\\My App\\my app.exe\" enable=yes profile=any description=\"Created by SysSign Inspector Pro\"",
            FirewallService.BuildAddRuleArgs("SysSign Block Network - my app", "out", "block", @"C:\Program Files\My App\my app.exe", null));
        Assert.Equal("advfirewall firewall delete rule name=\"SysSign Block IP - 203.0.113.7\"",
            FirewallService.BuildDeleteRuleArgs("SysSign Block IP - 203.0.113.7"));
    }

    [Fact]
    public void HasDenyExecuteAcl_FalseForMissingFile() =>
        Assert.False(new AppLockerService().HasDenyExecuteAcl(Path.Combine(TestEnvironment.NewFolder(), "gone.exe")));
}
