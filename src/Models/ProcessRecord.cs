/*
 * Holds everything shown about one running process: identity, signature and certificate details,
 * whitelist and blocklist state, active blocks, file version data, size and times. Nearly every
 * property goes through Set, so scan code can fill fields in stages on the same instance. Each
 * setter re-announces the display properties built from its field. Computed flags such as
 * NeedsReview, IsCouldNotVerify and HasPath get no notice of their own.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class ProcessRecord : ObservableObject
{
    private string _name = "";
    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    private int _pid;
    public int Pid
    {
        get => _pid;
        set => Set(ref _pid, value);
    }

    private int? _parentPid;
    public int? ParentPid
    {
        get => _parentPid;
        set => Set(ref _parentPid, value);
    }

    private string? _path;
    public string? Path
    {
        get => _path;
        set
        {
            if (Set(ref _path, value))
                OnPropertyChanged(nameof(PathDisplay));
        }
    }
    public bool HasPath => !string.IsNullOrEmpty(Path);
    /// <summary>
    /// HasPath has already ruled out null and empty, so the null-forgiving Path is only returned
    /// when it holds text.
    /// </summary>
    public string PathDisplay => HasPath ? Path! : "No path / protected process";

    private SignatureStatus _signature;
    public SignatureStatus Signature
    {
        get => _signature;
        set
        {
            if (Set(ref _signature, value))
                OnPropertyChanged(nameof(SignatureDisplay));
        }
    }
    public string SignatureDisplay => Signature switch
    {
        SignatureStatus.NotChecked => "Pending...",
        SignatureStatus.Valid => "Valid",
        SignatureStatus.Invalid => "Invalid",
        SignatureStatus.Unsigned => "Unsigned",
        _ => "Could Not Verify"
    };

    /// <summary>
    /// True for NotChecked as well as for errors, so a record still waiting for its check counts as
    /// could-not-verify. No notice is raised when this changes.
    /// </summary>
    public bool IsCouldNotVerify => Signature is not (SignatureStatus.Valid or SignatureStatus.Invalid or SignatureStatus.Unsigned);

    private bool _isCritical;
    public bool IsCritical { get => _isCritical; set => Set(ref _isCritical, value); }

    private bool _hashChanged;
    public bool HashChanged { get => _hashChanged; set => Set(ref _hashChanged, value); }

    private bool _isBlocked;
    public bool IsBlocked { get => _isBlocked; set => Set(ref _isBlocked, value); }

    /// <summary>
    /// True for Warning or Dangerous status, for the HashChanged flag, or for a whitelist entry
    /// whose hash changed. None of those setters announces NeedsReview, so views must re-read it.
    /// </summary>
    public bool NeedsReview => Status is ThreatLevel.Warning or ThreatLevel.Dangerous || HashChanged || WhitelistStatus == WhitelistMatch.HashChanged;

    private WhitelistMatch _whitelistStatus;
    public WhitelistMatch WhitelistStatus
    {
        get => _whitelistStatus;
        set
        {
            // The whitelist label, IsWhitelisted and the match column all depend on this field, so
            // all three are announced together.
            if (Set(ref _whitelistStatus, value))
            {
                OnPropertyChanged(nameof(WhitelistStatusDisplay));
                OnPropertyChanged(nameof(IsWhitelisted));
                OnPropertyChanged(nameof(WhitelistMatchDisplay));
            }
        }
    }
    /// <summary>
    /// Any status not named here shows "Not Listed".
    /// </summary>
    public string WhitelistStatusDisplay => WhitelistStatus switch
    {
        WhitelistMatch.Whitelisted => "Whitelisted",
        WhitelistMatch.HashChanged => "Hash Changed",
        WhitelistMatch.NeedsReverification => "Needs Reverification",
        _ => "Not Listed"
    };
    public bool IsWhitelisted => WhitelistStatus == WhitelistMatch.Whitelisted;

    /// <summary>
    /// The backing field _sha256 is declared further down. Changing the hash refreshes the short
    /// form and the match column, which compares against TrustedSha256.
    /// </summary>
    public string Sha256 { get => _sha256; set { if (Set(ref _sha256, value)) { OnPropertyChanged(nameof(Sha256Short)); OnPropertyChanged(nameof(WhitelistMatchDisplay)); } } }
    public string Sha256Short => string.IsNullOrEmpty(Sha256) ? "-" : Sha256.Length > 16 ? Sha256[..16] + "..." : Sha256;

    private string _trustedSha256 = "";
    public string TrustedSha256 { get => _trustedSha256; set { if (Set(ref _trustedSha256, value)) OnPropertyChanged(nameof(WhitelistMatchDisplay)); } }

    /// <summary>
    /// "-" when no trusted hash is stored, "Yes" when the two hashes are equal ignoring case, and
    /// "No" otherwise. For example, an upper-case trusted hash against the same hash in lower case
    /// gives "Yes".
    /// </summary>
    public string WhitelistMatchDisplay => string.IsNullOrEmpty(TrustedSha256) ? "-" : !TrustedSha256.Equals(Sha256, StringComparison.OrdinalIgnoreCase) ? "No" : "Yes";

    private DateTime? _whitelistFirstAdded;
    public DateTime? WhitelistFirstAdded
    {
        get => _whitelistFirstAdded;
        set => Set(ref _whitelistFirstAdded, value);
    }

    private DateTime? _whitelistLastSeen;
    public DateTime? WhitelistLastSeen
    {
        get => _whitelistLastSeen;
        set => Set(ref _whitelistLastSeen, value);
    }

    private string _whitelistNotes = "";
    public string WhitelistNotes
    {
        get => _whitelistNotes;
        set => Set(ref _whitelistNotes, value);
    }

    private bool _isBlocklisted;
    public bool IsBlocklisted
    {
        get => _isBlocklisted;
        set { if (Set(ref _isBlocklisted, value)) OnPropertyChanged(nameof(BlocklistStatusDisplay)); }
    }

    /// <summary>
    /// Follows IsBlocklisted, whose setter refreshes this text.
    /// </summary>
    public string BlocklistStatusDisplay => IsBlocklisted ? "Blocklisted" : "Not Listed";

    private bool _networkBlockActive;
    public bool NetworkBlockActive { get => _networkBlockActive; set { if (Set(ref _networkBlockActive, value)) OnPropertyChanged(nameof(NetworkBlockDisplay)); } }
    /// <summary>
    /// Yes/No text for NetworkBlockActive. ExecutionBlockDisplay below does the same for
    /// ExecutionBlockActive.
    /// </summary>
    public string NetworkBlockDisplay => NetworkBlockActive ? "Yes" : "No";

    private bool _executionBlockActive;
    public bool ExecutionBlockActive { get => _executionBlockActive; set { if (Set(ref _executionBlockActive, value)) OnPropertyChanged(nameof(ExecutionBlockDisplay)); } }
    public string ExecutionBlockDisplay => ExecutionBlockActive ? "Yes" : "No";

    private bool _pickSelected;
    public bool PickSelected { get => _pickSelected; set => Set(ref _pickSelected, value); }

    private string _publisher = "-";
    public string Publisher
    {
        get => _publisher;
        set => Set(ref _publisher, value);
    }

    private string _certSubject = "-";
    public string CertSubject
    {
        get => _certSubject;
        set => Set(ref _certSubject, value);
    }

    private string _certIssuer = "-";
    public string CertIssuer
    {
        get => _certIssuer;
        set => Set(ref _certIssuer, value);
    }

    private string _signatureAlgorithm = "-";
    public string SignatureAlgorithm
    {
        get => _signatureAlgorithm;
        set => Set(ref _signatureAlgorithm, value);
    }

    private DateTime? _certValidFrom;
    public DateTime? CertValidFrom
    {
        get => _certValidFrom;
        set => Set(ref _certValidFrom, value);
    }

    private DateTime? _certValidTo;
    public DateTime? CertValidTo
    {
        get => _certValidTo;
        set => Set(ref _certValidTo, value);
    }

    private string _signatureDetail = "";
    public string SignatureDetail
    {
        get => _signatureDetail;
        set => Set(ref _signatureDetail, value);
    }

    private LocationStatus _location;
    public LocationStatus Location
    {
        get => _location;
        set
        {
            if (Set(ref _location, value))
                OnPropertyChanged(nameof(LocationDisplay));
        }
    }
    /// <summary>
    /// Any location not named here shows "Unknown".
    /// </summary>
    public string LocationDisplay => Location switch
    {
        LocationStatus.Trusted => "Legitimate location",
        LocationStatus.Normal => "Normal location",
        LocationStatus.Suspicious => "Suspicious location",
        LocationStatus.NoPath => "No path / protected",
        _ => "Unknown"
    };

    private ThreatLevel _status;
    public ThreatLevel Status
    {
        get => _status;
        set
        {
            // Only StatusDisplay is re-announced, even though NeedsReview also reads Status.
            if (Set(ref _status, value))
                OnPropertyChanged(nameof(StatusDisplay));
        }
    }
    public string StatusDisplay => Status switch
    {
        ThreatLevel.Secure => "Secure",
        ThreatLevel.Warning => "Warning",
        ThreatLevel.Dangerous => "Dangerous",
        _ => "Unknown"
    };

    private ReputationStatus _reputation;
    public ReputationStatus Reputation
    {
        get => _reputation;
        set
        {
            if (Set(ref _reputation, value))
                OnPropertyChanged(nameof(ReputationDisplay));
        }
    }
    /// <summary>
    /// Any reputation other than Clean or Suspicious shows "Unknown".
    /// </summary>
    public string ReputationDisplay => Reputation switch
    {
        ReputationStatus.Clean => "Clean",
        ReputationStatus.Suspicious => "Suspicious",
        _ => "Unknown"
    };

    private string _sha256 = "";

    private string _fileVersion = "-";
    public string FileVersion { get => _fileVersion; set => Set(ref _fileVersion, value); }

    private string _company = "-";
    public string Company { get => _company; set => Set(ref _company, value); }

    private string _product = "-";
    public string Product { get => _product; set => Set(ref _product, value); }

    private string _description = "-";
    public string Description { get => _description; set => Set(ref _description, value); }

    private long _sizeBytes;
    public long SizeBytes { get => _sizeBytes; set { if (Set(ref _sizeBytes, value)) OnPropertyChanged(nameof(SizeDisplay)); } }
    /// <summary>
    /// Always shown in MB with two decimals, even for small files. For example, 524288 gives "0.50
    /// MB (524,288 bytes)". Zero or less shows "-".
    /// </summary>
    public string SizeDisplay => SizeBytes <= 0 ? "-" : $"{SizeBytes / 1024.0 / 1024.0:0.00} MB ({SizeBytes:N0} bytes)";

    private DateTime? _createdUtc;
    public DateTime? CreatedUtc { get => _createdUtc; set => Set(ref _createdUtc, value); }
    private DateTime? _modifiedUtc;
    public DateTime? ModifiedUtc { get => _modifiedUtc; set => Set(ref _modifiedUtc, value); }
    private DateTime? _startTime;
    public DateTime? StartTime { get => _startTime; set => Set(ref _startTime, value); }
}
