/*
 * Tests the per-process building blocks. ProcessCollectorService.BuildRecordFromFile turns a path
 * into a ProcessRecord, LocationService.Classify sorts paths into location classes,
 * HashService.ComputeSha256Async hashes files, and HistoryService stores scan summaries. Files go
 * into fresh temporary folders, except that the history tests share history.json in
 * SettingsService.DataFolder.
 */
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using Xunit;

namespace SysSignInspectorPro.Tests;

public class ProcessScanTests
{
    [Fact]
    public void BuildRecordFromFile_FillsNamePathSizeAndTimes()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "tool.exe");
        File.WriteAllBytes(path, new byte[1234]);

        // A record built from a file rather than a running process has PID 0, the file's byte size
        // and its UTC last-write time.
        var r = new ProcessCollectorService().BuildRecordFromFile(path);

        Assert.Equal("tool.exe", r.Name);
        Assert.Equal(path, r.Path);
        Assert.Equal(0, r.Pid);
        Assert.Equal(1234, r.SizeBytes);
        Assert.Equal(File.GetLastWriteTimeUtc(path), r.ModifiedUtc);
        Assert.NotNull(r.CreatedUtc);
        // Not a PE file: no version resource, so the fields keep their "-".
        Assert.Equal("-", r.Company);
        Assert.False(r.IsCritical);
    }

    /// <summary>
    /// The critical check compares the whole file name without regard to case, and System with no
    /// extension counts too. A name with extra characters does not.
    /// </summary>
    [Theory]
    [InlineData("svchost.exe", true)]
    [InlineData("LSASS.EXE", true)]
    [InlineData("System", true)]
    [InlineData("svchost2.exe", false)]
    [InlineData("explorer.exe", false)]
    public void BuildRecordFromFile_MarksCoreWindowsNamesCritical(string name, bool critical)
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), name);
        File.WriteAllText(path, "x");
        Assert.Equal(critical, new ProcessCollectorService().BuildRecordFromFile(path).IsCritical);
    }

    [Fact]
    public void BuildRecordFromFile_MissingFileKeepsDefaults()
    {
        // A path to a file that does not exist still yields a record named after it, with zero
        // size, a null time and "-" as its version, instead of throwing.
        var r = new ProcessCollectorService().BuildRecordFromFile(Path.Combine(TestEnvironment.NewFolder(), "gone.exe"));
        Assert.Equal("gone.exe", r.Name);
        Assert.Equal(0, r.SizeBytes);
        Assert.Null(r.ModifiedUtc);
        Assert.Equal("-", r.FileVersion);
    }

    /// <summary>
    /// Matching ignores case. Folders under the user profile, Public and Windows\Temp are
    /// suspicious, while System32 and Program Files (x86) are trusted. A folder named Windows on
    /// another drive stays Normal, and a bare file name with no root is Unknown.
    /// </summary>
    [Theory]
    [InlineData(null, LocationStatus.NoPath)]
    [InlineData("  ", LocationStatus.NoPath)]
    [InlineData(@"C:\Users\bob\AppData\Local\x.exe", LocationStatus.Suspicious)]
    [InlineData(@"C:\Users\bob\downloads\x.exe", LocationStatus.Suspicious)]
    [InlineData(@"C:\Users\Public\x.exe", LocationStatus.Suspicious)]
    [InlineData(@"C:\Windows\Temp\x.exe", LocationStatus.Suspicious)]
    [InlineData(@"C:\WINDOWS\System32\x.exe", LocationStatus.Trusted)]
    [InlineData(@"C:\Program Files (x86)\App\x.exe", LocationStatus.Trusted)]
    [InlineData(@"D:\Games\Windows\x.exe", LocationStatus.Normal)]
    [InlineData(@"\\server\share\x.exe", LocationStatus.Normal)]
    [InlineData("x.exe", LocationStatus.Unknown)]
    public void Classify_AppliesPathRules(string? path, LocationStatus expected) =>
        Assert.Equal(expected, new LocationService().Classify(path));

    [Fact]
    public async Task ComputeSha256_HashesContentUpperHex_NullWhenMissing()
    {
        var dir = TestEnvironment.NewFolder();
        var path = Path.Combine(dir, "abc.txt");
        File.WriteAllText(path, "abc");
        var hash = new HashService();

        // The digest is upper-case hex. A path to a file that does not exist and a null path both
        // give null.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", await hash.ComputeSha256Async(path));
        Assert.Null(await hash.ComputeSha256Async(Path.Combine(dir, "missing.bin")));
        Assert.Null(await hash.ComputeSha256Async(null));
    }

    [Fact]
    public async Task ComputeSha256_CancelledTokenPropagates()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "f.bin");
        File.WriteAllBytes(path, new byte[4096]);
        // A token that is already cancelled must surface as OperationCanceledException, not as a
        // null result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new HashService().ComputeSha256Async(path, new CancellationToken(canceled: true)));
    }

    // History tests share one file; they live in this one class, so xunit runs them in turn.
    [Fact]
    public void History_LoadsNewestFirst_AndClearEmptiesIt()
    {
        var history = new HistoryService();
        // Clear runs first so that entries left in the shared file cannot change the order or the
        // count. Summaries are appended oldest first, yet Load returns them newest first by
        // Timestamp.
        history.Clear();
        history.Append(new ScanSummary { ScanType = "older", Timestamp = new DateTime(2024, 1, 1), Findings = 3 });
        history.Append(new ScanSummary { ScanType = "newer", Timestamp = new DateTime(2024, 6, 1) });

        var loaded = history.Load().ToList();
        Assert.Equal(new[] { "newer", "older" }, loaded.Select(s => s.ScanType));
        Assert.Equal(3, loaded[1].Findings);

        history.Clear();
        Assert.Empty(history.Load());
    }

    [Fact]
    public void History_CorruptFileReadsAsEmpty()
    {
        Directory.CreateDirectory(SettingsService.DataFolder);
        File.WriteAllText(Path.Combine(SettingsService.DataFolder, "history.json"), "{ not json");
        Assert.Empty(new HistoryService().Load());
    }
}
