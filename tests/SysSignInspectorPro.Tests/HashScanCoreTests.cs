/*
 * Runs HashScanCore.Scan over small file lists against a one-row hash database built by Setup,
 * collecting every progress report and every result row. The tests check the returned counts, the
 * rows, the final progress state, and that cancelling from inside the row callback stops the scan
 * with an OperationCanceledException.
 */
using System.Security.Cryptography;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using Xunit;

namespace SysSignInspectorPro.Tests;

public class HashScanCoreTests
{
    /// <summary>
    /// Keeps every ScanUpdate in arrival order so the last one can be inspected. Report adds to the
    /// list directly, on the calling thread.
    /// </summary>
    private sealed class Collect : IProgress<ScanUpdate>
    {
        public readonly List<ScanUpdate> Updates = new();
        public void Report(ScanUpdate value) => Updates.Add(value);
    }

    /// <summary>Two files on disk, and a hash database that lists the first one as malicious.</summary>
    private static (string Bad, string Clean, HashReputationService.LookupSession Session) Setup()
    {
        var dir = TestEnvironment.NewFolder();
        var bad = Path.Combine(dir, "bad.exe");
        var clean = Path.Combine(dir, "clean.exe");
        File.WriteAllText(bad, "malware body");
        File.WriteAllText(clean, "harmless body");
        var csv = Path.Combine(dir, "list.csv");
        // The feed stores the lower-case hex SHA-256 of bad.exe's bytes, so Scan matches that file
        // by content and labels it with the feed's source and family.
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(bad)));
        File.WriteAllText(csv, $"sha256,verdict,source,malware_family\n{sha},malicious,TestFeed,Evil.A\n");
        var db = Path.Combine(dir, "hashes.db");
        var service = new HashReputationService();
        Assert.True(service.ImportToSqlite(csv, db, "malicious").Ok);
        return (bad, clean, service.OpenLookup(db)!);
    }

    [Fact]
    public void Scan_LooksUpEveryFileAndCountsVerdicts()
    {
        var (bad, clean, session) = Setup();
        using var _ = session;
        var rows = new List<HashReputationResult>();
        var progress = new Collect();
        // The third entry names a file that does not exist. It is counted as processed but
        // produces no row, so the last update shows 3 processed and 2 checked, and 2 rows are
        // written. The PID and the database name are copied onto each row.
        var files = new List<(string, int, string)> { (bad, 10, "bad"), (clean, 0, "clean.exe"), (bad + ".gone", 0, "gone") };

        var result = HashScanCore.Scan(files, "hashes.db", session, progress, CancellationToken.None, rows.Add);

        Assert.Equal(new HashScanCore.Result(2, 1, 0, 1, 1, 0, 0, 1), result);
        Assert.Equal(2, rows.Count);
        Assert.Equal((HashVerdict.KnownMalicious, "TestFeed", "Evil.A", 10, "hashes.db"),
            (rows[0].Verdict, rows[0].Source, rows[0].MalwareFamily, rows[0].Pid, rows[0].DatabaseName));
        Assert.Equal((HashVerdict.NotFound, "-", clean), (rows[1].Verdict, rows[1].Source, rows[1].Path));
        var last = progress.Updates[^1];
        Assert.Equal((3, 3, 2, 100.0, false), (last.Processed, last.Total, last.Checked, last.Percent, last.Indeterminate));
    }

    [Fact]
    public void Scan_StopsWhenCancelled()
    {
        var (bad, clean, session) = Setup();
        using var _ = session;
        using var cts = new CancellationTokenSource();
        var rows = new List<HashReputationResult>();
        var progress = new Collect();
        // A lazy sequence has no count up front, so progress is indeterminate.
        IEnumerable<(string, int, string)> Files() { yield return (bad, 0, "a"); yield return (clean, 0, "b"); }

        Assert.ThrowsAny<OperationCanceledException>(() =>
            HashScanCore.Scan(Files(), "hashes.db", session, progress, cts.Token, r => { rows.Add(r); cts.Cancel(); }));

        Assert.Single(rows);
        Assert.Equal((1, true), (progress.Updates[^1].Checked, progress.Updates[^1].Indeterminate));
    }
}
