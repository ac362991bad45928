/*
 * Scores each driver audit row into a risk level, a status and a list of indicators. The inputs
 * are its signature state, start type, file path, enumeration sources and whether its hash is on
 * the trust lists. The results then feed the driver grid filter, its counters, the trust-list
 * actions, the exports and a timestamped driver timeline. A second part enumerates browser
 * extensions off the UI thread, rates each one by name, manifest, publisher and permissions, and
 * exposes counters, filters and commands over them. ScoreDriver must run before
 * UpdateDriverCounters and DriverFilterPredicate, because those read the Risk, Status,
 * HookDetectionText and EnumerationMismatch values it sets. InitializeExtensions must run before
 * the extension commands or filters are used, because it creates ExtensionsView, attaches its
 * filter and assigns every command.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;

namespace SysSignInspectorPro.ViewModels;

public sealed partial class MainViewModel
{
    // ===================================================================
    //  DRIVER AUDIT  -  rootkit / driver reputation detection (read-only)
    // ===================================================================

    // ---------------------------------------------------------------
    //  Detection
    // ---------------------------------------------------------------

    /// <summary>Computes status / risk / indicators for one driver from the data gathered.</summary>
    private void ScoreDriver(DriverAuditItem d, List<RootkitIndicator> indicators)
    {
        // Clearing first lets an item be scored again without piling up old summary lines, and it
        // makes the empty-summary check near the end mean that no check fired on this pass.
        d.DetectionSummary.Clear();
        // System-start drivers count as boot here, so every boot-related rule below also applies
        // to them.
        bool boot = d.StartType is DriverStartType.Boot or DriverStartType.System;
        bool suspiciousDir = IsSuspiciousDriverPath(d.Path);
        bool signed = d.Signature == SignatureStatus.Valid;
        bool unsigned = d.Signature is SignatureStatus.Unsigned or SignatureStatus.Invalid;
        // The three flags are exclusive, and Valid sets none of them. A status outside all four
        // groups falls through to the publisher check below.
        bool couldNotVerify = d.Signature is SignatureStatus.Unknown or SignatureStatus.NotFound or SignatureStatus.Error;

        // Mismatch means either the driver is loaded but absent from both WMI and the registry, or
        // it is a loaded boot/system-start driver that the registry lists and a WMI list that was
        // read does not.
        d.EnumerationMismatch =
            (d.Loaded && !d.Source.HasFlag(DriverSource.Wmi) && !d.Source.HasFlag(DriverSource.Registry))
          || (d.Source.HasFlag(DriverSource.Registry) && !d.Source.HasFlag(DriverSource.Wmi) && d.Loaded && boot
              && _driverService.WmiListRead);
        // A validly signed driver never keeps the mismatch flag, whichever source disagreement
        // produced it.
        d.EnumerationMismatch = d.EnumerationMismatch && !signed;

        // Both lookups are skipped when there is no hash, so a driver with a missing file or no
        // computed hash can never be blocklisted or whitelisted here.
        d.IsBlocklisted = !string.IsNullOrEmpty(d.Sha256) && _blByHash.ContainsKey(d.Sha256);
        d.IsWhitelisted = !string.IsNullOrEmpty(d.Sha256) && _wlByHash.ContainsKey(d.Sha256);

        // Both values start at their lowest level and can only be raised, so the result is the
        // highest level that any check reached, whatever order the checks run in.
        var risk = DriverRiskLevel.Clean;
        var status = DriverAuditStatus.Secure;
        // Each argument is compared on its own in enum order. For example, Raise(High, Suspicious)
        // followed by Raise(Medium, Warning) leaves High and Suspicious.
        void Raise(DriverRiskLevel r, DriverAuditStatus s)
        {
            if (r > risk) risk = r;
            if (s > status) status = s;
        }
        // This writes to both the driver's own summary and the shared indicator list. The
        // could-not-verify and missing-publisher cases below add only a summary line, so they
        // never appear as indicators.
        void Indicator(string text, DriverRiskLevel sev, string source)
        {
            d.DetectionSummary.Add(text);
            indicators.Add(new RootkitIndicator { Indicator = text, Severity = sev, Source = source });
        }

        // --- strongest reputation verdict ---
        if (d.IsBlocklisted)
        {
            Raise(DriverRiskLevel.Critical, DriverAuditStatus.Blocked);
            Indicator("Blocklist hash match", DriverRiskLevel.Critical, "Blocklist");
        }
        // The Hidden status comes only from this flag, which was already cleared for signed
        // drivers.
        if (d.EnumerationMismatch)
        {
            Raise(DriverRiskLevel.High, DriverAuditStatus.Hidden);
            Indicator("Enumeration mismatch (source disagreement)", DriverRiskLevel.High, "Driver Enumeration");
        }

        // --- path anomalies ---
        if (d.HasPath && !d.FileExists)
        {
            Raise(DriverRiskLevel.High, DriverAuditStatus.Suspicious);
            Indicator("Service entry without a valid file on disk", DriverRiskLevel.High, "File Location");
        }
        if (suspiciousDir)
        {
            Raise(DriverRiskLevel.High, DriverAuditStatus.Suspicious);
            Indicator("Driver loaded from a suspicious directory", DriverRiskLevel.High, "File Location");
        }

        // --- signature reputation ---
        if (unsigned)
        {
            // The same unsigned result is rated Critical for a boot or system-start driver and
            // High otherwise.
            if (boot)
            {
                Raise(DriverRiskLevel.Critical, DriverAuditStatus.Suspicious);
                Indicator("Unsigned boot/system-start kernel driver found", DriverRiskLevel.Critical, "Signature");
            }
            else
            {
                Raise(DriverRiskLevel.High, DriverAuditStatus.Suspicious);
                Indicator("Unsigned driver", DriverRiskLevel.High, "Signature");
            }
        }
        else if (couldNotVerify)
        {
            // A signature that could not be checked only reaches Medium and Warning. This is lower
            // than unsigned because nothing proves the file is bad.
            Raise(DriverRiskLevel.Medium, DriverAuditStatus.Warning);
            d.DetectionSummary.Add("Signature could not be verified");
        }
        else if (d.Publisher is "-" or "")
        {
            // This is reached only when the signature is neither unsigned nor unverifiable, so a
            // blank or "-" publisher on an otherwise acceptable signature is only Low.
            Raise(DriverRiskLevel.Low, DriverAuditStatus.Warning);
            d.DetectionSummary.Add("Signer (publisher) name unavailable");
        }

        // --- kernel hook clue (heuristic) ---
        if (d.Loaded && unsigned && (boot || suspiciousDir))
        {
            // The "Heuristic" prefix is what UpdateDriverCounters and the "Hook alerts" filter
            // match on, so changing this text changes both.
            d.HookDetectionText = "Heuristic: potential hook host - confirm with a kernel driver";
            d.DetectionSummary.Add("Advanced kernel hook detection requires signed driver (heuristic only)");
            indicators.Add(new RootkitIndicator
            {
                Indicator = "Advanced hook detection not available in user-mode (heuristic flag)",
                Severity = DriverRiskLevel.Medium,
                Source = "Hook Detection (heuristic)"
            });
        }
        else
        {
            d.HookDetectionText = "Not available in user-mode (kernel driver required)";
        }

        // This default line is added only when no check above wrote a summary line.
        if (d.DetectionSummary.Count == 0)
            d.DetectionSummary.Add("Signed driver in a normal location - no issues found.");

        d.Risk = risk;
        d.Status = status;
        // The text follows the final risk only. Any value above the four listed, including Clean,
        // gets the default text.
        d.RiskAssessment = risk switch
        {
            DriverRiskLevel.Critical => "Critical - review immediately.",
            DriverRiskLevel.High => "High - suspicious driver.",
            DriverRiskLevel.Medium => "Medium - could not fully verify.",
            DriverRiskLevel.Low => "Low - minor concern.",
            _ => "Clean - signed and in a normal location."
        };

        // Only two findings go to the timeline: unsigned boot or system-start drivers and
        // enumeration mismatches. Other findings stay in the summary and the indicator list.
        if (boot && unsigned)
            DriverLog($"Suspicious driver detected: {d.Name} ({d.StartTypeText}-start, {d.SignatureDisplay}).");
        if (d.EnumerationMismatch)
            DriverLog($"Enumeration mismatch detected: {d.Name} ({d.SourceText}).");
    }

    private static bool IsSuspiciousDriverPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // This is a case-insensitive substring test anywhere in the path, so an entry matches even
        // when it sits in the middle of a longer folder name.
        return SuspiciousDirs.Any(s => path.Contains(s, StringComparison.OrdinalIgnoreCase));
    }

    private void UpdateDriverCounters()
    {
        // This counts every row in Drivers, whatever its Loaded flag.
        LoadedDriversCount = Drivers.Count;

        SignedDriversCount = Drivers.Count(d => d.Signature == SignatureStatus.Valid);
        // These signature groups are the same ones ScoreDriver and the category filter use, so the
        // counters agree with the "Signed" and "Unsigned" filters.
        UnsignedDriversCount = Drivers.Count(d => d.Signature is SignatureStatus.Unsigned
                                                   or SignatureStatus.Invalid);
        // This counts only drivers whose signature could not be verified; EnumerationMismatch
        // plays no part in this number.
        HiddenUnknownCount = Drivers.Count(d => d.Signature is SignatureStatus.Unknown or SignatureStatus.NotFound or SignatureStatus.Error);
        // This depends on the "Heuristic" prefix that ScoreDriver writes, so rows that were never
        // scored do not count.
        KernelHookAlerts = Drivers.Count(d => d.HookDetectionText.StartsWith("Heuristic", StringComparison.Ordinal));
        // Counts Boot and System start, as the "Boot-start" filter does.
        BootStartCount = Drivers.Count(d => d.StartType is DriverStartType.Boot or DriverStartType.System);
        // This counts rows whose Risk is Critical as ScoreDriver left it.
        CriticalRisks = Drivers.Count(d => d.Risk == DriverRiskLevel.Critical);
    }

    // ---------------------------------------------------------------
    //  Filtering
    // ---------------------------------------------------------------

    private bool DriverFilterPredicate(object obj)
    {
        // Any row that is not a driver item is hidden.
        if (obj is not DriverAuditItem d) return false;

        // The keys must match the filter labels exactly. A null or unknown label falls to the
        // default case and passes every driver. "Signed" tests the signature, while "Secure" tests
        // the scored status.
        bool passedCategory = SelectedDriverFilter switch
        {
            "Signed" => d.Signature == SignatureStatus.Valid,
            "Secure" => d.Status == DriverAuditStatus.Secure,
            "Unsigned" => d.Signature is SignatureStatus.Unsigned or SignatureStatus.Invalid,
            "Suspicious" => d.Status == DriverAuditStatus.Suspicious,
            "Hidden / Unknown" => d.Signature is SignatureStatus.Unknown or SignatureStatus.NotFound or SignatureStatus.Error || d.EnumerationMismatch,
            "Boot-start" => d.StartType is DriverStartType.Boot or DriverStartType.System,
            "Hook alerts" => d.HookDetectionText.StartsWith("Heuristic", StringComparison.Ordinal),
            "Critical" => d.Risk == DriverRiskLevel.Critical,
            _ => true
        };
        // The category filter runs before the text search, and a row must pass both.
        if (!passedCategory) return false;

        // When the search box is blank or whitespace, every row that passed the category filter is
        // shown.
        if (string.IsNullOrWhiteSpace(DriverSearchText)) return true;
        var q = DriverSearchText.Trim();
        // Null fields never match. For example, the query "  ntfs " is trimmed to "ntfs" and
        // matches a path ending in "NTFS.sys", because the comparison ignores case.
        bool Has(string? s) => s != null && s.Contains(q, StringComparison.OrdinalIgnoreCase);
        return Has(d.Name) || Has(d.ServiceName) || Has(d.Path) || Has(d.Publisher) || Has(d.Sha256);
    }

    private void UpdateDriverShowing()
    {
        int total = Drivers.Count;
        // Enumerating the view applies the current filter, so this counts only the visible rows. A
        // view that does not exist yet counts as zero.
        int shown = DriversView?.Cast<object>().Count() ?? 0;
        // For example, with 120 drivers and 15 visible the text is "Showing 15 of 120 drivers".
        // Zero drivers gives the no-audit text, whatever the filter.
        DriverShowingText = total == 0
            ? "No audit run yet."
            : shown == total ? $"Showing {total} drivers" : $"Showing {shown} of {total} drivers";
    }

    // ---------------------------------------------------------------
    //  Actions
    // ---------------------------------------------------------------

    private void DriverAddToWhitelist(DriverAuditItem? d)
    {
        // With no selection, the action only logs and shows no dialog.
        if (d == null) { DriverLog("Select a driver first."); return; }
        if (string.IsNullOrEmpty(d.Sha256))
        {
            // Trust entries are keyed by SHA256, so a driver without a hash cannot be added.
            MessageBox.Show("This driver has no SHA256 hash (file missing or hashing disabled), so it cannot be whitelisted.",
                "Add to Whitelist", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Duplicates are detected by hash alone, so the same file at another path counts as
        // already whitelisted.
        if (_wlByHash.ContainsKey(d.Sha256)) { DriverLog(d.Name + " already whitelisted."); return; }

        // A non-empty warning also switches the confirmation icon from Question to Warning.
        string warn = d.Signature != SignatureStatus.Valid ? "\n\nWARNING: this driver is NOT validly signed." : "";
        if (MessageBox.Show($"Trust this driver (whitelist by SHA256)?\n\n{d.Name}\n{d.PathDisplay}{warn}",
                "Add to Whitelist", MessageBoxButton.YesNo,
                warn.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;

        // The driver's type text is stored in ProductName, because the whitelist entry has no
        // field for driver type.
        Whitelist.Add(new WhitelistEntry
        {
            Sha256 = d.Sha256,
            FileName = d.Name,
            FullPath = d.Path ?? "",
            Publisher = d.Publisher,
            SignatureStatus = d.SignatureDisplay,
            ProductName = d.TypeText,
            TrustStatus = TrustStatus.Trusted,
            Notes = "Added from Driver Audit."
        });
        // Only the trust flag is updated on the row. Risk and Status keep their values until
        // ScoreDriver runs again.
        d.IsWhitelisted = true;
        // The index is rebuilt before saving so that _wlByHash sees the new hash right away. A
        // second click then hits the duplicate check.
        RebuildTrustIndex();
        SaveTrustLists();
        RaiseTrustStats();
        DriverLog("Driver added to whitelist: " + d.Name + ".");
    }

    private void DriverAddToBlocklist(DriverAuditItem? d)
    {
        if (d == null) { DriverLog("Select a driver first."); return; }
        if (string.IsNullOrEmpty(d.Sha256))
        {
            MessageBox.Show("This driver has no SHA256 hash, so it cannot be blocklisted by hash.",
                "Add to Blocklist", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // This duplicate check uses the same rule as the whitelist: the hash alone decides.
        if (_blByHash.ContainsKey(d.Sha256)) { DriverLog(d.Name + " already blocklisted."); return; }

        if (MessageBox.Show($"Mark this driver as untrusted (blocklist by SHA256)?\n\n{d.Name}\n{d.PathDisplay}\n\n" +
                "This only records the hash inside SysSign Inspector Pro. The driver is NOT unloaded, deleted or disabled.",
                "Add to Blocklist", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;

        // This records the hash only. Nothing here touches the driver itself, which matches what
        // the confirmation text tells the user.
        var entry = new BlocklistEntry
        {
            Sha256 = d.Sha256,
            FileName = d.Name,
            FullPath = d.Path ?? "",
            Publisher = d.Publisher,
            SignatureStatus = d.SignatureDisplay,
            ProductName = d.TypeText,
            Reason = "Blocklisted from Driver Audit"
        };
        entry.RefreshStatus();
        Blocklist.Add(entry);
        // The row is marked blocklisted, but it is not rescored. It gets Critical and Blocked only
        // on the next ScoreDriver pass, through the _blByHash lookup.
        d.IsBlocklisted = true;
        // These three steps follow the same order as the whitelist path: rebuild the index,
        // persist the lists, then refresh the statistics.
        RebuildTrustIndex();
        SaveTrustLists();
        RaiseTrustStats();
        DriverLog("Driver added to blocklist: " + d.Name + ".");
    }

    private void DriverOpenLocation(DriverAuditItem? d)
    {
        // A null item, an item without a path and a path whose file is gone all lead to the same
        // message.
        if (d?.HasPath != true || !File.Exists(d.Path))
        {
            MessageBox.Show("The driver file is not available on disk, so its location cannot be opened.",
                "Open File Location", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The "/select," argument with the quoted path opens Explorer with the file highlighted. A
        // launch failure is logged rather than shown in a dialog.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + d.Path + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { DriverLog("Could not open Explorer: " + ex.Message); }
    }

    private void DriverCopyHash(DriverAuditItem? d)
    {
        // The null-conditional test covers both a missing selection and a missing hash.
        if (string.IsNullOrEmpty(d?.Sha256)) { DriverLog("No hash to copy."); return; }
        try { Clipboard.SetText(d.Sha256); DriverLog("SHA256 of " + d.Name + " copied."); }
        catch (Exception ex) { DriverLog("Clipboard error: " + ex.Message); }
    }

    private void DriverExportDetails(DriverAuditItem? d)
    {
        if (d == null) return;
        // For example, a driver named "ntfs.sys" gets the suggested file name "ntfs_driver.txt".
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export driver details",
            FileName = Path.GetFileNameWithoutExtension(d.Name) + "_driver.txt",
            Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*"
        };
        // Cancelling the dialog ends the export before any text is built.
        if (sfd.ShowDialog() != true) return;

        var sb = new StringBuilder();
        sb.AppendLine("SysSign Inspector Pro - Driver Details");
        sb.AppendLine(new string('=', 50));
        sb.AppendLine($"Driver:          {d.Name}");
        sb.AppendLine($"Service:         {d.ServiceName}");
        sb.AppendLine($"Type:            {d.TypeText}");
        sb.AppendLine($"Start type:      {d.StartTypeText}");
        sb.AppendLine($"Path:            {d.PathDisplay}");
        sb.AppendLine($"File exists:     {(d.FileExists ? "Yes" : "No")}");
        sb.AppendLine($"File size:       {d.FileSizeDisplay}");
        sb.AppendLine($"Publisher:       {d.Publisher}");
        sb.AppendLine($"Digital sig.:    {d.SignatureDisplay}");
        sb.AppendLine($"Sig. reason:     {d.SignatureReason}");
        // An empty hash is written as "-" so that the column is never blank.
        sb.AppendLine($"SHA256:          {(string.IsNullOrEmpty(d.Sha256) ? "-" : d.Sha256)}");
        sb.AppendLine($"Source:          {d.SourceText}");
        sb.AppendLine($"Loaded:          {(d.Loaded ? "Yes" : "No")}");
        sb.AppendLine($"Status:          {d.StatusDisplay}");
        sb.AppendLine($"Risk:            {d.RiskDisplay}");
        sb.AppendLine($"Risk assessment: {d.RiskAssessment}");
        sb.AppendLine($"Trust:           {d.TrustDisplay}");
        sb.AppendLine($"Hidden object:   {d.HiddenObjectDisplay}");
        sb.AppendLine($"Hook detection:  {d.HookDetectionText}");
        sb.AppendLine();
        sb.AppendLine("Detection summary:");
        // Each summary line is indented under the heading, in the order ScoreDriver added it.
        foreach (var s in d.DetectionSummary) sb.AppendLine("  - " + s);

        try { File.WriteAllText(sfd.FileName, sb.ToString()); DriverLog("Driver details exported: " + sfd.FileName); }
        catch (Exception ex) { DriverLog("Export failed: " + ex.Message); }
    }

    private void ExportDrivers(List<DriverAuditItem> rows, string scope)
    {
        // An empty list ends the export before any dialog opens.
        if (rows.Count == 0) return;
        // The suggested name carries the scope and a timestamp in yyyyMMdd_HHmmss form. The report
        // folder is used as the starting folder only when it exists; otherwise the dialog picks
        // one.
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export " + scope + " drivers",
            FileName = $"DriverAudit_{scope}_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Filter = "CSV file (*.csv)|*.csv",
            InitialDirectory = Directory.Exists(Settings.ReportFolder) ? Settings.ReportFolder : null
        };
        if (sfd.ShowDialog() != true) return;

        var sb = new StringBuilder();
        // The header has twelve columns, and each row below fills them in the same order.
        sb.AppendLine("Driver,Service,Type,StartType,Path,Publisher,Signature,Status,Risk,Source,Loaded,SHA256");
        // Every text field goes through Csv. Loaded is written as a bare Yes or No.
        foreach (var d in rows)
            sb.AppendLine(string.Join(",",
                new[] { Csv(d.Name), Csv(d.ServiceName), Csv(d.TypeText), Csv(d.StartTypeText), Csv(d.PathDisplay), Csv(d.Publisher),
                        Csv(d.SignatureDisplay), Csv(d.StatusDisplay), Csv(d.RiskDisplay), Csv(d.SourceText), d.Loaded ? "Yes" : "No",
                        Csv(d.Sha256) }));

        // UTF8Encoding(true) writes a UTF-8 byte order mark at the start of the file.
        try { File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); DriverLog("Drivers exported: " + sfd.FileName); }
        catch (Exception ex) { DriverLog("Export failed: " + ex.Message); }
    }

    private void DriverLog(string message)
    {
        // Each entry is prefixed with the local time as HH:mm:ss.
        string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // Entries are added directly on the UI thread. Other threads marshal the add synchronously
        // through the dispatcher. Without an Application, nothing is logged.
        if (Application.Current?.Dispatcher.CheckAccess() == true) DriverTimeline.Add(line);
        else Application.Current?.Dispatcher.Invoke(() => DriverTimeline.Add(line));
    }

    // ===================================================================
    //  BROWSER EXTENSIONS
    // ===================================================================

    /// <summary>Collection view over every discovered extension.</summary>
    public ICollectionView? ExtensionsView { get; private set; }

    public BrowserExtensionItem? SelectedExtension { get => _selectedExtension; set => Set(ref _selectedExtension, value); }

    public string ExtSummary { get => _extSummary; set => Set(ref _extSummary, value); }
    public bool ExtLoading { get => _extLoading; set => Set(ref _extLoading, value); }

    public string? ExtBrowserFilter
    {
        get => _extBrowserFilter;
        // The view is refreshed, which reruns ExtensionFilter, only when Set reports that the
        // value actually changed.
        set { if (Set(ref _extBrowserFilter, value)) ExtensionsView?.Refresh(); }
    }
    public string? ExtStatusFilter
    {
        get => _extStatusFilter;
        set { if (Set(ref _extStatusFilter, value)) ExtensionsView?.Refresh(); }
    }
    public string ExtSearch
    {
        get => _extSearch;
        set { if (Set(ref _extSearch, value)) ExtensionsView?.Refresh(); }
    }

    // -------- stat card counters --------
    public int ExtTotal => AllExtensions.Count;
    /// <summary>
    /// These counters are computed and have no change notification of their own, so RaiseExtCounts
    /// must be called whenever AllExtensions changes.
    /// </summary>
    public int ExtEnabled => AllExtensions.Count(e => e.Enabled);
    public int ExtDisabled => AllExtensions.Count(e => !e.Enabled);
    /// <summary>
    /// This uses the enum's order: every risk at or above Medium counts as suspicious, so the
    /// high-risk items are counted here too.
    /// </summary>
    public int ExtSuspicious => AllExtensions.Count(e => e.Risk >= ServiceRisk.Medium);
    public int ExtHighRisk => AllExtensions.Count(e => e.Risk == ServiceRisk.High);
    /// <summary>
    /// This is assigned only by LoadExtensionsAsync and announced through RaiseExtCounts.
    /// </summary>
    public int ExtBrowsersDetected { get; private set; }
    public int ExtAllCount => AllExtensions.Count;
    public int ExtChromeCount => AllExtensions.Count(e => e.Browser == BrowserKind.Chrome);
    public int ExtEdgeCount => AllExtensions.Count(e => e.Browser == BrowserKind.Edge);
    public int ExtFirefoxCount => AllExtensions.Count(e => e.Browser == BrowserKind.Firefox);

    // Commands
    public ICommand RefreshExtensionsCommand { get; private set; } = null!;
    public ICommand SelectBrowserFilterCommand { get; private set; } = null!;
    public ICommand ViewExtDetailsCommand { get; private set; } = null!;
    public ICommand OpenExtFolderCommand { get; private set; } = null!;
    public ICommand CopyExtIdCommand { get; private set; } = null!;
    public ICommand CopyExtPathCommand { get; private set; } = null!;
    public ICommand CopyExtPermissionsCommand { get; private set; } = null!;
    public ICommand ExportExtInfoCommand { get; private set; } = null!;
    public ICommand WhitelistExtCommand { get; private set; } = null!;
    public ICommand BlocklistExtCommand { get; private set; } = null!;
    public ICommand DisableExtCommand { get; private set; } = null!;
    public ICommand RemoveExtCommand { get; private set; } = null!;

    private void InitializeExtensions()
    {
        ExtensionsView = System.Windows.Data.CollectionViewSource.GetDefaultView(AllExtensions);
        ExtensionsView.Filter = ExtensionFilter;

        // The command cannot run while a load is in progress, which prevents overlapping loads.
        // The requery at the end of LoadExtensionsAsync enables it again.
        RefreshExtensionsCommand = new RelayCommand(_ => _ = LoadExtensionsAsync(record: true), _ => !ExtLoading);
        // A null parameter resets the browser filter to "All".
        SelectBrowserFilterCommand = new RelayCommand(p => ExtBrowserFilter = p?.ToString() ?? "All");
        // Row buttons pass their own item; toolbar buttons pass none and act on the selection.
        ViewExtDetailsCommand = new RelayCommand(p => ViewExtDetails(p as BrowserExtensionItem ?? SelectedExtension));
        OpenExtFolderCommand = new RelayCommand(p => OpenExtFolder(p as BrowserExtensionItem ?? SelectedExtension));
        // When there is no row item and no selection, CopyToClipboard receives null.
        CopyExtIdCommand = new RelayCommand(p => CopyToClipboard((p as BrowserExtensionItem ?? SelectedExtension)?.ExtensionId, "extension ID"));
        CopyExtPathCommand = new RelayCommand(p => CopyToClipboard((p as BrowserExtensionItem ?? SelectedExtension)?.Path, "path"));
        CopyExtPermissionsCommand = new RelayCommand(p => CopyToClipboard((p as BrowserExtensionItem ?? SelectedExtension)?.PermissionsText, "permissions"));
        ExportExtInfoCommand = new RelayCommand(p => ExportExtInfo(p as BrowserExtensionItem ?? SelectedExtension));
        WhitelistExtCommand = new RelayCommand(p => TrustExtension(p as BrowserExtensionItem ?? SelectedExtension, toWhitelist: true));
        BlocklistExtCommand = new RelayCommand(p => TrustExtension(p as BrowserExtensionItem ?? SelectedExtension, toWhitelist: false));
        // The scan only reads the profiles, so disabling or removing is left to the browser's
        // own extensions page, opened on that extension.
        DisableExtCommand = new RelayCommand(p => OpenBrowserExtensionsPage(p as BrowserExtensionItem ?? SelectedExtension));
        RemoveExtCommand = new RelayCommand(p => OpenBrowserExtensionsPage(p as BrowserExtensionItem ?? SelectedExtension));

        // Loaded at start, like the WMI section, so the tab is filled on first open.
        _ = LoadExtensionsAsync(record: false);
    }

    /// <summary>
    /// Callers discard the returned task, so failures while enumerating are caught inside the
    /// method rather than by the caller.
    /// </summary>
    private async Task LoadExtensionsAsync(bool record = false)
    {
        ExtLoading = true;
        var sw = Stopwatch.StartNew();
        // The list is emptied and the counters are raised at once, so the cards show zero while
        // the scan runs.
        AllExtensions.Clear(); RaiseExtCounts();
        BrowserExtensionsService.Result result;
        try
        {
            // Reading the profiles and classifying run off the UI thread; the items are added
            // after the await, back on the calling context.
            result = await Task.Run(() =>
            {
                var r = _extensions.Enumerate();
                // Each item's risk is set inside Task.Run, before the item reaches the bound
                // collection on the UI side.
                foreach (var e in r.Extensions) { var (risk, why) = ClassifyExtRisk(e); e.Risk = risk; e.RiskReason = why; }
                return r;
            });
        }
        catch (Exception ex) { Log("Could not read browser extensions: " + ex.Message); result = new(new(), new()); }
        // If enumeration failed, the result is empty, so nothing is added and the summary reports
        // zero extensions.
        foreach (var e in result.Extensions) AllExtensions.Add(e);
        ExtBrowsersDetected = result.BrowsersDetected.Count;
        // The browser names are sorted and joined with commas. For example, Edge and Chrome become
        // "Chrome, Edge".
        ExtBrowsersList = result.BrowsersDetected.Count == 0 ? "None detected"
            : string.Join(", ", result.BrowsersDetected.OrderBy(b => b));
        RaiseExtCounts();
        // For example, the summary reads "12 extension(s) in 2 browser(s) - 3 suspicious, 1 high
        // risk."
        ExtSummary = $"{ExtTotal} extension(s) in {ExtBrowsersDetected} browser(s) - {ExtSuspicious} suspicious, {ExtHighRisk} high risk.";
        ExtLoading = false;
        sw.Stop();
        // Only a refresh the user asked for is written to history, so the automatic load at
        // startup leaves no entry.
        if (record) RecordHistory("Browser Extensions", "Refresh", ExtTotal, ExtSuspicious, $"{ExtSuspicious} suspicious · {ExtHighRisk} high risk", sw.Elapsed.TotalSeconds);
        // This makes WPF ask the refresh command's can-execute check again now that ExtLoading is
        // false.
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseExtCounts()
    {
        // Every computed counter and the browser list are announced, because none of them raise
        // change events on their own.
        foreach (var p in new[]
        {
            nameof(ExtTotal), nameof(ExtEnabled), nameof(ExtDisabled), nameof(ExtSuspicious), nameof(ExtHighRisk),
            nameof(ExtBrowsersDetected), nameof(ExtBrowsersList), nameof(ExtAllCount), nameof(ExtChromeCount),
            nameof(ExtEdgeCount), nameof(ExtFirefoxCount)
        })
            OnPropertyChanged(p);
    }

    private bool ExtensionFilter(object obj)
    {
        if (obj is not BrowserExtensionItem e) return false;
        // The browser name must equal the filter label exactly. A null filter or "All" lets every
        // browser through.
        if (ExtBrowserFilter is { } b && b != "All" && e.BrowserName != b) return false;
        // A null or unrecognised status label does not filter anything out.
        switch (ExtStatusFilter)
        {
            case "Enabled": if (!e.Enabled) return false; break;
            case "Disabled": if (e.Enabled) return false; break;
            case "Suspicious": if (e.Risk < ServiceRisk.Medium) return false; break;
            case "High Risk": if (e.Risk != ServiceRisk.High) return false; break;
        }
        var q = ExtSearch.Trim();
        return q.Length == 0 || Contains(e.Name, q) || Contains(e.Publisher, q) || Contains(e.ExtensionId, q) || Contains(e.PermissionsText, q);
    }

    /// <summary>
    /// A name of a known unwanted kind is High. Access to every site together with a powerful API
    /// is High, either one alone Medium, unless a known-good publisher made the extension.
    /// </summary>
    private static (ServiceRisk Risk, string Reason) ClassifyExtRisk(BrowserExtensionItem e)
    {
        // The name check runs first, so a name that matches an unwanted pattern is High even when
        // the publisher is on the known-good list.
        if (SuspiciousExtNames.Any(n => e.Name.Contains(n, StringComparison.OrdinalIgnoreCase)))
            return (ServiceRisk.High, "Name matches a known unwanted-extension pattern.");
        // A manifest that could not be read gives Medium before any publisher or permission check
        // runs.
        if (!e.ManifestOk)
            return (ServiceRisk.Medium, "The manifest could not be read.");
        // A known-good publisher gets Low, whatever permissions the extension asks for.
        if (KnownGoodPublishers.Contains(e.Publisher))
            return (ServiceRisk.Low, "Published by a known vendor.");

        // The permissions are compared as exact strings, so a host-specific pattern does not count
        // as access to every site.
        bool allSites = e.RawPermissions.Any(p => p is "<all_urls>" or "*://*/*" or "http://*/*" or "https://*/*");
        bool powerful = e.RawPermissions.Any(p => p is "nativeMessaging" or "debugger" or "proxy" or "webRequestBlocking"
            or "management" or "cookies" or "history");
        // For example, "<all_urls>" together with "cookies" is High, while "history" alone is
        // Medium with the reason "Uses a powerful browser API."
        if (allSites && powerful)
            return (ServiceRisk.High, "Can read every site and use a powerful browser API.");
        if (allSites || powerful)
            return (ServiceRisk.Medium, allSites ? "Can read and change data on every site." : "Uses a powerful browser API.");
        return (ServiceRisk.Low, "No broad permissions.");
    }

    /// <summary>
    /// The detail dialog and the text export share this text, so both always show the same fields.
    /// A missing install date is shown as "-".
    /// </summary>
    private static string ExtDetailsText(BrowserExtensionItem e) =>
        $"Name: {e.Name}\nBrowser: {e.BrowserName} (profile {e.Profile})\nPublisher: {e.Publisher}\nID: {e.ExtensionId}\n" +
        $"Version: {e.Version}\nStatus: {e.StatusDisplay}\nRisk: {e.RiskDisplay} ({e.RiskReason})\n" +
        $"Installed: {e.InstallDate?.ToString("yyyy-MM-dd HH:mm") ?? "-"}\nPath: {e.Path}\n\nPermissions:\n{e.PermissionsText}";

    private void ViewExtDetails(BrowserExtensionItem? e)
    {
        if (e is null) return;
        // The message box title includes the extension's name.
        MessageBox.Show(ExtDetailsText(e), $"Extension - {e.Name}", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenExtFolder(BrowserExtensionItem? e)
    {
        if (e is null) return;
        // Firefox lists the .xpi file, Chromium the unpacked version folder.
        var args = File.Exists(e.Path) ? $"/select,\"{e.Path}\"" : $"\"{e.Path}\"";
        // Explorer is started through the shell. A launch failure is written to the log and not
        // shown in a dialog.
        try { Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true }); }
        catch (Exception ex) { Log("Could not open the extension folder: " + ex.Message); }
    }

    private void ExportExtInfo(BrowserExtensionItem? e)
    {
        if (e is null) return;
        // The suggested file name includes the extension ID and a timestamp, so repeated exports
        // do not overwrite each other by default.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export extension info",
            Filter = "Text file (*.txt)|*.txt",
            FileName = $"extension_{e.ExtensionId}_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            File.WriteAllText(dlg.FileName, ExtDetailsText(e));
            Log($"Exported extension '{e.Name}'.");
        }
        catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void TrustExtension(BrowserExtensionItem? e, bool toWhitelist)
    {
        if (e is null) return;
        // Trust lists key off a file hash: the .xpi for Firefox, the manifest for Chromium.
        var file = File.Exists(e.Path) ? e.Path : Path.Combine(e.Path, "manifest.json");
        string sha;
        // This blocks the calling thread until hashing finishes. Any exception, as well as a null
        // result, is turned into an empty hash.
        try { sha = _hash.ComputeSha256Async(file).GetAwaiter().GetResult() ?? ""; }
        catch { sha = ""; }
        if (string.IsNullOrEmpty(sha))
        {
            MessageBox.Show("The extension's files could not be read, so it cannot be added by hash.",
                toWhitelist ? "Add to Whitelist" : "Add to Blocklist", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The extension is wrapped as a process record so that it goes through the same trust-list
        // path as processes. The stored path is the file that was actually hashed.
        var rec = new ProcessRecord { Name = e.Name, Path = file, Sha256 = sha, Publisher = e.Publisher };
        if (toWhitelist) AddToWhitelist(rec); else AddToBlocklist(rec);
    }

    private void OpenBrowserExtensionsPage(BrowserExtensionItem? e)
    {
        if (e is null) return;
        // Chrome and Edge open on the page for this extension's ID. Any other browser falls to
        // Firefox's add-ons page, which takes no ID.
        var (exe, url) = e.Browser switch
        {
            BrowserKind.Chrome => ("chrome", "chrome://extensions/?id=" + e.ExtensionId),
            BrowserKind.Edge => ("msedge", "edge://extensions/?id=" + e.ExtensionId),
            _ => ("firefox", "about:addons"),
        };
        // UseShellExecute lets the shell find the browser from its short name. A failure is
        // logged.
        try { Process.Start(new ProcessStartInfo(exe, url) { UseShellExecute = true }); }
        catch (Exception ex) { Log($"Could not open {e.BrowserName}: " + ex.Message); }
    }
}
