/*
 * A row in the remote-access audit list that the UI binds to, holding one event or entry with its
 * time, user, logon type, access method, source address, status, file and signature details and a
 * risk rating. Nearly every property is a plain auto-property set once when the row is built. Only
 * Risk raises change notification, and it also announces RiskDisplay so that a bound risk label
 * refreshes when the rating is reassigned.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class RemoteAccessAuditItem : ObservableObject
{
    private ServiceRisk _risk;

    public AuditKind Kind { get; set; }
    public DateTime? Time { get; set; }

    /// <summary>
    /// A null Time shows "-"; otherwise the format gives minute precision with a 24-hour clock.
    /// Changing Time does not announce this property.
    /// </summary>
    public string TimeDisplay => Time?.ToString("yyyy-MM-dd HH:mm") ?? "-";

    public string User { get; set; } = "-";

    public string LogonTypeDisplay { get; set; } = "-";

    public string AccessMethod { get; set; } = "-";

    public string SourceIp { get; set; } = "-";

    public string Workstation { get; set; } = "-";

    public string Status { get; set; } = "-";

    /// <summary>
    /// The match is exact and case-sensitive, so "success" or the default "-" gives false.
    /// </summary>
    public bool StatusOk => Status
        is "Success" or "Active" or "Enabled";

    /// <summary>
    /// StatusOk and StatusBad can both be false, for example for "-" or any status text other than
    /// the four matched here.
    /// </summary>
    public bool StatusBad => Status == "Failed";

    public string Details { get; set; } = "";

    public int EventId { get; set; }

    public string? FilePath { get; set; }

    public string Publisher { get; set; } = "-";

    public string Sha256 { get; set; } = "";

    public string? ServiceName { get; set; }

    public ServiceRisk Risk
    {
        get => _risk;
        set
        {
            // Set reports whether the value changed, so RiskDisplay is announced only on a real
            // change.
            if (Set(ref _risk, value))
            {
                OnPropertyChanged(nameof(RiskDisplay));
            }
        }
    }

    /// <summary>
    /// Any value other than High or Medium, including the enum default, shows "Low".
    /// </summary>
    public string RiskDisplay => Risk switch
    {
        ServiceRisk.High => "High",
        ServiceRisk.Medium => "Medium",
        _ => "Low"
    };

    public string RiskReason { get; set; } = "";
}
