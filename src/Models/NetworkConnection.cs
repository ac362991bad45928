/*
 * Holds one socket entry together with its owning process. Endpoint, protocol, PID and direction
 * are plain properties, set once when the entry is built. Usage, publisher, signature, risk text,
 * status, reputation and hostname go through Set, so enrichment code can fill them in later on the
 * same instance and bound views refresh. Key is built from the identity fields and can be used to
 * match an entry across refreshes.
 */
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Services;

namespace SysSignInspectorPro.Models;

public sealed class NetworkConnection : ObservableObject
{
    public string ProcessName { get; set; } = "-";
    public int Pid { get; set; }
    public string? Path { get; set; }
    public bool HasPath => !string.IsNullOrEmpty(Path);
    public string Protocol { get; set; } = "TCP";
    public string LocalAddress { get; set; } = "";
    public int LocalPort { get; set; }
    public string LocalEndpoint => $"{LocalAddress}:{LocalPort}";
    public string RemoteAddress { get; set; } = "";
    public int RemotePort { get; set; }
    public ConnectionDirection Direction { get; set; }
    /// <summary>
    /// Every direction other than Inbound or Listening shows "Outbound".
    /// </summary>
    public string DirectionDisplay => Direction switch {
        ConnectionDirection.Inbound => "Inbound",
        ConnectionDirection.Listening => "Listening",
        _ => "Outbound"
    };
    public string RemoteEndpoint => Direction == ConnectionDirection.Listening || RemotePort == 0
        ? "0.0.0.0"
        : RemoteAddress;
    /// <summary>
    /// A listening socket is identified by the port it listens on, and every other entry by the
    /// remote port.
    /// </summary>
    public int Port => Direction == ConnectionDirection.Listening ? LocalPort : RemotePort;
    public string State { get; set; } = "";

    private string _usageUpDisplay = "-";
    /// <summary>
    /// The display strings and the byte counts are separate properties. Setting one does not update
    /// the other, so callers must set both.
    /// </summary>
    public string UsageUpDisplay { get => _usageUpDisplay; set => Set(ref _usageUpDisplay, value); }

    private string _usageDownDisplay = "-";
    public string UsageDownDisplay { get => _usageDownDisplay; set => Set(ref _usageDownDisplay, value); }

    private long _usageUpBytes;
    public long UsageUpBytes { get => _usageUpBytes; set => Set(ref _usageUpBytes, value); }

    private long _usageDownBytes;
    public long UsageDownBytes { get => _usageDownBytes; set => Set(ref _usageDownBytes, value); }

    private string _publisher = "-";
    public string Publisher { get => _publisher; set => Set(ref _publisher, value); }

    private SignatureStatus _signature;
    public SignatureStatus Signature {
        get => _signature;
        set { if (Set(ref _signature, value)) OnPropertyChanged(nameof(SignatureDisplay)); }
    }

    /// <summary>
    /// NotChecked shows "-". Statuses not named here show "Could Not Verify".
    /// </summary>
    public string SignatureDisplay => Signature switch {
        SignatureStatus.Valid => "Valid",
        SignatureStatus.Invalid => "Invalid",
        SignatureStatus.Unsigned => "Unsigned",
        SignatureStatus.NotChecked => "-",
        _ => "Could Not Verify"
    };

    private string _riskAssessment = "";
    public string RiskAssessment { get => _riskAssessment; set => Set(ref _riskAssessment, value); }

    private NetworkStatus _status;
    public NetworkStatus Status {
        get => _status;
        set { if (Set(ref _status, value)) OnPropertyChanged(nameof(StatusDisplay)); }
    }

    public string StatusDisplay => Status.ToString();

    private ReputationStatus _reputation;
    public ReputationStatus Reputation {
        get => _reputation;
        set { if (Set(ref _reputation, value)) OnPropertyChanged(nameof(ReputationDisplay)); }
    }

    public string ReputationDisplay => Reputation switch {
        ReputationStatus.Clean => "Clean",
        ReputationStatus.Suspicious => "Suspicious",
        _ => "Unknown"
    };

    private string _hostname = "";
    public string Hostname { get => _hostname; set => Set(ref _hostname, value); }

    /// <summary>
    /// Joins protocol, local endpoint, remote endpoint and PID with '|'. The same endpoints under
    /// different PIDs give different keys. State and Hostname are not part of the key.
    /// </summary>
    public string Key => $"{Protocol}|{LocalAddress}:{LocalPort}|{RemoteAddress}:{RemotePort}|{Pid}";
}
