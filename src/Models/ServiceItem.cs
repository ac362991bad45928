/*
 * A bindable row for one Windows service, with its name, state, start mode, binary path, account,
 * signature and hash data, location status and service risk. State and the verification fields can
 * be updated after the row is displayed. The signature, hash and risk setters also announce their
 * derived display properties.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

/// <summary>
/// Service row; State, StartupTypeDisplay, Publisher, Signature, Sha256 and Risk notify the UI,
/// the other fields do not.
/// </summary>
public sealed class ServiceItem : ObservableObject
{
    private string _publisher = "Unknown";
    private string _sha256 = "";
    private SignatureStatus _signature;
    private ServiceRisk _risk;
    private string _state = "Unknown";
    private string _startupTypeDisplay = "";

    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";

    public string State
    {
        get => _state;
        set => Set(ref _state, value);
    }

    public string StartMode { get; set; } = "";
    public string StartupTypeDisplay
    {
        get => _startupTypeDisplay;
        set => Set(ref _startupTypeDisplay, value);
    }
    public bool DelayedAutoStart { get; set; }
    public string PathName { get; set; } = "";
    public string Account { get; set; } = "-";
    /// <summary>
    /// The comparison ignores case, so "disabled" and "Disabled" both count.
    /// </summary>
    public bool IsDisabled => StartMode.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// IsRunning and IsStopped are read from State each time; the State setter announces only State
    /// itself.
    /// </summary>
    public bool IsRunning => State.Equals("Running", StringComparison.OrdinalIgnoreCase);
    public bool IsStopped => State.Equals("Stopped", StringComparison.OrdinalIgnoreCase);
    public string? ExePath { get; set; }
    public bool FileExists { get; set; }

    public string Publisher
    {
        get => _publisher;
        set => Set(ref _publisher, value);
    }

    public SignatureStatus Signature
    {
        get => _signature;
        set
        {
            if (Set(ref _signature, value))
            {
                // Signed and SignedDisplay both derive from Signature, so both are announced
                // together.
                OnPropertyChanged(nameof(Signed));
                OnPropertyChanged(nameof(SignedDisplay));
            }
        }
    }

    /// <summary>
    /// Only Valid counts; Invalid, Unsigned, NotChecked and could-not-verify all give false and
    /// show "No".
    /// </summary>
    public bool Signed => Signature == SignatureStatus.Valid;

    public string SignedDisplay => Signed ? "Yes" : "No";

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
    /// Empty gives "-"; longer than 16 characters keeps the first 16 plus "...".
    /// </summary>
    public string Sha256Short => string.IsNullOrEmpty(Sha256)
        ? "-"
        : Sha256.Length <= 16
            ? Sha256
            : Sha256[..16] + "...";

    public LocationStatus Location { get; set; }
    public bool IsCritical { get; set; }

    public ServiceRisk Risk
    {
        get => _risk;
        set
        {
            if (Set(ref _risk, value))
            {
                OnPropertyChanged(nameof(RiskDisplay));
            }
        }
    }

    /// <summary>
    /// Anything other than High or Medium, including the default, shows "Low".
    /// </summary>
    public string RiskDisplay => Risk switch
    {
        ServiceRisk.High => "High",
        ServiceRisk.Medium => "Medium",
        _ => "Low"
    };

    public string RiskReason { get; set; } = "";
}
