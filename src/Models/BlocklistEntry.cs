/*
 * Describes one file the user has marked untrusted: its identity (path, hash, signer, version),
 * when and why it was added, and which blocks are in place. Flag setters raise a change for their
 * Yes/No display text only when the value really changes. BlockStatus is derived from the flags by
 * RefreshStatus. Changing RuleFailed runs RefreshStatus at once; changing the network or execution
 * flag leaves BlockStatus as it is until RefreshStatus is called.
 */
using System.Text.Json.Serialization;
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class BlocklistEntry : ObservableObject
{
    private bool _isSelected;
    private string _fullPath = "";
    private DateTime _lastSeenDate = DateTime.Now;
    private string _reason = "Marked untrusted by user";
    private bool _networkBlocked;
    private bool _executionBlocked;
    private bool _hashBlocked;
    private bool _ruleFailed;
    private BlockStatus _blockStatus;
    private string _firewallRuleName = "";
    private string _appLockerRuleName = "";
    private string _notes = "";

    /// <summary>
    /// Selection is UI state only, and JsonIgnore keeps it out of the serialized entry.
    /// </summary>
    [JsonIgnore] public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public string FullPath { get => _fullPath; set => Set(ref _fullPath, value); }
    /// <summary>
    /// These auto-properties raise no change notification, so later edits to them do not refresh
    /// bound views; "-" marks a value that is not known.
    /// </summary>
    public string FileName { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Publisher { get; set; } = "-";
    public string SignatureStatus { get; set; } = "-";
    public string FileVersion { get; set; } = "-";
    public string ProductName { get; set; } = "-";
    public DateTime AddedDate { get; set; } = DateTime.Now;
    public DateTime LastSeenDate { get => _lastSeenDate; set => Set(ref _lastSeenDate, value); }
    public string AddedBy { get; set; } = Environment.UserName;
    public string Reason { get => _reason; set => Set(ref _reason, value); }
    public bool NetworkBlocked { get => _networkBlocked;
        set { if (Set(ref _networkBlocked, value)) OnPropertyChanged(nameof(NetworkBlockedDisplay)); } }
    public string NetworkBlockedDisplay => NetworkBlocked ? "Yes" : "No";
    public bool ExecutionBlocked { get => _executionBlocked;
        set { if (Set(ref _executionBlocked, value)) OnPropertyChanged(nameof(ExecutionBlockedDisplay)); } }
    public string ExecutionBlockedDisplay => ExecutionBlocked ? "Yes" : "No";
    public bool HashBlocked { get => _hashBlocked;
        set { if (Set(ref _hashBlocked, value)) OnPropertyChanged(nameof(HashBlockedDisplay)); } }
    public string HashBlockedDisplay => HashBlocked ? "Yes" : "No";
    /// <summary>
    /// A change to RuleFailed recomputes BlockStatus, which in turn refreshes BlockStatusDisplay.
    /// </summary>
    public bool RuleFailed { get => _ruleFailed;
        set { if (Set(ref _ruleFailed, value)) RefreshStatus(); } }
    public BlockStatus BlockStatus { get => _blockStatus;
        set { if (Set(ref _blockStatus, value)) OnPropertyChanged(nameof(BlockStatusDisplay)); } }

    public string FirewallRuleName { get => _firewallRuleName; set => Set(ref _firewallRuleName, value); }
    public string AppLockerRuleName { get => _appLockerRuleName; set => Set(ref _appLockerRuleName, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    /// <summary>
    /// Any value not listed, including ones outside the enum, is shown as "Removed".
    /// </summary>
    public string BlockStatusDisplay => BlockStatus switch
    {
        BlockStatus.Blocklisted => "Blocklisted",
        BlockStatus.NetworkBlocked => "Network Blocked",
        BlockStatus.ExecutionBlocked => "Execution Blocked",
        BlockStatus.FullyBlocked => "Fully Blocked",
        BlockStatus.RuleFailed => "Rule Failed",
        _ => "Removed",
    };

    /// <summary>
    /// A 64-character hash shows as its first 16 characters plus "...", and an empty hash shows as
    /// "-".
    /// </summary>
    public string Sha256Short => string.IsNullOrEmpty(Sha256) ? "-" :
        Sha256.Length > 16 ? Sha256[..16] + "..." : Sha256;

    /// <summary>
    /// Precedence runs top to bottom: RuleFailed beats everything, then both blocks give
    /// FullyBlocked. For example, NetworkBlocked true, ExecutionBlocked false and RuleFailed false
    /// give NetworkBlocked, while all three flags false give Blocklisted.
    /// </summary>
    public void RefreshStatus() =>
        BlockStatus = RuleFailed ? BlockStatus.RuleFailed
            : NetworkBlocked && ExecutionBlocked ? BlockStatus.FullyBlocked
            : NetworkBlocked ? BlockStatus.NetworkBlocked
            : ExecutionBlocked ? BlockStatus.ExecutionBlocked
            : BlockStatus.Blocklisted;
}
