/*
 * Checks the three report formats ReportService writes from the same two ProcessRecords, then the
 * persistence of settings and of the hash baseline. The CSV test reads raw bytes to see the BOM
 * and the quoting. The HTML test searches the text for encoded values and section counts, and the
 * JSON test parses the file and inspects the Processes array. The settings and baseline tests work
 * in SettingsService.DataFolder, which lies under TestEnvironment.Root.
 */
using System.Text;
using System.Text.Json;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using Xunit;

namespace SysSignInspectorPro.Tests;

public class ReportTests
{
    // One signed row with separators and quotes in its text, one suspicious unsigned row with
    // markup in its name and no path.
    private static List<ProcessRecord> Records() => new()
    {
        new() { Name = "a,b", Pid = 101, ParentPid = 4, Path = "/opt/a.exe", Publisher = "Acme \"Pro\"",
                Signature = SignatureStatus.Valid, Location = LocationStatus.Trusted, Status = ThreatLevel.Secure,
                Sha256 = new string('a', 64) },
        new() { Name = "<b>evil</b>", Pid = 202, Signature = SignatureStatus.Unsigned,
                Location = LocationStatus.Suspicious, Status = ThreatLevel.Dangerous },
    };

    [Fact]
    public async Task Csv_quotes_fields_with_separators_and_writes_bom()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "r.csv");
        await new ReportService().ExportCsvAsync(Records(), file);

        var bytes = await File.ReadAllBytesAsync(file);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        // The three BOM bytes are stripped before decoding. Lines are split on
        // Environment.NewLine, so the writer must end rows with the platform line ending.
        var lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).TrimEnd().Split(Environment.NewLine);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("Process,PID,ParentPID,Path,", lines[0]);
        // The comma in the name forces quotes, the inner quotes are doubled, and the signature
        // column comes before the publisher column.
        Assert.StartsWith("\"a,b\",101,4,/opt/a.exe,Valid,\"Acme \"\"Pro\"\"\",Secure,", lines[1]);
        // The second row has an empty ParentPID cell and fixed text where it has no path. The CSV
        // keeps the markup exactly as typed.
        Assert.StartsWith("<b>evil</b>,202,,No path / protected process,Unsigned,", lines[2]);
        // Every row keeps the header's column count (18), counted outside quotes.
        Assert.All(lines[1..], l => Assert.Equal(18, l.Replace("\"a,b\"", "x").Split(',').Length));
    }

    [Fact]
    public async Task Html_encodes_text_and_lists_suspicious_rows()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "r.html");
        await new ReportService().ExportHtmlAsync(Records(), file);

        var html = await File.ReadAllTextAsync(file);
        // Record text is HTML-encoded, so the name's tags and the publisher's quotes appear as
        // entities.
        Assert.Contains("&lt;b&gt;evil&lt;/b&gt;", html);
        Assert.DoesNotContain("<b>evil", html);
        Assert.Contains("Acme &quot;Pro&quot;", html);
        Assert.Contains("Full Process Table (2)", html);
        // Only the second row is listed as suspicious, and the four terms of the signature count
        // add up to the 2 processes scanned.
        Assert.Contains("Suspicious Processes (1)", html);
        Assert.Contains("Signature Errors (0)", html);
        Assert.Contains("Signature count: 1 + 0 + 1 + 0 = 2 (processes scanned: 2)", html);
    }

    [Fact]
    public async Task Json_lists_processes_with_null_for_missing_path_and_hash()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "r.json");
        await new ReportService().ExportJsonAsync(Records(), file);

        using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(file));
        var procs = doc.RootElement.GetProperty("Processes");
        Assert.Equal(2, procs.GetArrayLength());
        Assert.Equal("a,b", procs[0].GetProperty("Name").GetString());
        Assert.Equal("Acme \"Pro\"", procs[0].GetProperty("Publisher").GetString());
        Assert.Equal("/opt/a.exe", procs[0].GetProperty("Path").GetString());
        // Where the CSV writes fixed text for a row with no path, the JSON writes null, and it
        // does the same for the hash.
        Assert.Equal(JsonValueKind.Null, procs[1].GetProperty("Path").ValueKind);
        Assert.Equal(JsonValueKind.Null, procs[1].GetProperty("Sha256").ValueKind);
        Assert.Equal("Suspicious location", procs[1].GetProperty("LocationDisplay").GetString());
    }
}

public class SettingsAndBaselineTests
{
    private static string SettingsFile => Path.Combine(SettingsService.DataFolder, "settings.json");

    [Fact]
    public void Settings_round_trip_and_corrupt_file_gives_defaults()
    {
        // The data folder must be the temporary one, never the real profile.
        Assert.StartsWith(TestEnvironment.Root, SettingsService.DataFolder);
        var svc = new SettingsService();
        // The two flags and the database path stored here differ from the defaults checked at the
        // end, so a load that fell back to defaults would fail the assertions.
        svc.Save(new AppSettings { VerifySignatures = false, CloseToTray = false, StartWithWindows = true,
                                   ReportFolder = "/tmp/reports", HashDatabasePath = "/tmp/h.db" });

        var loaded = svc.Load();
        Assert.False(loaded.VerifySignatures);
        Assert.False(loaded.CloseToTray);
        Assert.True(loaded.StartWithWindows);
        Assert.Equal("/tmp/reports", loaded.ReportFolder);
        Assert.Equal("/tmp/h.db", loaded.HashDatabasePath);

        // Truncated JSON must make Load return fresh defaults, not throw and not keep the earlier
        // values.
        File.WriteAllText(SettingsFile, "{ \"VerifySignatures\": fal");
        var fallback = svc.Load();
        Assert.True(fallback.VerifySignatures);
        Assert.True(fallback.CloseToTray);
        Assert.Equal("", fallback.HashDatabasePath);
    }

    [Fact]
    public void Baseline_flags_only_a_changed_hash_for_a_known_path()
    {
        // A new GUID folder means no baseline saved by earlier runs can already know this path.
        var path = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N"), "App.exe");
        ProcessRecord Rec(string p, string hash) => new() { Name = "App.exe", Path = p, Sha256 = hash };
        var svc = new HashBaselineService();

        // Neither the path seen for the first time nor the row with an empty path is flagged, so
        // the count is 0.
        Assert.Equal(0, svc.ApplyAndUpdate(new[] { Rec(path, "ab12"), Rec("", "ffff") }));
        // A hash in other case is the same hash.
        var same = Rec(path, "AB12");
        Assert.Equal(0, svc.ApplyAndUpdate(new[] { same }));
        Assert.False(same.HashChanged);

        // Windows paths ignore case, also after the baseline is read back from disk.
        var changed = Rec(path.ToUpperInvariant(), "cd34");
        Assert.Equal(1, svc.ApplyAndUpdate(new[] { changed }));
        Assert.True(changed.HashChanged);
    }
}
