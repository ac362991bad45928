/*
 * Holds one network configuration entry, such as a line read from a hosts file, with its risk
 * rating. Only Risk raises a notice and refreshes RiskDisplay.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class NetworkIntegrityItem : ObservableObject
{
    public int Number { get; set; }
    public NetItemKind Kind { get; set; }
    public string Source { get; set; } = "";
    public string EntryType { get; set; } = "";
    public string DomainSetting { get; set; } = "";
    public string ValueTarget { get; set; } = "";
    public string Location { get; set; } = "";
    public string Status { get; set; } = "Active";
    /// <summary>
    /// True only for the exact, case-sensitive texts "Active" or "Enabled".
    /// </summary>
    public bool IsActive => Status is "Active" or "Enabled";
    public string? HostsLine { get; set; }
    public string? HostsPath { get; set; }

    private NetRisk _risk;
    public NetRisk Risk { get => _risk; set { if (Set(ref _risk, value)) OnPropertyChanged(nameof(RiskDisplay)); } }
    /// <summary>
    /// Any value other than the three named shows "Low".
    /// </summary>
    public string RiskDisplay => Risk switch {
        NetRisk.High => "High",
        NetRisk.Suspicious => "Suspicious",
        NetRisk.Medium => "Medium",
        _ => "Low"
    };

    public string RiskReason { get; set; } = "";
}
