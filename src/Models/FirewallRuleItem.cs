/*
 * Holds one firewall rule as a display row. Rule fields are plain strings that default to "Any" or
 * "All" and raise no notices. Publisher, Signature and Risk go through Set, so they can be filled
 * in later and still refresh their display text. The helper properties at the end classify the
 * rule by direction, action, remote address and program.
 */
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Services;

namespace SysSignInspectorPro.Models;

public sealed class FirewallRuleItem : ObservableObject {
    public int Index { get; set; }
    public string RuleName { get; set; } = "";
    public string Direction { get; set; } = ""; // "Inbound" or "Outbound"
    public string Action { get; set; } = ""; // "Allow" or "Block"
    public bool Enabled { get; set; }
    public string EnabledDisplay => Enabled ? "Yes" : "No";

    public string Program { get; set; } = "Any";
    public string Protocol { get; set; } = "Any";
    public string LocalPort { get; set; } = "Any";
    public string RemotePort { get; set; } = "Any";
    public string RemoteIp { get; set; } = "Any";
    public string LocalIp { get; set; } = "Any";
    public string Profile { get; set; } = "All";

    private string _publisher = "-";
    public string Publisher {
        get => _publisher;
        set { if (Set(ref _publisher, value)) OnPropertyChanged(nameof(PublisherDisplay)); }
    }

    /// <summary>
    /// Blank text and the "-" placeholder both show as "Unknown".
    /// </summary>
    public string PublisherDisplay => string.IsNullOrWhiteSpace(Publisher) || Publisher == "-" ? "Unknown" : Publisher;

    private SignatureStatus _signature;
    public SignatureStatus Signature {
        get => _signature;
        set { if (Set(ref _signature, value)) OnPropertyChanged(nameof(SignatureDisplay)); }
    }

    /// <summary>
    /// Error and Unknown share one label. Any other status shows "Checking…" only when the rule
    /// names a program, and "—" otherwise. Program raises no notice, so changing it does not
    /// refresh this text.
    /// </summary>
    public string SignatureDisplay => Signature switch {
        SignatureStatus.Valid => "Valid",
        SignatureStatus.Invalid => "Invalid",
        SignatureStatus.Unsigned => "Unsigned",
        SignatureStatus.Error => "Could Not Verify",
        SignatureStatus.Unknown => "Could Not Verify",
        _ => HasProgram ? "Checking…" : "—"
    };

    private string _sha256 = "";
    public string Sha256 { get => _sha256; set => Set(ref _sha256, value); }

    public string CreatedBy { get; set; } = "System";
    public string RuleId { get; set; } = "";

    private FirewallRisk _risk;
    public FirewallRisk Risk {
        get => _risk;
        set { if (Set(ref _risk, value)) OnPropertyChanged(nameof(RiskDisplay)); }
    }

    /// <summary>
    /// Anything other than High or Medium shows "Low".
    /// </summary>
    public string RiskDisplay => Risk switch {
        FirewallRisk.High => "High",
        FirewallRisk.Medium => "Medium",
        _ => "Low"
    };

    public string Description { get; set; } = "";
    public string RiskReason { get; set; } = "";
    public string Recommendation { get; set; } = "";

    /// <summary>
    /// An exact, case-sensitive match on "Inbound". Any other text, including empty, counts as
    /// outbound in DirectionDisplay. IsBlock, by contrast, ignores case.
    /// </summary>
    public bool IsInbound => Direction == "Inbound";
    public string DirectionDisplay => IsInbound ? "↓ Inbound" : "↑ Outbound";
    public bool IsBlock => Action.Equals("Block", StringComparison.OrdinalIgnoreCase);
    public bool HasSpecificRemoteIp => !string.IsNullOrWhiteSpace(RemoteIp)
        && !RemoteIp.Equals("Any", StringComparison.OrdinalIgnoreCase)
        && !RemoteIp.Contains('*');
    /// <summary>
    /// True unless Program is blank or "Any" in any case.
    /// </summary>
    public bool HasProgram => !string.IsNullOrWhiteSpace(Program) && !Program.Equals("Any", StringComparison.OrdinalIgnoreCase);
}
