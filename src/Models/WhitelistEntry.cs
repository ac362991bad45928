/*
 * A whitelist record for one trusted file: its name, path, hash, publisher, signature text,
 * version details, dates, who added it, notes and trust status. It is written to and read from
 * JSON through System.Text.Json attributes. IsSelected is UI-only and excluded from JSON. The
 * path, signature text, last-seen date, notes, trust status and selection raise change
 * notification.
 */
using System.Text.Json.Serialization;
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class WhitelistEntry : ObservableObject
{
    private string _fullPath = "";
    private string _notes = "";
    private bool _isSelected;
    /// <summary>
    /// The construction-time defaults here, in FirstAddedDate and in AddedBy stay only when the
    /// JSON being read has no value for them; values in the JSON overwrite them.
    /// </summary>
    private DateTime _lastSeenDate = DateTime.Now;
    private TrustStatus _trustStatus;
    private string _signatureStatus = "-";

    /// <summary>
    /// Excluded from serialization, so selection in the list never reaches the saved whitelist.
    /// </summary>
    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public string FileName { get; set; } = "";

    public string FullPath
    {
        get => _fullPath;
        set => Set(ref _fullPath, value);
    }

    public string Sha256 { get; set; } = "";

    public string Publisher { get; set; } = "-";

    /// <summary>
    /// A free-form string, not the SignatureStatus enum the row models use, and it defaults to "-".
    /// </summary>
    public string SignatureStatus
    {
        get => _signatureStatus;
        set => Set(ref _signatureStatus, value);
    }

    public string FileVersion { get; set; } = "-";

    public string ProductName { get; set; } = "-";

    public DateTime FirstAddedDate { get; set; } = DateTime.Now;

    public DateTime LastSeenDate
    {
        get => _lastSeenDate;
        set => Set(ref _lastSeenDate, value);
    }

    public string AddedBy { get; set; } = Environment.UserName;

    public string Notes
    {
        get => _notes;
        set => Set(ref _notes, value);
    }

    public TrustStatus TrustStatus
    {
        get => _trustStatus;
        set
        {
            if (Set(ref _trustStatus, value))
            {
                OnPropertyChanged(nameof(TrustStatusDisplay));
            }
        }
    }

    /// <summary>
    /// The enum is named with its namespace because the property TrustStatus has the same name; any
    /// unlisted value shows "Removed".
    /// </summary>
    public string TrustStatusDisplay => TrustStatus switch
    {
        Models.TrustStatus.Trusted => "Trusted",
        Models.TrustStatus.NeedsReverification => "Needs Reverification",
        Models.TrustStatus.HashChanged => "Hash Changed",
        _ => "Removed"
    };

    /// <summary>
    /// Sha256 does not notify, so this short form changes in the UI only when the row is reread;
    /// longer than 16 characters keeps 16 plus "...".
    /// </summary>
    public string Sha256Short => string.IsNullOrEmpty(Sha256)
        ? "-"
        : Sha256.Length <= 16
            ? Sha256
            : Sha256[..16] + "...";
}
