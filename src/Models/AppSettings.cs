/*
 * Holds the user-editable options for scanning, reporting, tray behaviour and the offline hash
 * feed as one observable object. Each setter goes through the inherited Set helper, so a binding
 * can follow any option as it changes. Most scan options start enabled; starting with Windows
 * starts off, and the hash feed starts empty.
 */
using System.IO;
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class AppSettings : ObservableObject
{
    private bool _verifySignatures = true;
    private bool _verifyLocations = true;
    private bool _computeHashes = true;
    private bool _checkReputation = true;
    private bool _includeUserProcesses = true;
    /// <summary>
    /// The default report folder is a fixed subfolder under the current user's Documents folder,
    /// built once when the object is created.
    /// </summary>
    private string _reportFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "SysSign Inspector Pro Reports");
    /// <summary>
    /// This is the only boolean here with no initializer, so starting with Windows is off until the
    /// user turns it on.
    /// </summary>
    private bool _startWithWindows;
    private bool _minimizeToTray = true;
    private bool _closeToTray = true;
    private string _hashDatabasePath = "";

    public bool VerifySignatures { get => _verifySignatures; set => Set(ref _verifySignatures, value); }
    public bool VerifyLocations { get => _verifyLocations; set => Set(ref _verifyLocations, value); }
    public bool ComputeHashes { get => _computeHashes; set => Set(ref _computeHashes, value); }
    public bool CheckReputation { get => _checkReputation; set => Set(ref _checkReputation, value); }
    public bool IncludeUserProcesses { get => _includeUserProcesses; set => Set(ref _includeUserProcesses, value); }
    public string ReportFolder { get => _reportFolder; set => Set(ref _reportFolder, value); }
    public bool StartWithWindows { get => _startWithWindows; set => Set(ref _startWithWindows, value); }
    public bool MinimizeToTray { get => _minimizeToTray; set => Set(ref _minimizeToTray, value); }
    public bool CloseToTray { get => _closeToTray; set => Set(ref _closeToTray, value); }
    /// <summary>Offline malware-hash feed path or URL (one SHA-256 per line); empty = disabled.</summary>
    public string HashDatabasePath { get => _hashDatabasePath; set => Set(ref _hashDatabasePath, value); }
}
