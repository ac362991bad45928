using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using Xunit;

namespace SysSignInspectorPro.Tests;

public class TrustListTests
{
    [Fact]
    public void Export_then_import_keeps_entries_and_enum_names()
    {
        var dir = TestEnvironment.NewFolder();
        var svc = new TrustListService();
        var wl = new WhitelistEntry { FileName = "a.exe", Sha256 = "aa11", TrustStatus = TrustStatus.HashChanged,
                                      FirstAddedDate = new DateTime(2024, 5, 1, 8, 30, 0), IsSelected = true };
        var bl = new BlocklistEntry { FileName = "b.exe", Sha256 = "bb22", NetworkBlocked = true,
                                      BlockStatus = BlockStatus.FullyBlocked, Reason = "miner" };

        svc.ExportTo(Path.Combine(dir, "wl.json"), new[] { wl });
        svc.ExportTo(Path.Combine(dir, "bl.json"), new[] { bl });

        // Saved by name, so a reordered enum cannot change the meaning of a saved list.
        Assert.Contains("\"HashChanged\"", File.ReadAllText(Path.Combine(dir, "wl.json")));
        Assert.Contains("\"FullyBlocked\"", File.ReadAllText(Path.Combine(dir, "bl.json")));

        var w = Assert.Single(svc.ImportFrom<WhitelistEntry>(Path.Combine(dir, "wl.json")));
        Assert.Equal(("a.exe", "aa11", TrustStatus.HashChanged), (w.FileName, w.Sha256, w.TrustStatus));
        Assert.Equal(wl.FirstAddedDate, w.FirstAddedDate);
        Assert.False(w.IsSelected);
        var b = Assert.Single(svc.ImportFrom<BlocklistEntry>(Path.Combine(dir, "bl.json")));
        Assert.Equal(("b.exe", "bb22", BlockStatus.FullyBlocked, "miner", true),
                     (b.FileName, b.Sha256, b.BlockStatus, b.Reason, b.NetworkBlocked));
    }

    [Fact]
    public void Saved_lists_load_back_and_a_corrupt_list_loads_empty()
    {
        var svc = new TrustListService();
        svc.SaveBlocklist(new[] { new BlocklistEntry { Sha256 = "cc33", BlockStatus = BlockStatus.RuleFailed } });
        Assert.Equal(BlockStatus.RuleFailed, Assert.Single(svc.LoadBlocklist()).BlockStatus);

        File.WriteAllText(Path.Combine(SettingsService.DataFolder, "whitelist.json"), "[{\"Sha256\":");
        Assert.Empty(svc.LoadWhitelist());
    }

    [Theory]
    [InlineData(false, false, false, BlockStatus.Blocklisted)]
    [InlineData(true, false, false, BlockStatus.NetworkBlocked)]
    [InlineData(false, true, false, BlockStatus.ExecutionBlocked)]
    [InlineData(true, true, false, BlockStatus.FullyBlocked)]
    [InlineData(true, true, true, BlockStatus.RuleFailed)]
    public void RefreshStatus_prefers_failed_rule_then_both_blocks(bool net, bool exec, bool failed, BlockStatus expected)
    {
        var e = new BlocklistEntry { BlockStatus = BlockStatus.Removed, NetworkBlocked = net, ExecutionBlocked = exec };
        e.RuleFailed = failed;
        e.RefreshStatus();
        Assert.Equal(expected, e.BlockStatus);
    }
}

public class ProtectedListTests
{
    // Off Windows DPAPI is missing, so the key file cannot be written: the key is kept in memory.

    [Fact]
    public void Saved_list_verifies_when_the_key_file_cannot_be_written()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "wl.txt");
        var svc = new ProtectedListService();
        svc.Save(file, "Whitelist", new[] { new WhitelistEntry { Sha256 = "aa11" } });

        var res = svc.Load<WhitelistEntry>(file, "Whitelist");
        Assert.Equal(ProtectedListService.LoadStatus.Ok, res.Status);
        Assert.Equal("aa11", Assert.Single(res.Items).Sha256);
    }

    [Fact]
    public void Edited_protected_file_is_rejected_as_tampered()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "wl.txt");
        var svc = new ProtectedListService();
        svc.Save(file, "Whitelist", new[] { new WhitelistEntry { Sha256 = "aa11" } });
        var lines = File.ReadAllLines(file);
        Assert.Equal("SYSSIGN-PROTECTED-LIST/1", lines[0]);
        var i = Array.FindIndex(lines, l => l.StartsWith("DATA: "));
        lines[i] = "DATA: " + Convert.ToBase64String("[{\"Sha256\":\"ff99\"}]"u8.ToArray());
        File.WriteAllLines(file, lines);

        var res = svc.Load<WhitelistEntry>(file, "Whitelist");
        Assert.Equal(ProtectedListService.LoadStatus.Tampered, res.Status);
        Assert.Empty(res.Items);
    }

    [Theory]
    [InlineData("[{\"Sha256\":\"aa11\"}]")]
    [InlineData("SYSSIGN-PROTECTED-LIST/1\n# Type: Whitelist\nDATA: W10=\n")]
    public void Plain_json_or_unsigned_file_is_not_protected(string content)
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "list.txt");
        File.WriteAllText(file, content);
        var res = new ProtectedListService().Load<WhitelistEntry>(file, "Whitelist");
        Assert.Equal(ProtectedListService.LoadStatus.NotProtected, res.Status);
        Assert.Empty(res.Items);
    }
}
