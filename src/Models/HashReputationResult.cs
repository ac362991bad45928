/*
 * Holds the result of looking up one process's file hash. Only Verdict is written through Set, so
 * it alone refreshes its label. The other fields are plain and must be filled before display.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class HashReputationResult : ObservableObject {
    public int Pid { get; set; }
    public string ProcessName { get; set; } = "-";
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Unlike the other models, an empty hash shows as an empty string, not "-".
    /// </summary>
    public string Sha256Short => Sha256.Length > 16 ? Sha256[..16] + "..." : Sha256;

    private HashVerdict _verdict;
    public HashVerdict Verdict {
        get => _verdict;
        set { if (Set(ref _verdict, value)) OnPropertyChanged(nameof(VerdictDisplay)); }
    }

    /// <summary>
    /// Any verdict not listed here shows "Unknown".
    /// </summary>
    public string VerdictDisplay => Verdict switch {
        HashVerdict.KnownMalicious => "Known Malicious",
        HashVerdict.KnownSoftware => "Known Software",
        HashVerdict.NotFound => "Not Found",
        HashVerdict.Suspicious => "Suspicious",
        HashVerdict.DatabaseOutdated => "Database Outdated",
        _ => "Unknown"
    };

    public string DatabaseName { get; set; } = "-";
    public string Source { get; set; } = "-";
    public string MalwareFamily { get; set; } = "-";
    public string LastUpdated { get; set; } = "-";
}
