/*
 * Holds one driver's audit results for display. Scan code fills the raw fields: start type, path,
 * size, signature, hash, status, risk and list flags. The class turns those fields into text
 * columns. Properties written through Set also raise a change notice for the display property
 * built from them, so bound views refresh. Plain auto-properties raise no notice, so they must be
 * filled before the item is shown, or a later change will not reach the view.
 */
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Services;

namespace SysSignInspectorPro.Models;

public sealed class DriverAuditItem : ObservableObject {
    private string _path = "";

    public string Name { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string TypeText { get; set; } = "Driver";
    /// <summary>
    /// Each of the five named start types maps to its own label, and every other value shows
    /// "Unknown". StartType is a plain auto-property, so changing it after binding does not refresh
    /// this text.
    /// </summary>
    public string StartTypeText => StartType switch {
        DriverStartType.Boot => "Boot",
        DriverStartType.System => "System",
        DriverStartType.Auto => "Auto",
        DriverStartType.Demand => "Demand",
        DriverStartType.Disabled => "Disabled",
        _ => "Unknown"
    };
    public DriverStartType StartType { get; set; } = DriverStartType.Unknown;

    /// <summary>
    /// Only PathDisplay is re-announced here. HasPath changes with Path but gets no notice of its
    /// own.
    /// </summary>
    public string Path { get => _path; set { if (Set(ref _path, value)) OnPropertyChanged(nameof(PathDisplay)); } }
    public bool HasPath => !string.IsNullOrEmpty(Path);
    public string PathDisplay => HasPath ? Path : "No path / not on disk";
    public bool FileExists { get; set; }
    public bool Loaded { get; set; }
    public DriverSource Source { get; set; }
    /// <summary>
    /// Labels for the set flags are joined in a fixed order (WMI, Registry, loaded module),
    /// whatever order the flags were added in. For example, Wmi|LoadedModule gives "SCM/WMI, Loaded
    /// module", and None gives "-".
    /// </summary>
    public string SourceText => Source == DriverSource.None ? "-" : string.Join(", ", new[] {
        Source.HasFlag(DriverSource.Wmi) ? "SCM/WMI" : null,
        Source.HasFlag(DriverSource.Registry) ? "Registry" : null,
        Source.HasFlag(DriverSource.LoadedModule) ? "Loaded module" : null
    }.Where(s => s != null)!);

    public long FileSize { get => _fileSize; set { if (Set(ref _fileSize, value)) OnPropertyChanged(nameof(FileSizeDisplay)); } }
    private long _fileSize;
    /// <summary>
    /// Sizes under 1048576 bytes (1 MiB) show as whole KB, larger ones as MB with one decimal, and
    /// both forms add the grouped byte count. For example, 5000 gives "5 KB (5,000 bytes)" and
    /// 3145728 gives "3.0 MB (3,145,728 bytes)". Zero or less shows "-".
    /// </summary>
    public string FileSizeDisplay => FileSize <= 0 ? "-" : FileSize < 1048576 ? $"{FileSize/1024.0:0} KB ({FileSize:N0} bytes)" : $"{FileSize/1024.0/1024:0.0} MB ({FileSize:N0} bytes)";

    public string Publisher { get; set; } = "-";
    private SignatureStatus _signature;
    public SignatureStatus Signature { get => _signature; set { if (Set(ref _signature, value)) OnPropertyChanged(nameof(SignatureDisplay)); } }
    public bool CatalogSigned { get; set; }
    /// <summary>
    /// Valid splits on CatalogSigned. Because CatalogSigned raises no notice, it should be set
    /// before Signature, whose setter is the only thing that refreshes this text. Statuses not
    /// named here show "Could Not Verify".
    /// </summary>
    public string SignatureDisplay => Signature switch {
        SignatureStatus.NotChecked => "Pending...",
        SignatureStatus.Valid => CatalogSigned ? "Catalog Signed" : "Valid",
        SignatureStatus.Invalid => "Invalid",
        SignatureStatus.Unsigned => "Unsigned",
        _ => "Could Not Verify"
    };
    public string SignatureReason { get; set; } = "";
    public bool EnumerationMismatch { get; set; }
    /// <summary>
    /// Derived from EnumerationMismatch, a plain property, so it gets no change notice.
    /// </summary>
    public string HiddenObjectDisplay => EnumerationMismatch ? "Yes" : "No";

    private string _sha256 = "";
    public string Sha256 { get => _sha256; set { if (Set(ref _sha256, value)) OnPropertyChanged(nameof(Sha256Short)); } }
    /// <summary>
    /// A 64-character SHA-256 hex string shows as its first 16 characters plus "...". An empty hash
    /// shows "-".
    /// </summary>
    public string Sha256Short => string.IsNullOrEmpty(Sha256) ? "-" : Sha256.Length > 16 ? Sha256[..16] + "..." : Sha256;

    private DriverAuditStatus _status;
    public DriverAuditStatus Status { get => _status; set { if (Set(ref _status, value)) OnPropertyChanged(nameof(StatusDisplay)); } }
    /// <summary>
    /// Any value other than the four named statuses falls through to "Blocked".
    /// </summary>
    public string StatusDisplay => Status switch {
        DriverAuditStatus.Secure => "Secure",
        DriverAuditStatus.Warning => "Warning",
        DriverAuditStatus.Suspicious => "Suspicious",
        DriverAuditStatus.Hidden => "Hidden",
        _ => "Blocked"
    };

    private DriverRiskLevel _risk;
    public DriverRiskLevel Risk { get => _risk; set { if (Set(ref _risk, value)) OnPropertyChanged(nameof(RiskDisplay)); } }
    /// <summary>
    /// Shows the enum member name as written.
    /// </summary>
    public string RiskDisplay => Risk.ToString();
    public string RiskAssessment { get; set; } = "";

    public string HookDetectionText { get; set; } = "Not available in user-mode (kernel driver required)";

    /// <summary>
    /// A get-only plain list: adding or removing entries raises no notice on this item.
    /// </summary>
    public List<string> DetectionSummary { get; } = new();

    private bool _isWhitelisted, _isBlocklisted;
    public bool IsWhitelisted { get => _isWhitelisted; set { if (Set(ref _isWhitelisted, value)) OnPropertyChanged(nameof(TrustDisplay)); } }
    public bool IsBlocklisted { get => _isBlocklisted; set { if (Set(ref _isBlocklisted, value)) OnPropertyChanged(nameof(TrustDisplay)); } }
    /// <summary>
    /// When both flags are set, Blocklisted wins over Whitelisted.
    /// </summary>
    public string TrustDisplay => IsBlocklisted ? "Blocklisted" : IsWhitelisted ? "Whitelisted" : "Not listed";

    private bool _pickSelected;
    /// <summary>
    /// Only the selection state is announced; nothing else depends on it here.
    /// </summary>
    public bool PickSelected { get => _pickSelected; set => Set(ref _pickSelected, value); }
}
