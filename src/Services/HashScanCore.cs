using System.Diagnostics;
using System.IO;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// One progress snapshot; NewRows and Logs hold only what was added since the previous update.
/// Total is 0 while the file list is still being walked, which makes the bar indeterminate.
/// </summary>
public sealed record ScanUpdate(
    int Processed, int Total, int Checked, int Malicious, int Software, int NotFound,
    string Current, List<HashReputationResult> NewRows, List<string> Logs)
{
    public bool Indeterminate => Total <= 0;
    public double Percent => Total > 0 ? Math.Min(100.0, Processed * 100.0 / Total) : 0;
    public string StatusText => Total > 0
        ? $"Checked {Processed:N0} of {Total:N0}  ·  {Current}"
        : $"Checked {Processed:N0} file(s)  ·  {Current}";
}

/// <summary>
/// The hash-reputation scan loop, apart from the view model: hash every file (SHA256), look the
/// hash up in the open local database and hand each row back as it is made.
/// </summary>
public static class HashScanCore
{
    public sealed record Result(
        int ScannedFiles, int KnownMaliciousCount, int KnownSoftwareCount, int NotFoundCount,
        int HashFilesSkipped, int SkippedFolders, int SecurityProductsExcluded, int LocalHashHits);

    /// <summary>
    /// Folders of security products. Their engines and removal tools are often listed as
    /// malicious by hash lists, so a malicious hit there is shown as Suspicious and kept out of
    /// the malicious count (the caller reports how many).
    /// </summary>
    private static readonly string[] SecurityProductFolders =
    {
        @"\Windows Defender\", @"\Windows Defender Advanced Threat Protection\", @"\Microsoft Security Client\",
        @"\Malwarebytes\", @"\Kaspersky Lab\", @"\ESET\", @"\Avast Software\", @"\AVG\", @"\Bitdefender\",
        @"\Norton\", @"\McAfee\", @"\Sophos\", @"\Trend Micro\", @"\F-Secure\", @"\Avira\", @"\Emsisoft\",
        @"\CrowdStrike\", @"\SentinelOne\",
    };

    private const int ReportEveryMs = 200;

    private static readonly HashService Hasher = new();

    /// <summary>
    /// Cancellation throws OperationCanceledException after a last progress report, so the caller
    /// shows the counts reached; a file that cannot be read is skipped and counted.
    /// SkippedFolders stays 0 here: the caller walks the folders and passes only files.
    /// </summary>
    public static Result Scan(
        IEnumerable<(string Path, int Pid, string Process)> files, string dbName,
        HashReputationService.LookupSession session, IProgress<ScanUpdate> progress,
        CancellationToken token, Action<HashReputationResult> onRow)
    {
        int total = files.TryGetNonEnumeratedCount(out var n) ? n : 0;
        int processed = 0, scanned = 0, malicious = 0, software = 0, notFound = 0;
        int unreadable = 0, excluded = 0, hits = 0;
        var newRows = new List<HashReputationResult>();
        var logs = new List<string>();
        string current = "";
        var sinceReport = Stopwatch.StartNew();

        void Report()
        {
            progress.Report(new ScanUpdate(processed, total, scanned, malicious, software, notFound,
                current, newRows, logs));
            newRows = new();
            logs = new();
            sinceReport.Restart();
        }

        foreach (var (path, pid, process) in files)
        {
            if (token.IsCancellationRequested) break;
            processed++;
            current = Path.GetFileName(path);

            string? sha;
            // A cancelled hash ends the loop like a cancel between files, so the last report
            // still goes out.
            try { sha = Hasher.ComputeSha256Async(path, token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { break; }
            if (sha == null)
            {
                unreadable++;
                logs.Add($"Could not read {path}.");
            }
            else
            {
                scanned++;
                var hit = session.Lookup(sha);
                var row = new HashReputationResult
                {
                    Pid = pid,
                    ProcessName = process,
                    Path = path,
                    Sha256 = sha,
                    DatabaseName = dbName,
                    Verdict = hit?.Verdict ?? HashVerdict.NotFound,
                    Source = hit?.Source ?? "-",
                    MalwareFamily = hit?.MalwareFamily ?? "-",
                    LastUpdated = hit?.LastUpdated ?? "-"
                };
                if (hit != null) hits++;
                if (row.Verdict == HashVerdict.KnownMalicious && IsSecurityProductFile(path))
                {
                    row.Verdict = HashVerdict.Suspicious;
                    excluded++;
                }
                switch (row.Verdict)
                {
                    case HashVerdict.KnownMalicious: malicious++; break;
                    case HashVerdict.KnownSoftware: software++; break;
                    case HashVerdict.NotFound: notFound++; break;
                }
                newRows.Add(row);
                onRow(row);
            }

            if (sinceReport.ElapsedMilliseconds >= ReportEveryMs) Report();
        }

        Report();
        token.ThrowIfCancellationRequested();
        return new Result(scanned, malicious, software, notFound, unreadable, 0, excluded, hits);
    }

    internal static bool IsSecurityProductFile(string path) =>
        SecurityProductFolders.Any(f => path.Contains(f, StringComparison.OrdinalIgnoreCase));
}
