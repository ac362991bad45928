/*
 * Runs two features of the main view model: a scan of file hashes against a local database, and a
 * view of DNS, hosts-file and proxy settings. RunHashScanAsync takes a delegate that yields (path,
 * PID, process) tuples. It runs HashScanCore.Scan on a worker thread, and totals come back through
 * a Progress callback while rows and log lines are marshalled to the dispatcher.
 * InitializeNetIntegrity must run first, because it creates the network commands and starts
 * LoadNetAsync. LoadNetAsync enumerates and classifies items off the UI thread, fills NetItems,
 * then raises the count properties. The per-row actions work on SelectedNetItem, and hosts edits
 * end by reloading the list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;

namespace SysSignInspectorPro.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // ---- Hash reputation  ----------

    private async Task RunHashScanAsync(string mode, string label,
        Func<CancellationToken, IEnumerable<(string Path, int Pid, string Process)>> source)
    {
        // Precondition: the database path in Settings must name an existing file. Otherwise the
        // method logs, warns and returns before any scan state is touched, so results and counters
        // from an earlier run stay on screen.
        var dbPath = Settings.HashDatabasePath;
        if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
        {
            HashRepLog_Add("Selected hash database not found. Please choose another database.");
            MessageBox.Show(
                "Selected hash database not found. Please choose another database.\n\n" +
                "Open Settings > Hash Databases to select one.",
                "No active database", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A new token source is made for each scan. The field is disposed and set to null once the
        // scan ends, whether it completed, was cancelled or failed.
        _hashScanCts = new CancellationTokenSource();
        var token = _hashScanCts.Token;
        var sw = Stopwatch.StartNew();
        HashActiveScanMode = mode;
        HashScanning = true;
        // Results and all four counters are reset before work starts, so the UI never mixes rows
        // from two scans.
        HashResults.Clear();
        HashesCheckedCount = KnownMaliciousCount = KnownSoftwareCount = NotFoundCount = 0;

        HashScanProgress = 0;
        // The bar stays indeterminate until the first progress report supplies Indeterminate and
        // Percent.
        HashScanIndeterminate = true;
        HashScanProgressText = "Preparing file list...";
        var dbName = Path.GetFileName(dbPath);
        HashRepLog_Add("Loading selected local hash database...");
        HashRepLog_Add($"Scanning {label}...");

        // Progress<T> is created here on the UI thread and captures its synchronization context.
        // Reports raised by the worker therefore run this lambda on the dispatcher, where setting
        // bound properties is allowed.
        var progress = new Progress<ScanUpdate>(p =>
        {
            HashesCheckedCount = p.Checked;
            KnownMaliciousCount = p.Malicious;
            KnownSoftwareCount = p.Software;
            NotFoundCount = p.NotFound;
            HashScanIndeterminate = p.Indeterminate;
            HashScanProgress = p.Percent;
            HashScanProgressText = p.StatusText;
        });

        // Only cancellation sets this flag. Any other exception is logged and then falls through
        // to the same summary, history and reset steps as a normal run.
        bool cancelled = false;
        try
        {
            // Task.Run gets the token too. If cancellation is requested before the delegate
            // starts, the await throws OperationCanceledException and the catch below records the
            // run as stopped.
            var result = await Task.Run(() =>
            {
                // One service instance for the whole scan: the hash database is
                // opened and published once, not re-queried per file.
                using var hashes = new HashReputationService().OpenLookup(dbPath)
                    ?? throw new InvalidOperationException("The selected hash database could not be opened or its schema is not recognized.");
                // The same token goes to the path source and to the scan, so both file enumeration
                // and hashing can stop early. Each matched row comes back through the callback
                // below.
                var scan = HashScanCore.Scan(source(token), dbName, hashes, progress, token, r =>
                {
                    // Invoke blocks the worker until each row is added, so results appear in scan
                    // order and the collection is only changed on the dispatcher thread. Rows past
                    // HashDisplayCap are counted but not shown.
                    App.Current?.Dispatcher.Invoke(() => { if (HashResults.Count < HashDisplayCap) HashResults.Add(r); });
                });
                // Builds an optional bracketed note. For example, 2 unreadable hash files and 1
                // skipped folder append " (2 hash file(s) failed or unreadable; 1 folder(s) not
                // scanned.)", and with nothing skipped the note is empty.
                var parts = new List<string>();
                if (scan.HashFilesSkipped > 0) parts.Add($"{scan.HashFilesSkipped} hash file(s) failed or unreadable");
                if (scan.SkippedFolders > 0) parts.Add($"{scan.SkippedFolders} folder(s) not scanned");
                if (scan.SecurityProductsExcluded > 0) parts.Add($"{scan.SecurityProductsExcluded} security product file(s) excluded from malicious findings");
                // The N0 format adds group separators, so 12345 prints as "12,345" under an
                // English culture.
                HashRepLog_Add($"Hashed {scan.ScannedFiles:N0} file(s), matched {scan.LocalHashHits:N0} local hash(es), {scan.KnownMaliciousCount} malicious." +
                    (parts.Count > 0 ? " (" + string.Join("; ", parts) + ".)" : ""));
                if (scan.SecurityProductsExcluded > 0)
                    HashRepLog_Add($"Security product files were not counted as malicious ({scan.SecurityProductsExcluded}).");
                return scan;
            }, token);
            // The final totals come from the scan result and overwrite whatever the last progress
            // report set. They are set here, after the await, because queued progress callbacks
            // run on the dispatcher before this continuation and would otherwise overwrite them.
            HashesCheckedCount = result.ScannedFiles;
            KnownMaliciousCount = result.KnownMaliciousCount;
            KnownSoftwareCount = result.KnownSoftwareCount;
            NotFoundCount = result.NotFoundCount;
        }
        catch (OperationCanceledException) { cancelled = true; }
        catch (Exception ex)
        {
            // This also covers the InvalidOperationException thrown when OpenLookup returns null
            // for an unreadable or unrecognised database.
            HashRepLog_Add("Scan error: " + ex.Message);
        }

        // After cancellation these properties still hold the last progress report, so the stopped
        // message shows the counts reached so far.
        HashRepLog_Add(cancelled
            ? $"Scan stopped by user. {HashesCheckedCount:N0} checked so far, {KnownMaliciousCount} malicious."
            : $"Scan completed. {HashesCheckedCount:N0} checked, {KnownMaliciousCount} malicious, {KnownSoftwareCount} known software, {NotFoundCount} not found.");
        // The safety warning is appended after every run that gets past the database check,
        // whether it was stopped or not.
        HashRepLog_Add(HashRepSafetyWarning);

        sw.Stop();
        // Stopped scans are still recorded, with "(stopped)" after the mode. The elapsed time
        // covers everything from preparing the file list to here.
        RecordHistory("Local Hash Reputation", cancelled ? $"{mode} scan (stopped)" : $"{mode} scan",
            HashesCheckedCount, KnownMaliciousCount,
            $"{KnownMaliciousCount} malicious · {KnownSoftwareCount} known software · {NotFoundCount} not found",
            sw.Elapsed.TotalSeconds);

        // Resets the scan UI state. This runs after every outcome because every exception is
        // caught above.
        HashScanning = false;
        HashActiveScanMode = "";
        HashScanIndeterminate = false;
        HashScanProgress = 0;
        HashScanProgressText = "";
        _hashScanCts?.Dispose();
        _hashScanCts = null;
        // Makes WPF re-query CanExecute at once, so commands that depend on HashScanning update
        // without waiting for user input.
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- Scan sources --------------------------------------------------

    // Known persistence / risky locations only.
    private static IEnumerable<string> CriticalRoots()
    {
        // Environment.GetFolderPath returns an empty string for a folder that does not exist on
        // this machine. EnumerateExecutables drops those empty entries.
        string Env(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
        return new[]
        {
            Env(Environment.SpecialFolder.ApplicationData),
            Env(Environment.SpecialFolder.LocalApplicationData),
            Path.GetTempPath(),
            Path.Combine(Env(Environment.SpecialFolder.UserProfile), "Downloads"),
            Env(Environment.SpecialFolder.Startup),
            Env(Environment.SpecialFolder.CommonStartup),
            Env(Environment.SpecialFolder.CommonApplicationData),
            Env(Environment.SpecialFolder.System),
            Path.Combine(Env(Environment.SpecialFolder.Windows), "SysWOW64"),
            Env(Environment.SpecialFolder.ProgramFiles),
            Env(Environment.SpecialFolder.ProgramFilesX86)
        };
    }

    // All fixed drives.
    private static IEnumerable<string> AllFixedDriveRoots()
    {
        // DriveType, IsReady and RootDirectory can throw for a drive that changes state during
        // enumeration. C# forbids yield return inside a try that has a catch, so the root is
        // captured first and yielded outside the try.
        foreach (var d in DriveInfo.GetDrives())
        {
            string? root = null;
            try { if (d.DriveType == DriveType.Fixed && d.IsReady) root = d.RootDirectory.FullName; }
            catch { root = null; }
            if (root != null) yield return root;
        }
    }

    // *.exe only, capped.
    private static IEnumerable<string> EnumerateExecutables(IEnumerable<string> roots, int cap,
        CancellationToken token)
    {
        // The count and the seen set cover all roots together, so the cap limits the total number
        // of files, not the number per root.
        int count = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty roots are removed, and roots that resolve to the same path in a different case are
        // collapsed, so no tree is walked twice from the same start.
        foreach (var root in roots.Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root)) continue;
            IEnumerable<string> files;
            try
            {
                // The enumeration is lazy. IgnoreInaccessible skips access-denied folders instead
                // of ending the walk, and skipping reparse points keeps junctions from leading
                // back into folders already walked.
                files = Directory.EnumerateFiles(root, "*.exe", new EnumerationOptions
                {
                    RecurseSubdirectories = true, IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint
                });
            }
            catch { continue; }
            foreach (var f in files)
            {
                // Cancellation and the cap are checked before each file. With a cap of 0 nothing
                // is yielded, and with a cap of 500 at most 500 distinct paths come out.
                if (token.IsCancellationRequested || count >= cap) yield break;
                // Overlapping roots can produce the same path twice, for example a folder that
                // sits under another listed folder. The duplicate is dropped and does not count
                // toward the cap.
                if (!seen.Add(f)) continue;
                yield return f;
                count++;
            }
        }
    }

    // ---- Per-row actions -----------------------------------------------

    private void OpenVtManual(HashReputationResult? row)
    {
        // Only open a per-file report from a genuine SHA256; otherwise open the search page.
        string url = row != null && row.Sha256.Length == 64
            ? $"https://www.virustotal.com/gui/file/{row.Sha256}"
            : "https://www.virustotal.com/gui/home/search";
        // UseShellExecute must be true for a URL to open in the default browser. Without it,
        // Process.Start treats the URL as an executable name and fails.
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // The log message repeats the same 64-character test, so it names the page that was
            // actually opened.
            HashRepLog_Add(row != null && row.Sha256.Length == 64
                ? $"Opened VirusTotal for {row.ProcessName} (manual)."
                : "Opened VirusTotal search (manual).");
        }
        catch (Exception ex) { HashRepLog_Add("Could not open VirusTotal: " + ex.Message); }
    }

    /// <summary>
    /// Exports the rows in HashResults, which holds at most HashDisplayCap entries. Matches counted
    /// beyond the cap are not in the file.
    /// </summary>
    private void ExportHashResults()
    {
        // Returns silently when there is nothing to export, without opening a dialog.
        if (HashResults.Count == 0) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export hash reputation results",
            Filter = "CSV file (*.csv)|*.csv",
            FileName = $"hash_reputation_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            using var w = new StreamWriter(dlg.FileName);
            // The column order in this header must match the field order in the line written for
            // each row below.
            w.WriteLine("Process,PID,Path,SHA256,Database,Source,MalwareFamily,LastUpdated,Verdict");
            foreach (var r in HashResults)
                w.WriteLine($"{Csv(r.ProcessName)},{r.Pid},{Csv(r.Path)},{r.Sha256},{Csv(r.DatabaseName)},{Csv(r.Source)},{Csv(r.MalwareFamily)},{Csv(r.LastUpdated)},{Csv(r.VerdictDisplay)}");
            HashRepLog_Add($"Exported {HashResults.Count} result(s) to {dlg.FileName}");
            MessageBox.Show("Results exported.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string Csv(string s)
    {
        // Fields with a comma, quote or line break are wrapped in quotes and inner quotes doubled,
        // e.g. a"b becomes "a""b".
        return s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    // HashRepLog mutations can originate from a background/progress callback;
    // the UI collection is dispatcher-owned, so marshal defensively.
    private void HashRepLog_Add(string message)
    {
        // The timestamp is taken before marshalling, so it shows when the event happened, not when
        // the dispatcher got to it.
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // On the UI thread the line is added directly. From any other thread, Invoke blocks the
        // caller until the line is added, which keeps log lines in call order. When App.Current is
        // null, the message is dropped.
        if (App.Current?.Dispatcher.CheckAccess() == true) HashRepLog.Add(line);
        else App.Current?.Dispatcher.Invoke(() => HashRepLog.Add(line));
    }
    // ---- DNS / HOSTS / PROXY (network integrity) -------------------------

    public NetworkIntegrityItem? SelectedNetItem
    {
        get => _selectedNetItem;
        set => Set(ref _selectedNetItem, value);
    }

    public string NetSummary
    {
        get => _netSummary;
        set => Set(ref _netSummary, value);
    }

    public bool NetLoading
    {
        get => _netLoading;
        set => Set(ref _netLoading, value);
    }

    /// <summary>
    /// These counts are recomputed by scanning NetItems on every read and raise no change notice of
    /// their own. RaiseNetCounts must be called whenever NetItems changes.
    /// </summary>
    public int NetTotal => NetItems.Count;
    public int NetHostsEntries => NetItems.Count(i => i.Kind == NetItemKind.Hosts);
    public int NetDnsServers => NetItems.Count(i => i.Kind == NetItemKind.Dns);
    public int NetProxyIssues => NetItems.Count(i => i.Kind == NetItemKind.Proxy);
    public int NetSuspicious => NetItems.Count(i => i.Risk == NetRisk.Suspicious);
    public int NetHighRisk => NetItems.Count(i => i.Risk == NetRisk.High);

    /// <summary>
    /// These are declared with null! and get real instances in InitializeNetIntegrity, which must
    /// run before any binding invokes them.
    /// </summary>
    public ICommand RefreshNetCommand { get; private set; } = null!;
    public ICommand ViewNetDetailsCommand { get; private set; } = null!;
    public ICommand OpenHostsFileCommand { get; private set; } = null!;
    public ICommand OpenNetFileLocationCommand { get; private set; } = null!;
    public ICommand CopyNetDomainCommand { get; private set; } = null!;
    public ICommand CopyNetValueCommand { get; private set; } = null!;
    public ICommand CopyNetLocationCommand { get; private set; } = null!;
    public ICommand ExportNetItemCommand { get; private set; } = null!;
    public ICommand WhitelistNetCommand { get; private set; } = null!;
    public ICommand BlocklistNetCommand { get; private set; } = null!;
    public ICommand RestoreHostsEntryCommand { get; private set; } = null!;
    public ICommand RemoveHostsEntryCommand { get; private set; } = null!;
    public ICommand FlushDnsCommand { get; private set; } = null!;
    public ICommand OpenDnsSettingsCommand { get; private set; } = null!;
    public ICommand OpenProxySettingsCommand { get; private set; } = null!;

    private void InitializeNetIntegrity()
    {
        // This is the only network command with a CanExecute check, so a refresh cannot start
        // while a load is in progress. It passes record: true, so only manual refreshes add a
        // history entry.
        RefreshNetCommand = new RelayCommand(_ => _ = LoadNetAsync(true), _ => !NetLoading);
        ViewNetDetailsCommand = new RelayCommand(_ => ViewNetDetails(SelectedNetItem));
        OpenHostsFileCommand = new RelayCommand(_ => OpenHostsFile());
        OpenNetFileLocationCommand = new RelayCommand(_ => OpenNetFileLocation(SelectedNetItem));
        // With no selection, these commands pass null to CopyToClipboard.
        CopyNetDomainCommand = new RelayCommand(_ => CopyToClipboard(SelectedNetItem?.DomainSetting, "domain / setting"));
        CopyNetValueCommand = new RelayCommand(_ => CopyToClipboard(SelectedNetItem?.ValueTarget, "value / target"));
        CopyNetLocationCommand = new RelayCommand(_ => CopyToClipboard(SelectedNetItem?.Location, "location"));
        ExportNetItemCommand = new RelayCommand(_ => ExportNetItem(SelectedNetItem));
        WhitelistNetCommand = new RelayCommand(_ => NetTrustNotApplicable(true));
        BlocklistNetCommand = new RelayCommand(_ => NetTrustNotApplicable(false));
        // Restore comments the line out and Remove deletes it. Both go through EditHosts and
        // differ only in this flag.
        RestoreHostsEntryCommand = new RelayCommand(_ => EditHosts(SelectedNetItem, commentOut: true));
        RemoveHostsEntryCommand = new RelayCommand(_ => EditHosts(SelectedNetItem, commentOut: false));
        FlushDnsCommand = new RelayCommand(_ => FlushDns());
        OpenDnsSettingsCommand = new RelayCommand(_ => OpenSettings("ncpa.cpl", "DNS / network adapter settings"));
        OpenProxySettingsCommand = new RelayCommand(_ => OpenSettings("ms-settings:network-proxy", "proxy settings"));

        // The first load runs without awaiting and is not recorded in history.
        _ = LoadNetAsync();
    }

    private async Task LoadNetAsync(bool record = false)
    {
        // NetLoading disables the refresh command once WPF re-queries CanExecute. The
        // InvalidateRequerySuggested call at the end of this method enables it again.
        NetLoading = true;
        var sw = Stopwatch.StartNew();
        // The list is cleared before the await, so the grid shows empty while the enumeration
        // runs.
        NetItems.Clear();
        List<NetworkIntegrityItem> items;
        try
        {
            items = await Task.Run(() =>
            {
                // Items are enumerated and their Risk and RiskReason are set on the worker, before
                // any item reaches the bound collection, so these writes never touch UI-owned
                // objects.
                var list = _netIntegrity.Enumerate();
                // Classify off the UI thread.
                foreach (var it in list)
                {
                    var classification = ClassifyNetRisk(it);
                    it.Risk = classification.Risk;
                    it.RiskReason = classification.Reason;
                }
                return list;
            });
        }
        catch (Exception ex) { Log("Could not scan network integrity: " + ex.Message); items = new(); }

        // The continuation after the await resumes on the UI thread, so filling the observable
        // collection here is allowed.
        foreach (var it in items) NetItems.Add(it);
        RaiseNetCounts();
        // Only Suspicious and High items count as findings; Medium does not. For example, 2
        // suspicious, 3 medium and 1 high give 3 findings.
        var findings = NetSuspicious + NetHighRisk;
        NetSummary = $"{NetTotal} network integrity item(s) - {NetSuspicious} suspicious, {NetHighRisk} high risk.";
        NetLoading = false;
        sw.Stop();
        if (record) RecordHistory("DNS & Hosts Monitor", "Scan", NetTotal, findings,
            $"{NetHostsEntries} hosts · {NetDnsServers} DNS · {NetSuspicious} suspicious · {NetHighRisk} high risk",
            sw.Elapsed.TotalSeconds);
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseNetCounts()
    {
        // Raises a change notice for each computed count, so every bound label re-reads its value
        // from NetItems.
        foreach (var p in new[] { nameof(NetTotal), nameof(NetHostsEntries), nameof(NetDnsServers), nameof(NetProxyIssues), nameof(NetSuspicious), nameof(NetHighRisk) })
            OnPropertyChanged(p);
    }

    /// <summary>Risk classification: known-good stays Low, but redirects of
    /// login/banking/security domains, or DNS/proxy pointed at external IPs, are
    /// flagged - with a plain reason.</summary>
    private static (NetRisk Risk, string Reason) ClassifyNetRisk(NetworkIntegrityItem it)
    {
        switch (it.Kind)
        {
            case NetItemKind.Hosts:
            {
                var domain = it.DomainSetting.ToLowerInvariant();
                var target = it.ValueTarget;
                bool local = target is "127.0.0.1" or "0.0.0.0" or "::1";
                // Placed before the critical and security checks, so any name ending in
                // "localhost", such as "a.localhost", is always Low whatever it points to.
                if (domain == "localhost" || domain.EndsWith("localhost"))
                    return (NetRisk.Low, "Standard localhost mapping.");
                // The critical check comes before the security check, so a domain on both lists is
                // High, not Suspicious.
                if (NetworkIntegrityService.IsCriticalDomain(domain))
                    return (NetRisk.High, "Redirects a critical domain (Windows Update / Microsoft / bank / PayPal).");
                if (NetworkIntegrityService.IsSecurityDomain(domain))
                    return (NetRisk.Suspicious, "Redirects a security/antivirus domain - common malware tactic.");
                if (!local)
                    return (NetRisk.Suspicious, "Redirects a domain to an external IP (possible hijack).");
                return (NetRisk.Low, "Local block of a non-sensitive domain (common for ad-blocking).");
            }
            case NetItemKind.Dns:
            {
                var target = it.ValueTarget;
                // A private address or a recognised resolver is Low. Any other value, including
                // text that is not an address, falls through to Suspicious.
                if (NetworkIntegrityService.IsPrivateIp(target) || NetworkIntegrityService.IsKnownGoodDns(target))
                    return (NetRisk.Low, "Router/local or well-known public DNS resolver.");
                return (NetRisk.Suspicious, "DNS server is an unrecognized public IP - verify it is intentional.");
            }
            case NetItemKind.Proxy:
            {
                var target = it.ValueTarget.Split(':')[0].Replace("http=", "").Trim();
                return NetworkIntegrityService.IsPrivateIp(target)
                    ? (NetRisk.Medium, "A manual proxy is configured (local). Confirm it is intentional.")
                    : (NetRisk.High, "A manual proxy routes traffic through an external server.");
            }
            // Cache entries are Medium whatever address they resolved to. This check does not
            // inspect the address.
            case NetItemKind.Cache:
                return (NetRisk.Medium, "Sensitive domain present in the DNS cache - verify the resolved IP.");
            // Every other kind falls here. The rating depends only on whether the value contains
            // "Custom", in any case.
            default:
                return it.ValueTarget.Contains("Custom", StringComparison.OrdinalIgnoreCase)
                    ? (NetRisk.Medium, "Browser Secure DNS uses a custom/unknown provider.")
                    : (NetRisk.Low, "Browser Secure DNS uses a recognized provider.");
        }
    }

    private void ViewNetDetails(NetworkIntegrityItem? it)
    {
        if (it == null) return;
        // Only hosts entries carry the raw line. For any other item this part of the message is
        // left empty.
        var hosts = it.HostsLine != null ? $"\n\nHosts line:\n{it.HostsLine}" : "";
        MessageBox.Show(
            $"Source: {it.Source}\nType: {it.EntryType}\nDomain / Setting: {it.DomainSetting}\n" +
            $"Value / Target: {it.ValueTarget}\nLocation: {it.Location}\nStatus: {it.Status}\n" +
            $"Risk: {it.RiskDisplay}  ({it.RiskReason}){hosts}",
            "Network integrity - " + it.DomainSetting, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenHostsFile()
    {
        // The path is quoted so that a hosts path containing spaces still reaches Notepad as one
        // argument.
        try { Process.Start(new ProcessStartInfo("notepad.exe", $"\"{NetworkIntegrityService.HostsPath}\"") { UseShellExecute = true }); }
        catch (Exception ex) { Log("Could not open hosts file: " + ex.Message); }
    }

    private void OpenNetFileLocation(NetworkIntegrityItem? it)
    {
        // Falls back to the system hosts path when there is no selection or the item has no path
        // of its own. Explorer's /select opens the folder with the file highlighted, and nothing
        // opens if the file is missing.
        var path = it?.HostsPath ?? NetworkIntegrityService.HostsPath;
        try
        {
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Log("Could not open location: " + ex.Message); }
    }

    private void ExportNetItem(NetworkIntegrityItem? it)
    {
        if (it == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export network integrity item",
            Filter = "JSON file (*.json)|*.json",
            FileName = $"netitem_{it.Source.Replace(' ', '_')}_{DateTime.Now:yyyyMMdd_HHmmss}.json"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The anonymous type's property names become the JSON keys, and these eight fields are
            // the only ones exported.
            var obj = new { it.Source, it.EntryType, it.DomainSetting, it.ValueTarget, it.Location, it.Status, it.RiskDisplay, it.RiskReason };
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
            Log($"Exported network item '{it.DomainSetting}'.");
            MessageBox.Show("Item exported.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// The flag only picks the dialog title. Neither command changes any list.
    /// </summary>
    private void NetTrustNotApplicable(bool whitelist)
    {
        MessageBox.Show(
            "Whitelist and Blocklist work on files by SHA256 hash. A DNS/hosts/proxy entry is not a file, so it " +
            "cannot be added there. Use Remove / Restore for hosts entries instead.",
            whitelist ? "Add to Whitelist" : "Add to Blocklist", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void EditHosts(NetworkIntegrityItem? it, bool commentOut)
    {
        // The steps run in this order: type check, confirmation, a second confirmation for
        // removal, elevation, backup, edit, then reload. Each check can stop the action before the
        // file is touched.
        if (it == null) return;
        // Only ever acts on a line read from the hosts file.
        if (it.Kind != NetItemKind.Hosts || it.HostsLine == null)
        {
            MessageBox.Show("This action only applies to hosts file entries.", "Hosts entry", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var verb = commentOut ? "Restore default (disable redirect)" : "Remove";
        if (!Views.ConfirmDialog.Ask(commentOut ? "Restore hosts entry" : "Remove hosts entry",
            $"{verb} this hosts entry?\n\n{it.HostsLine}\n\nA timestamped backup of the hosts file is created first. " +
            (commentOut ? "The line will be commented out so the redirect stops." : "The line will be deleted from the hosts file."),
            commentOut ? "Restore" : "Remove"))
            return;
        // A permanent removal gets a second, explicit confirmation. Disabling is recoverable.
        if (!commentOut)
        {
            var again = MessageBox.Show($"Confirm permanent removal of this hosts line. Continue?",
                "Confirm removal", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (again != MessageBoxResult.Yes) return;
        }
        // When EnsureElevated returns false, the method stops here, before any backup is made or
        // the file is changed.
        if (!EnsureElevated("Editing the Windows hosts file")) return;

        // A null backup does not stop the edit. It only leaves the backup path out of the log and
        // the message.
        var backup = _netIntegrity.BackupHosts();
        if (backup != null) Log("Hosts file backup saved: " + backup);

        // The line to change is identified by its original text as read from the file.
        var (ok, msg) = _netIntegrity.EditHostsLine(it.HostsLine, commentOut);
        if (ok)
        {
            Log($"Hosts entry '{it.DomainSetting}' {(commentOut ? "disabled" : "removed")}.{(backup != null ? " Backup: " + backup : "")}");
            MessageBox.Show(msg + (backup != null ? "\n\nBackup: " + backup : ""), "Hosts entry", MessageBoxButton.OK, MessageBoxImage.Information);
            // Reloads the list so the change shows, without adding a history entry.
            _ = LoadNetAsync();
        }
        else
        {
            Log("Could not edit hosts entry: " + msg);
            // When not elevated and the message contains "denied", the elevation prompt is shown
            // instead of the raw error.
            if (!IsElevatedMode && msg.Contains("denied", StringComparison.OrdinalIgnoreCase))
                EnsureElevated("Editing the Windows hosts file");
            else
                MessageBox.Show(msg, "Hosts entry", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void FlushDns()
    {
        // Declining the confirmation returns without flushing.
        if (!Views.ConfirmDialog.Ask("Flush DNS cache",
            "Flush the Windows DNS resolver cache? This clears cached domain lookups (safe and recommended after cleanup).", "Flush")) return;
        var (ok, msg) = _netIntegrity.FlushDnsCache();
        Log(ok ? "DNS cache flushed." : "Flush DNS failed: " + msg);
        // The service message is shown whether the flush worked or not; only the icon changes with
        // the result.
        MessageBox.Show(msg, "Flush DNS", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void OpenSettings(string target, string what)
    {
        // Both targets, a Control Panel applet name and a settings URI, need shell execution to
        // open.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); Log("Opened " + what + "."); }
        catch (Exception ex) { Log("Could not open " + what + ": " + ex.Message); }
    }

    public string SelectedUsageWindow
    {
        get => _selectedUsageWindow;
        set
        {
            // UpdateUsageColumns runs only when Set returns true for the new value.
            if (Set(ref _selectedUsageWindow, value))
                UpdateUsageColumns();
        }
    }

    /// <summary>
    /// Any text other than the two listed, including null, maps to Day.
    /// </summary>
    private NetworkUsageTracker.Window CurrentWindow => SelectedUsageWindow switch
    {
        "Last 1 hour" => NetworkUsageTracker.Window.Hour,
        "Last 7 days" => NetworkUsageTracker.Window.Week,
        _ => NetworkUsageTracker.Window.Day
    };

    public ICollectionView ConnectionsView { get; private set; } = null!;
}
