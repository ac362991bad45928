/*
 * Models one installed browser extension for display: which browser and profile it came from, its
 * manifest details, its permissions as raw text and as chips, and its enabled state and risk.
 * Enabled and Risk notify their display strings on change; the other properties are plain.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

/// <summary>A small coloured glyph + label chip, e.g. ("🌐","http://*/*").</summary>
public sealed class PermissionChip
{
    /// <summary>
    /// Init-only, so a chip's glyph and label are fixed once it is built.
    /// </summary>
    public string Glyph { get; init; } = "";
    public string Label { get; init; } = "";
}

public sealed class BrowserExtensionItem : ObservableObject
{
    private bool _enabled = true;
    private ServiceRisk _risk;

    public BrowserKind Browser { get; set; }
    /// <summary>
    /// Any browser value other than Chrome or Edge is named and coloured as Firefox.
    /// </summary>
    public string BrowserName => Browser switch
    {
        BrowserKind.Chrome => "Google Chrome",
        BrowserKind.Edge => "Microsoft Edge",
        _ => "Mozilla Firefox",
    };
    /// <summary>Brand accent used to tint the browser pill: Chrome blue, Edge teal, Firefox orange.</summary>
    public string BrowserColor => Browser switch
    {
        BrowserKind.Chrome => "#4DA3FF",
        BrowserKind.Edge => "#2EC7C6",
        _ => "#E67E22",
    };

    public string Name { get; set; } = "";
    /// <summary>Developer name, or "Unknown".</summary>
    public string Publisher { get; set; } = "Unknown";
    public string ExtensionId { get; set; } = "";
    public string Version { get; set; } = "-";
    public string Path { get; set; } = "";
    public string Profile { get; set; } = "Default";
    public bool ManifestOk { get; set; } = true;

    /// <summary>Raw permission strings as listed in the manifest.</summary>
    public List<string> RawPermissions { get; set; } = new();
    /// <summary>Coloured, glyph-prefixed chips for the Permissions column.</summary>
    public List<PermissionChip> Permissions { get; set; } = new();

    /// <summary>
    /// Built from RawPermissions, not the chips; for example ["tabs", "storage"] gives "tabs,
    /// storage", and an empty list gives "(none)".
    /// </summary>
    public string PermissionsText => RawPermissions.Count == 0 ? "(none)"
        : string.Join(", ", RawPermissions);

    /// <summary>
    /// Null means the date could not be found.
    /// </summary>
    public DateTime? InstallDate { get; set; }
    public DateTime? ModifiedDate { get; set; }

    /// <summary>
    /// The status text is refreshed only when Set reports a real change.
    /// </summary>
    public bool Enabled { get => _enabled; set { if (Set(ref _enabled, value)) OnPropertyChanged(nameof(StatusDisplay)); } }
    public string StatusDisplay => Enabled ? "Enabled" : "Disabled";

    public ServiceRisk Risk { get => _risk; set { if (Set(ref _risk, value)) OnPropertyChanged(nameof(RiskDisplay)); } }
    /// <summary>
    /// Any Risk other than Medium or High, including the default value, shows as "Low".
    /// </summary>
    public string RiskDisplay => Risk == ServiceRisk.Medium ? "Medium" : Risk == ServiceRisk.High ? "High" : "Low";
    public string RiskReason { get; set; } = "";
}
