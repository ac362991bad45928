/*
 * A bindable row for one scheduled task, with its identity, trigger, command and action path, plus
 * publisher, hash, signature, enabled state and startup risk. These can be filled in or changed
 * after the row is first shown. Publisher, Sha256, Signature, Enabled and Risk raise change
 * notification through ObservableObject.Set. Each setter that has a derived display property also
 * announces that property, but only when Set reports an actual change.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class ScheduledTaskItem : ObservableObject
{
    private string _publisher = "Unknown";
    private string _sha256 = "";
    private SignatureStatus _signature;
    private bool _enabled = true;
    private StartupRisk _risk;

    public string Name { get; set; } = "";
    /// <summary>
    /// A single backslash, the root task folder, until a real folder is assigned.
    /// </summary>
    public string TaskFolder { get; set; } = "\\";
    public string FullPath { get; set; } = "";
    public string TriggerDisplay { get; set; } = "Other";
    public string Command { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string? ActionPath { get; set; }
    public bool HasAction { get; set; }
    public bool ActionExists { get; set; }
    public bool HighestPrivileges { get; set; }
    public string RunAs { get; set; } = "-";

    public string Publisher
    {
        get => _publisher;
        set => Set(ref _publisher, value);
    }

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
    /// Empty gives "-"; up to 16 characters are shown whole; longer values keep the first 16 and
    /// add "...", so a 64-character hex digest becomes 19 characters.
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
    /// NotChecked shows "-" so an unchecked file reads differently from one whose check failed; any
    /// unlisted status falls to "Could Not Verify".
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

    public int RepeatMinutes { get; set; }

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
            // Only HasRisk depends on Risk here, so it is the one extra property announced.
            if (Set(ref _risk, value))
            {
                OnPropertyChanged(nameof(HasRisk));
            }
        }
    }

    /// <summary>
    /// True for every rating other than Normal.
    /// </summary>
    public bool HasRisk => Risk != StartupRisk.Normal;

    public string RiskReason { get; set; } = "";
}
