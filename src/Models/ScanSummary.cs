/*
 * Totals for one scan run: the module, type, timing, item and finding counts, plus the
 * process-signature counters used by process scans. It is a plain record with no change
 * notification.
 */
namespace SysSignInspectorPro.Models;

public sealed class ScanSummary
{
    public string Module { get; set; } = "System Scan";
    public DateTime Timestamp { get; set; }
    public string ScanType { get; set; } = "Full scan";
    public int ItemsScanned { get; set; }
    public int Findings { get; set; }
    public double DurationSeconds { get; set; }
    public string Details { get; set; } = "";

    public int ProcessesScanned { get; set; }
    public int ValidSignatures { get; set; }
    public int InvalidSignatures { get; set; }
    public int Unsigned { get; set; }
    public int SuspiciousLocations { get; set; }

    /// <summary>
    /// Falls back to ProcessesScanned when ItemsScanned is zero or negative; for example,
    /// ItemsScanned 0 with ProcessesScanned 120 shows 120.
    /// </summary>
    public int ItemsDisplay => ItemsScanned > 0 ? ItemsScanned : ProcessesScanned;
}
