/*
 * Backs the network-connection rows, real-time protection and the remote-access audit tabs of the
 * main view model. For a connection it opens a VirusTotal page, copies a details block or
 * reverse-resolves a hostname, and it does these only for public IPv4 remotes. Real-time
 * protection snapshots running processes as a baseline, then a 4-second dispatcher timer runs
 * detection on a worker thread; the UI thread asks the user what to do with each finding. The
 * detection pass and the tick share the per-session key sets, the trust-list indexes and the
 * counters. The audit part exposes a tab-filtered view over AuditItems, computed counts and
 * commands that act on SelectedAudit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using SysSignInspectorPro.Views;

namespace SysSignInspectorPro.ViewModels;

public sealed partial class MainViewModel
{
    // ====================================================
    // Network Connections
    // ====================================================

    // -- virus-total page / copy / hostname -----------------------------

    /// <summary>Opens the VirusTotal page for the connection's remote endpoint.
    /// Prefers the hostname when it is a real name; otherwise uses the raw IP.</summary>
    private void CheckConnectionVirusTotal(NetworkConnection? c)
    {
        // A null row, such as a command run with nothing selected, does nothing.
        if (c is null) return;

        // Private/loopback/unroutable remotes have no meaningful public reputation.
        if (!IsBlockableRemote(c.RemoteAddress))
        {
            // Private, loopback and unparsable remotes stop here with an information box, so no
            // URL is built for them.
            MessageBox.Show("This connection has no public remote address to check (it is a local/listening/private endpoint).",
                "Check on VirusTotal", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Prefer the hostname, fall back to the literal IP.
        var target = !string.IsNullOrEmpty(c.Hostname) && c.Hostname != "-" &&
                     !c.Hostname.Equals(c.RemoteAddress, StringComparison.OrdinalIgnoreCase) &&
                     c.Hostname.Any(char.IsLetter)
            ? $"https://www.virustotal.com/gui/domain/{c.Hostname}"
            : $"https://www.virustotal.com/gui/ip-address/{c.RemoteAddress}";
        try
        {
            // UseShellExecute hands the URL to the default browser; any failure is caught below
            // and only logged.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            // The logged name is recovered from which URL form was chosen, so it matches the page
            // that was opened.
            Log($"Opened VirusTotal for remote {(target.Contains("/domain/") ? c.Hostname : c.RemoteAddress)}.");
        }
        catch (Exception ex) { Log("Could not open browser: " + ex.Message); }
    }

    /// <summary>Copies a condensed details block for the row to the clipboard.</summary>
    private void CopyConnectionDetails(NetworkConnection? c)
    {
        if (c is null) return;
        // Lines are joined with "\n", and a null Path is shown as "-"; other values are formatted
        // as they stand.
        var text =
            $"Process: {c.ProcessName} (PID {c.Pid})\n" +
            $"Publisher: {c.Publisher}\n" +
            $"Path: {c.Path ?? "-"}\n" +
            $"Local: {c.LocalEndpoint}\n" +
            $"Remote: {c.RemoteEndpoint}:{c.RemotePort}\n" +
            $"Protocol: {c.Protocol}\n" +
            $"State: {c.State}\n" +
            $"Direction: {c.DirectionDisplay}\n" +
            $"Signature: {c.SignatureDisplay}\n" +
            $"Reputation: {c.ReputationDisplay}\n" +
            $"Status: {c.StatusDisplay}\n" +
            $"Hostname: {c.Hostname}";
        // Clipboard access can throw, for example when the clipboard is in use, so errors are
        // logged rather than raised.
        try { Clipboard.SetText(text); Log($"Connection details for {c.ProcessName} copied."); }
        catch (Exception ex) { Log("Clipboard error: " + ex.Message); }
    }

    /// <summary>True for endpoints that are actually blockable/checkable: a
    /// concrete, non-empty IPv4 address that is publicly routable (not loopback,
    /// link-local, an RFC1918 private range, multicast or reserved).</summary>
    private static bool IsBlockableRemote(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip) || ip == "0.0.0.0") return false;
        if (!IPAddress.TryParse(ip, out var addr)) return false;
        var b = addr.GetAddressBytes();
        // IPv6 addresses parse to 16 bytes and are always rejected here.
        if (b.Length != 4) return false; // only IPv4
        if (b[0] == 127) return false;                                   // loopback
        if (b[0] == 10) return false;                                    // RFC1918 10/8
        if (b[0] == 192 && b[1] == 168) return false;                    // RFC1918 192.168/16
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;       // RFC1918 172.16/12
        if (b[0] == 169 && b[1] == 254) return false;                    // link-local
        // Any first byte of 224 or more fails, which covers the multicast range and everything
        // above it, including 255.255.255.255.
        if (b[0] >= 224) return false;                                   // multicast/reserved
        return true;
    }

    /// <summary>Reverse-resolves the connection's hostname; "-" when it cannot be resolved.</summary>
    private async Task ResolveHostnameAsync(NetworkConnection? c)
    {
        // Only addresses that pass IsBlockableRemote are looked up, so private and local rows keep
        // their current Hostname.
        if (c is null || !IsBlockableRemote(c.RemoteAddress)) return;
        try
        {
            var entry = await Dns.GetHostEntryAsync(c.RemoteAddress);
            // The result is written straight to the connection object; a failed lookup stores "-",
            // which CheckConnectionVirusTotal then treats as having no hostname.
            c.Hostname = entry.HostName;
        }
        catch { c.Hostname = "-"; }
    }
    // ====================================================
    // Real-time Protection
    // --------------------
    // Polled new-process detection: a 4-second process snapshot diff against a
    // baseline. Suspicious finds are recorded in history and the user is asked
    // to blocklist, whitelist or ignore them.
    // ====================================================

    /// <summary>Two-state: "Activate Protection" vs "Stop Protection".</summary>
    public bool IsRealtimeActive
    {
        get => _isRealtimeActive;
        private set
        {
            // Set returns true only on a real change, and only then are the dependent read-only
            // properties notified.
            if (Set(ref _isRealtimeActive, value))
            {
                OnPropertyChanged(nameof(IsRealtimeInactive));
                OnPropertyChanged(nameof(RealtimeToggleText));
                OnPropertyChanged(nameof(RealtimeStateText));
            }
        }
    }
    public bool IsRealtimeInactive => !IsRealtimeActive;
    public string RealtimeToggleText => IsRealtimeActive ? "Stop Protection" : "Activate Protection";
    public string RealtimeStateText => IsRealtimeActive ? "PROTECTION ACTIVE" : "Protection inactive";
    public string BaselineInfo { get => _baselineInfo; set => Set(ref _baselineInfo, value); }

    /// <summary>
    /// These three flags choose which signature outcomes DetectNewSuspicious reports; they are read
    /// on the worker thread during each pass.
    /// </summary>
    public bool RtWatchUnsigned { get => _rtWatchUnsigned; set => Set(ref _rtWatchUnsigned, value); }
    public bool RtWatchInvalid  { get => _rtWatchInvalid;  set => Set(ref _rtWatchInvalid, value); }
    public bool RtWatchCouldNotVerify { get => _rtWatchCouldNotVerify; set => Set(ref _rtWatchCouldNotVerify, value); }
    /// <summary>
    /// The two block options are applied only when the user picks Blocklist for a process not
    /// already on the blocklist.
    /// </summary>
    public bool RtAlsoBlockExecution { get => _rtAlsoBlockExecution; set => Set(ref _rtAlsoBlockExecution, value); }
    public bool RtAlsoBlockHash { get => _rtAlsoBlockHash; set => Set(ref _rtAlsoBlockHash, value); }
    /// <summary>
    /// RtNewSeen is raised from DetectNewSuspicious on the worker thread; RtSuspicious and
    /// RtBlocked are raised in the tick on the UI thread.
    /// </summary>
    public int  RtNewSeen    { get => _rtNewSeen;    set => Set(ref _rtNewSeen, value); }
    public int  RtSuspicious { get => _rtSuspicious; set => Set(ref _rtSuspicious, value); }
    public int  RtBlocked    { get => _rtBlocked;    set => Set(ref _rtBlocked, value); }

    /// <summary>
    /// Null until InitializeRealtime assigns it.
    /// </summary>
    public ICommand ToggleRealtimeCommand { get; private set; } = null!;

    private void InitializeRealtime()
    {
        ToggleRealtimeCommand = new RelayCommand(_ => ToggleRealtime());
    }

    private void ToggleRealtime()
    {
        if (IsRealtimeActive) StopRealtime();
        else StartRealtime();
    }

    /// <summary>
    /// Builds the baseline first, then publishes it and the counters, then starts the timer, so the
    /// first tick always has a baseline to diff against.
    /// </summary>
    private void StartRealtime()
    {
        // All per-session sets start empty so keys handled in an earlier session are checked again
        // against the fresh baseline. They are new sets, not cleared ones, because a detection pass
        // of the last session may still run on the worker and use the old ones.
        _rtHandled = new(StringComparer.OrdinalIgnoreCase);
        _rtSeenOnce = new(StringComparer.OrdinalIgnoreCase);
        _rtPending = new(StringComparer.OrdinalIgnoreCase);
        var baseline = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var count = 0;
        try
        {
            foreach (var r in _collector.Collect(true))
            {
                // Every process in the snapshot, signed or not, is trusted for this session.
                baseline.Add(KeyOf(r));
                count++;
            }
        }
        catch (Exception ex) { RtLog("Snapshot error: " + ex.Message); }
        // A snapshot error leaves whatever was added before the failure as the baseline, and
        // protection is still activated with that count.
        _rtBaseline = baseline;

        RtNewSeen = RtSuspicious = RtBlocked = 0;
        IsRealtimeActive = true;
        BaselineInfo = $"Snapshot taken at {DateTime.Now:HH:mm:ss} - {count} process(es) trusted as baseline.";
        RtLog($"Protection ACTIVATED. Baseline: {count} process(es). Watching for new Unsigned / Invalid / Could-Not-Verify processes.");
        Log("Real-time protection activated.");

        // A DispatcherTimer ticks on the UI thread; overlapping ticks are prevented by the
        // _rtScanning flag in RealtimeTickAsync, not by the timer.
        _rtTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _rtTimer.Tick += async (_, _) => await RealtimeTickAsync();
        _rtTimer.Start();
    }

    /// <summary>
    /// The per-session sets are left as they are; StartRealtime replaces them on the next
    /// activation.
    /// </summary>
    private void StopRealtime()
    {
        _rtTimer?.Stop();
        _rtTimer = null;
        IsRealtimeActive = false;
        BaselineInfo = "No snapshot taken yet.";
        RtLog("Protection STOPPED.");
        Log("Real-time protection stopped.");
    }

    /// <summary>
    /// The key pairs PID and path, e.g. PID 4120 at C:\x\a.exe gives "4120|C:\x\a.exe"; a missing
    /// path gives "4120|", and that key stays in use even after a fallback path is found.
    /// </summary>
    private static string KeyOf(ProcessRecord r) => $"{r.Pid}|{r.Path}";

    // -- monitor tick ---------------------------------------------------

    private async Task RealtimeTickAsync()
    {
        // While a tick is still awaiting detection, hashing or the dialog, later ticks return at
        // once, so each finding is asked about one at a time.
        if (_rtScanning || !IsRealtimeActive) return;
        _rtScanning = true;
        try
        {
            // Detection runs on a worker thread; after the await the loop continues on the UI
            // thread that raised the tick.
            var findings = await Task.Run(DetectNewSuspicious);
            foreach (var rec in findings)
            {
                // Stopping protection while the dialog is open ends the loop at the next finding;
                // the remaining ones are not asked about.
                if (!IsRealtimeActive) break;
                RtSuspicious++;
                RtLog($"Suspicious: {rec.Name} (PID {rec.Pid}) - {rec.SignatureDisplay} - {rec.PathDisplay}");
                RecordHistory("Real-time Protection", "Live detection", 1, 1,
                    $"{rec.Name} (PID {rec.Pid}) · {rec.SignatureDisplay} · {rec.PathDisplay}", 0);

                // Hash first (SHA-256) so the trust-list lookups are exact-hash hits.
                if (string.IsNullOrEmpty(rec.Sha256) && rec.HasPath)
                    rec.Sha256 = await _hash.ComputeSha256Async(rec.Path) ?? "";

                // By now Sha256 is non-null, because a null hash result is turned into an empty
                // string.
                var action = SuspiciousProcessDialog.Ask(
                    $"A new process started that could not be trusted:\n\n" +
                    $"Process: {rec.Name}\nPID: {rec.Pid}\nPath: {rec.PathDisplay}\n" +
                    $"Signature: {rec.SignatureDisplay}\nLocation: {rec.LocationDisplay}\n\n" +
                    "Blocklist it, trust it (whitelist), check it on VirusTotal, or ignore?",
                    rec.Sha256, rec.Path ?? "");

                // Only Blocklist and Whitelist change state; every other answer, including Ignore,
                // is just logged.
                switch (action)
                {
                    case SuspiciousAction.Blocklist:
                        // Duplicates are detected by SHA-256, so the same file at a different path
                        // or PID is not added twice.
                        if (_blByHash.ContainsKey(rec.Sha256)) { RtLog($"{rec.Name} is already in the blocklist."); }
                        else
                        {
                            // The entry is created, the counter raised and the lists saved before
                            // the optional execution blocks, so the blocklist entry persists even
                            // if those blocks fail.
                            var entry = CreateBlocklistEntry(rec);
                            entry.Reason = "Detected by Real-time Protection";
                            RtBlocked++;
                            RtLog($"Added to blocklist: {rec.Name}.");
                            SaveTrustLists();
                            if (RtAlsoBlockExecution) await BlockExecutionAsync(entry);
                            if (RtAlsoBlockHash) await BlockExecutionHashAsync(entry);
                        }
                        break;

                    case SuspiciousAction.Whitelist:
                        // Never trust an empty/null hash - an empty entry would
                        // coincidentally match every file with no SHA-256.
                        if (string.IsNullOrEmpty(rec.Sha256)) { RtLog($"Cannot whitelist {rec.Name}: its file hash is unavailable (path could not be read). Left running."); }
                        else if (_wlByHash.ContainsKey(rec.Sha256)) { RtLog($"{rec.Name} is already in the whitelist."); }
                        else
                        {
                            // The second argument is true whenever the signature is anything other
                            // than Valid.
                            AddWhitelistEntryFor(rec, rec.Signature != SignatureStatus.Valid);
                            // The index is rebuilt before saving so that _wlByHash, which
                            // DetectNewSuspicious checks, already contains the new hash on the
                            // next pass.
                            RebuildTrustIndex();
                            SaveTrustLists();
                            RaiseTrustStats();
                            RtLog($"Whitelisted: {rec.Name} - it won't be flagged again.");
                        }
                        break;

                    default:
                        RtLog($"Ignored: {rec.Name} (left running, not blocklisted).");
                        break;
                }
            }
        }
        catch (Exception ex) { RtLog("Monitor error: " + ex.Message); }
        finally { _rtScanning = false; }
    }

    /// <summary>Takes one running-process snapshot and returns processes that are
    /// new since the baseline/last check AND match the active watch filter. Runs
    /// on a worker thread.</summary>
    private List<ProcessRecord> DetectNewSuspicious()
    {
        // If collecting the snapshot throws, an empty list is returned and the tick does nothing.
        var hits = new List<ProcessRecord>();
        IReadOnlyList<ProcessRecord> all;
        try { all = _collector.Collect(true); }
        catch { return hits; }

        foreach (var r in all)
        {
            var key = KeyOf(r);
            // Baseline and handled keys are skipped; a key is handled once its outcome is decided,
            // so it is never re-evaluated in the same session.
            if (_rtBaseline.Contains(key) || _rtHandled.Contains(key)) continue;
            // HashSet.Add returns false for a key seen before, so a process that is retried over
            // several ticks is counted once.
            if (_rtSeenOnce.Add(key)) RtNewSeen++; // first sighting this session

            // Processes whose path was not collected are resolved through the
            // native image-path lookup so they are monitored rather than
            // skipped. A process with no resolvable path that has already
            // exited is handled for good.
            if (!r.HasPath)
            {
                // The fallback lookup runs only for records with no path.
                var fallback = NativeMethods.GetProcessImagePath(r.Pid);
                if (string.IsNullOrEmpty(fallback))
                {
                    // A process with no path that has already exited is marked handled and never
                    // alerts.
                    if (!IsProcessAlive(r.Pid)) { _rtHandled.Add(key); continue; }
                    if (!RtWatchCouldNotVerify)
                    {
                        _rtHandled.Add(key); // running but unreadable: do not alert
                        RtLog($"{r.Name} (PID {r.Pid}) is running but its file cannot be read. 'Could Not Verify' watch is off, so no alert.");
                        continue;
                    }
                    // Marked handled before being returned, so an unreadable running process
                    // alerts at most once per session.
                    _rtHandled.Add(key);
                    r.Signature = SignatureStatus.Unknown;
                    r.SignatureDetail = "Process is running but its image file cannot be read, so it cannot be verified.";
                    hits.Add(r);
                    continue;
                }
                // The resolved path is used for classification, signing and hashing, but the key
                // computed above is not changed.
                r.Path = fallback;
            }

            r.Location = _location.Classify(r.Path);
            // Signature checking and hashing run synchronously here; blocking on the hash task is
            // acceptable because this method runs on a worker thread.
            var sig = _signature.VerifyIncludingCatalog(r.Path!);
            r.Signature = sig.Status;
            r.Publisher = sig.Publisher;
            r.SignatureDetail = sig.Detail;
            r.Sha256 = _hash.ComputeSha256Async(r.Path!).GetAwaiter().GetResult() ?? "";

            // A file that exists but could not be verified is re-checked on the
            // next couple of ticks before concluding "could not verify".
            if (r.IsCouldNotVerify && File.Exists(r.Path))
            {
                // Pending holds the retry count per key. With a limit of 2, the first sighting
                // stores 1 and the second stores 2, both skipping; the third sees 2, logs "after 3
                // attempts" and goes on to evaluation.
                var tries = _rtPending.TryGetValue(key, out var t) ? t : 0;
                if (tries < CouldNotVerifyMaxRetries) { _rtPending[key] = tries + 1; continue; }
                RtLog($"{r.Name} (PID {r.Pid}) still could not be verified after {tries + 1} attempts.");
            }

            // Every record that reaches this point is finished for the session, whether it turns
            // out to be a hit or not, and its retry count is dropped.
            _rtHandled.Add(key);
            _rtPending.Remove(key);

            // An empty hash never counts as whitelisted, so a file that could not be hashed is
            // still checked against the filters.
            if (!string.IsNullOrEmpty(r.Sha256) && _wlByHash.ContainsKey(r.Sha256)) continue; // trusted
            var matchesUnsigned = RtWatchUnsigned && r.Signature == SignatureStatus.Unsigned;
            var matchesInvalid = RtWatchInvalid && r.Signature == SignatureStatus.Invalid;
            var matchesCouldNotVerify = RtWatchCouldNotVerify && r.IsCouldNotVerify;
            // A record is reported if it matches any enabled filter; with all three flags off,
            // nothing is reported.
            if (matchesUnsigned || matchesInvalid || matchesCouldNotVerify) hits.Add(r);
        }
        return hits;
    }

    private static bool IsProcessAlive(int pid)
    {
        // GetProcessById throws when no such PID runs; any exception, including access errors, is
        // treated as not alive.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    /// <summary>
    /// RtLog is called from both the UI thread and the worker, so additions to RealtimeLog are
    /// marshalled to the dispatcher. Without a current Application, the line is dropped.
    /// </summary>
    private void RtLog(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        if (Application.Current?.Dispatcher.CheckAccess() ?? false) RealtimeLog.Add(line);
        else Application.Current?.Dispatcher.Invoke(() => RealtimeLog.Add(line));
    }

    // ====================================================
    // Remote Access Audit
    // -------------------
    // Local users, administrators, logons, remote desktop, remote tools and
    // active sessions, filtered by the selected tab.
    // ====================================================

    public ICollectionView AuditView { get; private set; } = null!;

    public RemoteAccessAuditItem? SelectedAudit { get => _selectedAudit; set => Set(ref _selectedAudit, value); }

    public string AuditSummary { get => _auditSummary; set => Set(ref _auditSummary, value); }

    public bool AuditLoading { get => _auditLoading; set => Set(ref _auditLoading, value); }

    public string AuditTab
    {
        get => _auditTab;
        // Refreshing makes the view re-run AuditFilter with the new tab; the null check covers
        // assignments made before InitializeRemoteAccess.
        set { if (Set(ref _auditTab, value)) AuditView?.Refresh(); }
    }

    /// <summary>
    /// These counts are recomputed over AuditItems on each read and are not cached.
    /// </summary>
    public int AuditLocalUsers => AuditItems.Count(i => i.Kind == AuditKind.LocalUser);
    public int AuditAdmins => AuditItems.Count(i => i.Kind == AuditKind.Administrator);
    public int AuditRemoteLogons => AuditItems.Count(i => i.Kind == AuditKind.RemoteDesktop);
    public int AuditFailedLogons => AuditItems.Count(i => i.Kind == AuditKind.FailedLogon);
    /// <summary>
    /// Only ActiveSession items whose Status is exactly "Active" are counted; the comparison is
    /// case-sensitive.
    /// </summary>
    public int AuditActiveSessions => AuditItems.Count(i => i.Kind == AuditKind.ActiveSession && i.Status == "Active");
    /// <summary>
    /// High-risk items of every kind are counted, not just one tab's.
    /// </summary>
    public int AuditSuspicious => AuditItems.Count(i => i.Risk == ServiceRisk.High);

    public ICommand RefreshAuditCommand { get; private set; } = null!;
    public ICommand SelectAuditTabCommand { get; private set; } = null!;
    public ICommand ViewAuditDetailsCommand { get; private set; } = null!;
    public ICommand CopyAuditUserCommand { get; private set; } = null!;
    public ICommand CopyAuditIpCommand { get; private set; } = null!;
    public ICommand CopyAuditWorkstationCommand { get; private set; } = null!;
    public ICommand CopyAuditDetailsCommand { get; private set; } = null!;
    public ICommand OpenEventViewerCommand { get; private set; } = null!;
    public ICommand ExportAuditCommand { get; private set; } = null!;
    public ICommand AddUserWatchlistCommand { get; private set; } = null!;
    public ICommand AddIpWatchlistCommand { get; private set; } = null!;
    public ICommand WhitelistAuditCommand { get; private set; } = null!;
    public ICommand BlocklistAuditCommand { get; private set; } = null!;
    public ICommand DisableUserCommand { get; private set; } = null!;
    public ICommand RemoveFromAdminsCommand { get; private set; } = null!;
    public ICommand StopRemoteToolCommand { get; private set; } = null!;
    public ICommand OpenAuditFileLocationCommand { get; private set; } = null!;

    private void InitializeRemoteAccess()
    {
        // The default view is shared with any other binding to AuditItems, so this filter applies
        // there too.
        AuditView = CollectionViewSource.GetDefaultView(AuditItems);
        AuditView.Filter = AuditFilter;

        // Disabled while an audit load is running.
        RefreshAuditCommand = new RelayCommand(_ => _ = LoadAuditAsync(record: true), _ => !AuditLoading);
        // A null tab parameter selects "Overview", which has no case in AuditFilter and so shows
        // every item.
        SelectAuditTabCommand = new RelayCommand(p => AuditTab = p?.ToString() ?? "Overview");
        ViewAuditDetailsCommand = new RelayCommand(_ => ViewAuditDetails(SelectedAudit));
        CopyAuditUserCommand = new RelayCommand(_ => CopyToClipboard(SelectedAudit?.User, "user"));
        CopyAuditIpCommand = new RelayCommand(_ => CopyToClipboard(SelectedAudit?.SourceIp, "source IP"));
        CopyAuditWorkstationCommand = new RelayCommand(_ => CopyToClipboard(SelectedAudit?.Workstation, "workstation"));
        // Details text is built only when a row is selected; otherwise null is passed on.
        CopyAuditDetailsCommand = new RelayCommand(_ => CopyToClipboard(SelectedAudit is null ? null : AuditDetailsText(SelectedAudit), "event details"));
        OpenEventViewerCommand = new RelayCommand(_ => OpenSettings("eventvwr.msc", "Event Viewer"));
        ExportAuditCommand = new RelayCommand(_ => ExportAudit(SelectedAudit));
        AddUserWatchlistCommand = new RelayCommand(_ => Watchlist(SelectedAudit?.User, "user"));
        AddIpWatchlistCommand = new RelayCommand(_ => Watchlist(SelectedAudit?.SourceIp, "IP"));
        WhitelistAuditCommand = new RelayCommand(_ => TrustAudit(SelectedAudit, toWhitelist: true));
        BlocklistAuditCommand = new RelayCommand(_ => TrustAudit(SelectedAudit, toWhitelist: false));
        DisableUserCommand = new RelayCommand(_ => DisableUser(SelectedAudit));
        RemoveFromAdminsCommand = new RelayCommand(_ => RemoveFromAdmins(SelectedAudit));
        StopRemoteToolCommand = new RelayCommand(_ => StopRemoteTool(SelectedAudit));
        OpenAuditFileLocationCommand = new RelayCommand(_ => OpenAuditFileLocation(SelectedAudit));

        // The initial load is started without awaiting it, with record set to false.
        LoadAuditAsync(record: false);
    }

    /// <summary>Filters the audit view by the selected tab.</summary>
    private bool AuditFilter(object o)
    {
        // Objects that are not audit items are hidden.
        if (o is not RemoteAccessAuditItem i) return false;
        // "Successful Logons" needs Kind Logon or RemoteDesktop and also Status "Success". Any tab
        // name not listed, such as "Overview", matches every item.
        return AuditTab switch
        {
            "Local Users" => i.Kind == AuditKind.LocalUser,
            "Administrators" => i.Kind == AuditKind.Administrator,
            "Successful Logons" => i.Kind is AuditKind.Logon or AuditKind.RemoteDesktop && i.Status == "Success",
            "Failed Logons" => i.Kind == AuditKind.FailedLogon,
            "Remote Desktop" => i.Kind == AuditKind.RemoteDesktop,
            "Remote Tools" => i.Kind == AuditKind.RemoteTool,
            "Active Sessions" => i.Kind == AuditKind.ActiveSession,
            _ => true
        };
    }
}
