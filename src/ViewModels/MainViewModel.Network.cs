/*
 * Runs the network-monitor side of the main view model. A dispatcher timer or the refresh command
 * gathers connections and throughput on a worker thread and enriches each connection with
 * signature, reputation, status and risk text. Back on the UI thread, the results are merged into
 * the bound Connections collection in place, and the summary cards, bandwidth polylines,
 * per-process usage columns, alerts and "Showing" text are updated in that order. The
 * _netRefreshing flag keeps refreshes from overlapping. _blockedIps is written by the block and
 * allow commands and read during enrichment, so a block shows up on the next refresh.
 * InitializeNetwork must run before the view, the commands or the timer are used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;

namespace SysSignInspectorPro.ViewModels;

public sealed partial class MainViewModel
{
    // Selection used by the detail panel / context menu.
    public NetworkConnection SelectedConnection
    {
        get => _selectedConnection;
        set
        {
            // Only when the setter reports a change does it notify HasSelectedConnection and start
            // hostname resolution for the new value, which may be null when the selection is
            // cleared.
            if (Set(ref _selectedConnection, value))
            {
                OnPropertyChanged(nameof(HasSelectedConnection));
                ResolveHostnameAsync(value);
            }
        }
    }

    public bool HasSelectedConnection => SelectedConnection != null;

    #region Filters & search

    public string SelectedNetworkFilter
    {
        get => _selectedNetworkFilter;
        // Refresh re-runs NetworkFilterPredicate over every row. UpdateNetworkShowing must come
        // after it so that it counts the re-filtered view.
        set { if (Set(ref _selectedNetworkFilter, value)) { ConnectionsView.Refresh(); UpdateNetworkShowing(); } }
    }

    public string NetworkSearchText
    {
        get => _networkSearchText;
        set { if (Set(ref _networkSearchText, value)) { ConnectionsView.Refresh(); UpdateNetworkShowing(); } }
    }

    #endregion

    #region Auto-refresh controls

    public bool AutoRefreshNetwork
    {
        get => _autoRefreshNetwork;
        // The timer keeps ticking regardless of this flag; each tick reads it and skips the
        // refresh when it is false.
        set => Set(ref _autoRefreshNetwork, value);
    }

    public string SelectedRefreshInterval
    {
        get => _selectedRefreshInterval;
        // A new interval reaches the running timer through ApplyRefreshInterval.
        set { if (Set(ref _selectedRefreshInterval, value)) ApplyRefreshInterval(); }
    }

    public string NetworkShowingText
    {
        get => _networkShowingText;
        set => Set(ref _networkShowingText, value);
    }

    #endregion

    #region Summary cards

    public int ActiveConnections
    {
        get => _activeConnections;
        set => Set(ref _activeConnections, value);
    }
    public int UniqueRemoteIps
    {
        get => _uniqueRemoteIps;
        set => Set(ref _uniqueRemoteIps, value);
    }

    public int BlockedConnections
    {
        get => _blockedConnections;
        set => Set(ref _blockedConnections, value);
    }
    public int ListeningPortsCount
    {
        get => _listeningPorts;
        set => Set(ref _listeningPorts, value);
    }
    public int SuspiciousConnections
    {
        get => _suspiciousConnections;
        set => Set(ref _suspiciousConnections, value);
    }

    public string UploadDisplay
    {
        get => _uploadDisplay;
        set => Set(ref _uploadDisplay, value);
    }
    public string DownloadDisplay
    {
        get => _downloadDisplay;
        set => Set(ref _downloadDisplay, value);
    }
    #endregion

    #region Bandwidth graph (WPF polyline, last 60 samples)

    public PointCollection UploadPoints
    {
        get => _uploadPoints;
        set => Set(ref _uploadPoints, value);
    }
    public PointCollection DownloadPoints
    {
        get => _downloadPoints;
        set => Set(ref _downloadPoints, value);
    }
    #endregion

    public ICommand TerminateProcessCommand { get; private set; }
    public ICommand BlockIpCommand { get; private set; }
    public ICommand AllowConnectionCommand { get; private set; }
    public ICommand CopyConnectionDetailsCommand { get; private set; }
    public ICommand CopyProcessNameCommand { get; private set; }
    public ICommand CheckConnectionVirusTotalCommand { get; private set; }
    public ICommand SelectNetworkFilterCommand { get; private set; }
    public ICommand RefreshNetworkCommand { get; private set; }

    private void InitializeNetwork()
    {
        // Filter and sort are set on the default view of Connections, so they apply to every
        // control bound directly to that collection.
        ConnectionsView = CollectionViewSource.GetDefaultView(Connections);
        ConnectionsView.Filter = NetworkFilterPredicate;
        // Rows are updated in place rather than re-added, so without live shaping the view would
        // only re-sort on an explicit Refresh or when rows are added or removed.
        ConnectionsView.SortDescriptions.Add(new SortDescription("UsageDownBytes", ListSortDirection.Descending));
        // Keep the table sorted by download as rows refresh in place.
        if (ConnectionsView is ICollectionViewLiveShaping live)
        {
            live.IsLiveSorting = true;
            live.LiveSortingProperties.Add("UsageDownBytes");
            // Both usage properties are watched. Only UsageDownBytes is a sort key, so a change to
            // UsageUpBytes alone does not move a row.
            live.LiveSortingProperties.Add("UsageUpBytes");
        }

        // Each per-row command uses its parameter when it is a NetworkConnection (for example from
        // a row context menu) and otherwise falls back to SelectedConnection. The result can still
        // be null, and the handlers shown here return early in that case.
        TerminateProcessCommand = new RelayCommand(
            p => TerminateProcess(p as NetworkConnection ?? SelectedConnection));
        BlockIpCommand = new AsyncRelayCommand(
            p => BlockIpAsync(p as NetworkConnection ?? SelectedConnection), null, OnCommandError);
        AllowConnectionCommand = new RelayCommand(
            p => AllowConnection(p as NetworkConnection ?? SelectedConnection));
        CopyConnectionDetailsCommand = new RelayCommand(
            p => CopyConnectionDetails(p as NetworkConnection ?? SelectedConnection));
        CopyProcessNameCommand = new RelayCommand(
            p => CopyProcessName(p as NetworkConnection ?? SelectedConnection));
        CheckConnectionVirusTotalCommand = new RelayCommand(
            p => CheckConnectionVirusTotal(p as NetworkConnection ?? SelectedConnection));

        // A null parameter selects "All connections", which reaches the predicate's default arm
        // and shows every row.
        SelectNetworkFilterCommand = new RelayCommand(p => SelectedNetworkFilter = p?.ToString() ?? "All connections");
        // The can-execute check reads _netRefreshing, so the command reports itself unavailable
        // while a refresh is in flight.
        RefreshNetworkCommand = new AsyncRelayCommand(
            _ => RefreshNetworkAsync(), _ => !_netRefreshing, OnCommandError);

        // Auto-refresh timer (only does work while the Network section is active).
        _netTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // The timer fires on the dispatcher thread every 2 seconds until ApplyRefreshInterval
        // changes it. It does work only when the Network section is current and auto-refresh is
        // on.
        _netTimer.Tick += async (_, _) =>
        {
            // An async void handler: a failed refresh is handled here as the command path does,
            // so it cannot escape onto the dispatcher.
            if (CurrentSection == "Network" && AutoRefreshNetwork)
            {
                try { await RefreshNetworkAsync(); }
                catch (Exception ex) { OnCommandError(ex); }
            }
        };
        // The timer starts here and never stops in this code. Ticks outside the Network section
        // cost only the condition check.
        _netTimer.Start();

        // Persistent per-process send/receive accumulator (Process Monitor style).
        try { _usageTracker.Start(); Log("Network usage: " + _usageTracker.Status); } catch { }
    }

    /// <summary>
    /// Releases the usage tracker that InitializeNetwork started.
    /// </summary>
    public void ShutdownNetworkTracker() => _usageTracker.Dispose();

    // Attaches the current day's cumulative bytes to every visible connection.
    private void UpdateUsageColumns()
    {
        // Rows are updated in place - the row count never changes here, so we avoid a
        // Clear/Add. The DataGrid only redraws cells whose values actually differ.
        foreach (var c in Connections)
        {
            // The key comes from the executable path and process name, so all rows owned by one
            // program get the same totals. For example, three browser connections would each show
            // that browser's whole download count.
            string key = NetworkUsageTracker.KeyFor(c.Path, c.ProcessName);
            var (up, down) = _usageTracker.Get(key, CurrentWindow);
            c.UsageUpBytes = up;
            c.UsageDownBytes = down;
            // A zero count shows "-" rather than a formatted zero.
            c.UsageUpDisplay = up > 0 ? NetworkUsageTracker.FormatBytes(up) : "-";
            c.UsageDownDisplay = down > 0 ? NetworkUsageTracker.FormatBytes(down) : "-";
        }
    }

    private void ApplyRefreshInterval()
    {
        // Returns when the property is set before InitializeNetwork has created the timer.
        if (_netTimer == null) return;
        // Any text outside the four listed options, including null, falls back to 2 seconds.
        int seconds = SelectedRefreshInterval switch
        {
            "2 sec" => 2,
            "5 sec" => 5,
            "10 sec" => 10,
            "30 sec" => 30,
            _ => 2
        };
        _netTimer.Interval = TimeSpan.FromSeconds(seconds);
    }

    private async Task RefreshNetworkAsync()
    {
        // Both the timer and the refresh command call this on the UI thread, and the flag is
        // checked and set before the first await. A call made while a refresh is in flight returns
        // at once rather than queueing a second one.
        if (_netRefreshing) return;
        _netRefreshing = true;
        try
        {
            // Fetching, throughput sampling and enrichment, including signature checks, run on the
            // thread pool. The steps after the await run back on the caller's context, so they can
            // touch bound collections.
            var (incoming, up, down) = await Task.Run(() =>
            {
                var list = _network.GetConnections();
                var thr = _network.SampleThroughput();
                foreach (var c in list)
                    EnrichConnection(c);
                return (list, thr.UpBytesPerSec, thr.DownBytesPerSec);
            });

            // The merge comes first so that the cards, usage columns and showing text see the new
            // row set. Usage columns must follow the merge so that newly added rows get their byte
            // counts.
            MergeConnections(incoming);       // in place - never clears the table
            UpdateNetworkCards(up, down);
            UpdateBandwidth(up, down);
            UpdateUsageColumns();
            _usageTracker.SaveIfDue();

            // Alerts are built from the raw incoming list, not the merged rows, so duplicate
            // entries for one key are still present here.
            GenerateAlerts(incoming, down);
            UpdateNetworkShowing();
        }
        finally
        {
            // Clearing the flag in finally means a failed refresh does not stop every later
            // refresh from running.
            _netRefreshing = false;
        }
    }

    // Signature + reputation + location/behaviour analysis for one connection.
    private void EnrichConnection(NetworkConnection c)
    {
        // System/ghost connections (PID 0/4) get trust defaults: a Windows kernel session
        // is never "unknown". Genuine publishers come from the catalog pass below.
        if (c.Pid == 0 || c.Pid == 4)
        {
            c.Signature = SignatureStatus.Valid;
            c.Publisher = "Microsoft Windows";
            c.Reputation = ReputationStatus.Clean;
        }
        else if (c.HasPath)
        {
            // Results are cached by path for the life of the view model, so each executable is
            // verified once. A file later replaced on disk keeps its first result.
            if (_netSigCache.TryGetValue(c.Path, out var cached))
            {
                c.Signature = cached.Status;
                c.Publisher = cached.Publisher;
            }
            else
            {
                var sig = _signature.VerifyIncludingCatalog(c.Path);
                c.Signature = sig.Status;
                c.Publisher = sig.Publisher;
                _netSigCache[c.Path] = (sig.Status, sig.Publisher);
            }
        }
        else { c.Signature = SignatureStatus.Unknown; c.Publisher = "-"; }

        // The three flags are computed once and drive both the reputation and the status below.
        // Port checks are skipped for listening sockets.
        bool badLocation = c.HasPath && _location.Classify(c.Path) == LocationStatus.Suspicious;
        bool unknown = c.Signature is SignatureStatus.Unknown or SignatureStatus.NotChecked or SignatureStatus.Unsigned;
        bool suspiciousPort = c.Direction != ConnectionDirection.Listening
                              && SuspiciousPorts.Contains(c.RemotePort);
        // The blocked flag depends only on the remote address being in _blockedIps, whichever
        // process owns the connection.
        bool blocked = !string.IsNullOrEmpty(c.RemoteAddress) && _blockedIps.Contains(c.RemoteAddress);

        // A valid signature outside a suspicious location is Clean. Otherwise any flag makes the
        // connection Suspicious, and the rest are Unknown. For example, a revoked signature in a
        // normal folder on a normal port is not in the unknown set, so it ends as Unknown.
        c.Reputation = c.Signature == SignatureStatus.Valid && !badLocation ? ReputationStatus.Clean
                       : unknown || badLocation || suspiciousPort ? ReputationStatus.Suspicious
                       : ReputationStatus.Unknown;

        // Precedence runs Blocked, then PIDs 0 and 4, then Suspicious, then Warning. For example,
        // a signed process in CLOSE_WAIT is Warning, while an unsigned one in the same state is
        // Suspicious.
        if (blocked)
            c.Status = NetworkStatus.Blocked;
        else if (c.Pid == 0 || c.Pid == 4)
            c.Status = NetworkStatus.Normal;
        else if (unknown || badLocation || suspiciousPort)
            c.Status = NetworkStatus.Suspicious;
        else if (!c.HasPath || c.Signature == SignatureStatus.Revoked || c.Signature == SignatureStatus.Invalid ||
                 c.State == "CLOSE_WAIT")
            c.Status = NetworkStatus.Warning;
        else
            c.Status = NetworkStatus.Normal;

        // The risk text depends only on the final status.
        c.RiskAssessment = c.Status switch
        {
            NetworkStatus.Blocked => "Blocked - connection to a blocked address.",
            NetworkStatus.Suspicious => "Suspicious - unsigned, odd port or suspicious location.",
            NetworkStatus.Warning => "Low - could not fully verify the owning process.",
            _ => "Low Risk - signed process on a normal port."
        };
    }

    /// <summary>
    /// For a row already shown, only signature, publisher, status, reputation and risk text are
    /// copied across. Every other field of that row keeps the value it had when the row was first
    /// added.
    /// </summary>
    private void MergeConnections(List<NetworkConnection> incoming)
    {
        // Update in place to avoid clearing the collection every tick (which resets the grid).
        var existing = new Dictionary<string, NetworkConnection>(StringComparer.OrdinalIgnoreCase);
        // Keys are matched ignoring case, both here and in the seen set.
        foreach (var c in Connections) existing[c.Key] = c;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in incoming)
        {
            // The first incoming row for a key wins. The seen set also decides which existing rows
            // survive the removal pass below.
            if (!seen.Add(c.Key)) continue; // duplicate row for the same connection
            if (existing.TryGetValue(c.Key, out var cur))
            {
                cur.Signature = c.Signature;
                cur.Publisher = c.Publisher;
                cur.Status = c.Status;
                cur.Reputation = c.Reputation;
                cur.RiskAssessment = c.RiskAssessment;
            }
            else Connections.Add(c);
        }

        // Remove connections that are no longer present.
        foreach (var c in Connections.Where(c => !seen.Contains(c.Key)).ToList())
            Connections.Remove(c);
    }

    private void UpdateNetworkCards(double up, double down)
    {
        // The counts use every row in Connections, not only rows that pass the current filter.
        ActiveConnections = Connections.Count;
        UniqueRemoteIps = Connections.Where(c => c.Direction != ConnectionDirection.Listening &&
                                                  c.RemoteAddress is not ("0.0.0.0" or "") && c.RemotePort != 0)
                                     .Select(c => c.RemoteAddress).Distinct().Count();
        BlockedConnections = Connections.Count(c => c.Status == NetworkStatus.Blocked);
        ListeningPortsCount = Connections.Count(c => c.Direction == ConnectionDirection.Listening);
        SuspiciousConnections = Connections.Count(c => c.Status == NetworkStatus.Suspicious);

        UploadDisplay = RateText(up);
        DownloadDisplay = RateText(down);
    }

    /// <summary>
    /// Rates from 1 MiB/s upward show one decimal in MB/s; lower rates show whole KB/s. For
    /// example, 3,145,728 shows as "3.0 MB/s" and 2048 as "2 KB/s".
    /// </summary>
    private static string RateText(double bytesPerSec) =>
        bytesPerSec >= 1024 * 1024 ? $"{bytesPerSec / 1024 / 1024:0.0} MB/s" : $"{bytesPerSec / 1024:0} KB/s";

    private void UpdateBandwidth(double up, double down)
    {
        // Both lists get one sample per refresh, so removing at most one from each keeps them the
        // same length, capped at MaxSamples, with the oldest dropped first.
        _upSamples.Add(up / 1024.0);   // KB/s for graphing
        _downSamples.Add(down / 1024.0);
        if (_upSamples.Count > MaxSamples) _upSamples.RemoveAt(0);
        if (_downSamples.Count > MaxSamples) _downSamples.RemoveAt(0);

        // Both lines share one maximum so they are drawn on the same scale. The floor of 1 stops
        // an idle link from dividing by zero.
        double max = Math.Max(1, Math.Max(_upSamples.DefaultIfEmpty(0).Max(), _downSamples.DefaultIfEmpty(0).Max()));
        UploadPoints = BuildPoints(_upSamples, max);
        DownloadPoints = BuildPoints(_downSamples, max);
    }

    // Maps samples (KB/s) to polyline points inside a 600 x 120 area.
    private static PointCollection BuildPoints(List<double> samples, double max)
    {
        var points = new PointCollection();
        // With fewer than two samples there is no line to draw, and the x formula below would
        // divide by zero.
        if (samples.Count < 2) return points;
        for (int i = 0; i < samples.Count; i++)
        {
            // The x values spread evenly across 600 units; with three samples they are 0, 300 and
            // 600. The y value is inverted because WPF y grows downward, so a sample equal to max
            // sits at 0 (top) and zero sits at 120.
            double x = (double)i / (samples.Count - 1) * 600.0;
            double y = 120.0 - (samples[i] / max * 120.0);
            points.Add(new Point(x, y));
        }
        return points;
    }

    private void GenerateAlerts(List<NetworkConnection> conns, double downBytesPerSec)
    {
        // This set holds the local ports listening in this refresh, keeping each port once.
        var ports = conns.Where(c => c.Direction == ConnectionDirection.Listening)
                         .Select(c => c.LocalPort).ToHashSet();

        // Newly opened listening ports.
        if (_prevListeningPorts.Count > 0)
        {
            // This loop runs only when the previous set was non-empty, so the first refresh does
            // not report every existing port as new. A port that closes and later reopens alerts
            // again.
            foreach (var port in ports.Except(_prevListeningPorts))
            {
                var owner = conns.FirstOrDefault(c => c.Direction == ConnectionDirection.Listening && c.LocalPort == port);
                AddAlert("New listening port opened", $"{owner?.ProcessName ?? "A process"} is now listening on port {port}.", "Medium");
            }
        }
        // The set is replaced, not merged, so the next refresh compares against this one only.
        _prevListeningPorts = ports;

        // New suspicious outbound connections.
        foreach (var c in conns.Where(c => c.Status == NetworkStatus.Suspicious &&
                                           c.Direction == ConnectionDirection.Outbound))
        {
            // Add returns false for a key already recorded, so each suspicious outbound connection
            // alerts once for as long as its key stays in that set.
            if (_alertedConnections.Add(c.Key))
                AddAlert("Suspicious outbound connection detected",
                    $"{c.ProcessName} (PID {c.Pid}) -> {c.RemoteAddress}:{c.RemotePort}", "High");
        }

        // Traffic spike (> ~15 MB/s download), rate-limited.
        if (downBytesPerSec > 15 * 1024 * 1024 &&
            (DateTime.Now - _lastSpikeAlert).TotalSeconds > 30)
        {
            // The threshold is 15 × 1024 × 1024 = 15,728,640 bytes per second. Updating the
            // timestamp limits spike alerts to one per 30 seconds.
            _lastSpikeAlert = DateTime.Now;
            AddAlert("Unusual traffic spike detected", "Download rate reached " + RateText(downBytesPerSec) + ".", "Medium");
        }
    }

    private void AddAlert(string title, string detail, string severity)
    {
        // Newest alerts go first, and the list is trimmed from the end to the 50 most recent.
        NetworkAlerts.Insert(0, new NetworkAlert { Title = title, Detail = detail, Severity = severity });
        while (NetworkAlerts.Count > 50) NetworkAlerts.RemoveAt(NetworkAlerts.Count - 1);
    }

    private void UpdateNetworkShowing()
    {
        int total = Connections.Count;
        // Enumerating the view yields only rows that pass the filter. The null check returns 0
        // before InitializeNetwork has created the view.
        int filtered = ConnectionsView?.Cast<object>().Count() ?? 0;
        NetworkShowingText = total == 0 ? "No connections yet."
            : filtered == total ? $"Showing {total} connections"
            : $"Showing {filtered} of {total} connections";
    }

    private bool NetworkFilterPredicate(object obj)
    {
        if (obj is not NetworkConnection c) return false;

        // Pill filter
        bool pass = SelectedNetworkFilter switch
        {
            "Normal" => c.Status == NetworkStatus.Normal,
            "Warning" => c.Status == NetworkStatus.Warning,
            "Suspicious" => c.Status == NetworkStatus.Suspicious,
            "Blocked" => c.Status == NetworkStatus.Blocked,
            "Listening" => c.Direction == ConnectionDirection.Listening,
            "Established" => c.State == "ESTABLISHED",
            _ => true
        };
        if (!pass) return false;

        // Search box (process, PID, IP, port, protocol)
        if (string.IsNullOrWhiteSpace(NetworkSearchText)) return true;
        // Numeric fields match as substrings, so the query "44" matches PID 4412 and port 443
        // alike.
        string q = NetworkSearchText.Trim();
        return Contains(c.ProcessName, q)
            || c.Pid.ToString().Contains(q)
            || Contains(c.RemoteAddress, q)
            || Contains(c.LocalAddress, q)
            || c.Port.ToString().Contains(q)
            || Contains(c.Protocol, q);
    }

    private void TerminateProcess(NetworkConnection c)
    {
        if (c == null) return;
        // PIDs up to 4 and names for which IsBlockProtected returns true are refused before any
        // confirmation is shown.
        if (c.Pid <= 4 || IsBlockProtected(c.ProcessName))
        {
            MessageBox.Show("This is a critical Windows process and cannot be terminated.",
                "Terminate Process", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Only an explicit Yes continues; closing the dialog cancels.
        if (MessageBox.Show($"Terminate {c.ProcessName} (PID {c.Pid})?\n\nUnsaved work in that process will be lost.",
                "Terminate Process", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // GetProcessById throws if the process has already exited, and that lands in the error
            // dialog. Kill(true) ends the whole process tree. The row stays until the next refresh
            // drops it.
            using var p = Process.GetProcessById(c.Pid);
            p.Kill(true);
            Log($"Terminated {c.ProcessName} (PID {c.Pid}) from Network Monitor.");
            AddAlert("Process terminated", $"{c.ProcessName} (PID {c.Pid}) was terminated by the user.", "Medium");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not terminate the process: " + ex.Message,
                "Terminate Process", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task BlockIpAsync(NetworkConnection c)
    {
        if (c == null) return;
        string ip = c.RemoteAddress;
        if (!IsBlockableRemote(ip))
        {
            MessageBox.Show("This remote address cannot be blocked (it is empty, localhost, a private LAN IP, or multicast).",
                "Block IP", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Microsoft-published connections get the stronger warning instead of the standard prompt,
        // so exactly one confirmation is shown in each case.
        if (c.Publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
        {
            if (MessageBox.Show("This connection belongs to a Microsoft-signed process. Blocking it may affect Windows. Continue?",
                    "Block IP", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }
        else if (MessageBox.Show($"Create a Windows Firewall rule to block all outbound traffic to {ip}?",
                     "Block IP", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Elevation is requested only after the user confirms. If it is declined, nothing has been
        // changed.
        if (!EnsureElevated($"Blocking the IP address {ip}")) return;

        // AllowConnection rebuilds this same name to delete the rule, so the two strings must stay
        // in step.
        string ruleName = "SysSign Block IP - " + ip;
        var (ok, error) = await Task.Run(() => _firewall.AddIpBlockRule(ruleName, ip));
        if (ok)
        {
            // Recording the address makes the next enrichment mark every connection to it as
            // Blocked. Setting this row's status now updates it before that refresh.
            _blockedIps.Add(ip);
            c.Status = NetworkStatus.Blocked;
            Log("Windows Firewall rule created: blocked outbound traffic to " + ip + ".");
            AddAlert("Blocklist match prevented", "Outbound traffic to " + ip + " is now blocked.", "High");
        }
        else
        {
            Log("Could not block " + ip + ": " + error);
            MessageBox.Show("Could not create the firewall rule: " + error, "Block IP", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AllowConnection(NetworkConnection c)
    {
        if (c == null) return;
        // A firewall rule is deleted only for an address in _blockedIps. The deletion runs in the
        // background, and its result is not checked.
        if (_blockedIps.Remove(c.RemoteAddress))
        {
            _ = Task.Run(() => _firewall.DeleteRule("SysSign Block IP - " + c.RemoteAddress));
            Log("Removed the firewall block for " + c.RemoteAddress + ".");
        }
        // This reset lasts only until the next refresh, when the merge copies across the status
        // recomputed by EnrichConnection.
        c.Status = NetworkStatus.Normal;
    }

    private void CopyProcessName(NetworkConnection c)
    {
        // Null rows and empty names are ignored. Clipboard failures are only logged.
        if (c == null || string.IsNullOrEmpty(c.ProcessName)) return;
        try { Clipboard.SetText(c.ProcessName); Log("Copied process name: " + c.ProcessName); }
        catch (Exception ex) { Log("Clipboard error: " + ex.Message); }
    }
}
