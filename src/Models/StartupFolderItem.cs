/*
 * A bindable row for one entry in a Startup folder, recording the shortcut or file, its resolved
 * target and arguments, and whether that target exists or runs through a hidden interpreter. It
 * also holds the folder scope, the on-disk path, hash, signature, enabled state and startup risk.
 * Scope drives both the location label and the admin requirement. The Risk setter announces both
 * RiskDisplay and HasRisk because both derive from it.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class StartupFolderItem : ObservableObject
{
    private string _publisher = "Unknown";
    private string _diskPath = "";
    private string _sha256 = "";
    private SignatureStatus _signature;
    private bool _enabled = true;
    private StartupRisk _risk;

    public string Name { get; set; } = "";
    public string Type { get; set; } = "File";

    public string Publisher
    {
        get => _publisher;
        set => Set(ref _publisher, value);
    }

    public string Target { get; set; } = "";
    public string? TargetPath { get; set; }
    public bool TargetExists { get; set; }
    public bool UsesHiddenInterpreter { get; set; }
    public string Arguments { get; set; } = "";
    public StartupScope Scope { get; set; }

    /// <summary>
    /// Only AllUsers is labelled as all users; any other scope value reads as current user.
    /// </summary>
    public string FolderLocationLabel => Scope == StartupScope.AllUsers
        ? "Startup folder (all users)"
        : "Startup folder (current user)";

    public string StartupFolderPath { get; set; } = "";

    /// <summary>
    /// Notifies on change, unlike StartupFolderPath, so a bound path column updates if the file's
    /// location is reassigned.
    /// </summary>
    public string DiskPath
    {
        get => _diskPath;
        set => Set(ref _diskPath, value);
    }

    /// <summary>
    /// Uses the same Scope test as FolderLocationLabel, so the label and the admin flag always
    /// agree.
    /// </summary>
    public bool RequiresAdmin => Scope == StartupScope.AllUsers;

    public string Sha256
    {
        get => _sha256;
        set
        {
            if (Set(ref _sha256, value))
            {
                OnPropertyChanged(nameof(Sha256Short));
            }
        }
    }

    /// <summary>
    /// Empty gives "-"; more than 16 characters is cut to the first 16 plus "...".
    /// </summary>
    public string Sha256Short => string.IsNullOrEmpty(Sha256)
        ? "-"
        : Sha256.Length <= 16
            ? Sha256
            : Sha256[..16] + "...";

    public SignatureStatus Signature
    {
        get => _signature;
        set
        {
            if (Set(ref _signature, value))
            {
                OnPropertyChanged(nameof(SignatureDisplay));
            }
        }
    }

    /// <summary>
    /// NotChecked shows "-"; any status not listed falls to "Could Not Verify".
    /// </summary>
    public string SignatureDisplay => Signature switch
    {
        SignatureStatus.NotChecked => "-",
        SignatureStatus.Valid => "Valid",
        SignatureStatus.Invalid => "Invalid",
        SignatureStatus.Unsigned => "Unsigned",
        _ => "Could Not Verify"
    };

    public LocationStatus Location { get; set; }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (Set(ref _enabled, value))
            {
                OnPropertyChanged(nameof(StatusDisplay));
            }
        }
    }

    public string StatusDisplay => Enabled ? "Enabled" : "Disabled";

    public StartupRisk Risk
    {
        get => _risk;
        set
        {
            if (Set(ref _risk, value))
            {
                // Two derived properties read Risk, so both must be announced or one column would
                // go stale.
                OnPropertyChanged(nameof(RiskDisplay));
                OnPropertyChanged(nameof(HasRisk));
            }
        }
    }

    public bool HasRisk => Risk != StartupRisk.Normal;

    /// <summary>
    /// Normal, and any unlisted value, shows an empty string rather than a label.
    /// </summary>
    public string RiskDisplay => Risk switch
    {
        StartupRisk.Suspicious => "Suspicious",
        StartupRisk.HighRisk => "High risk",
        _ => ""
    };

    public string RiskReason { get; set; } = "";
}
