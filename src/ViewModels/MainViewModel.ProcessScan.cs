/*
 * Holds the process-scan state of the main view model: the bindable progress, counter and
 * selection properties, and the scan pipeline that fills them. RunScanAsync collects records on a
 * worker thread and replaces the Processes collection, subscribing to each record so CheckedCount
 * stays current. It then verifies the records in parallel through VerifyRecordAsync, optionally
 * applies the hash baseline, recomputes the counters and adds a history summary. Progress from
 * worker threads reaches the UI through the dispatcher in ReportScanProgress. ToggleFullScan and
 * VerifyWinlogonAsync both drive RunScanAsync with different collection functions, and
 * ToggleFullScan cancels a running scan through the shared _scanCts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using SysSignInspectorPro.Views;

namespace SysSignInspectorPro.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Works only on rows the filtered view currently shows; hidden rows keep their PickSelected
    /// state when this is set.
    /// </summary>
    public bool AllVisibleChecked
    {
        get
        {
            // A null or empty view yields false, so the header box stays unchecked when no rows
            // are visible.
            var visible = ProcessesView?.Cast<ProcessRecord>().ToList();
            return visible is { Count: > 0 } && visible.All(r => r.PickSelected);
        }
        set
        {
            if (ProcessesView is null) return;
            foreach (var record in ProcessesView.Cast<ProcessRecord>())
                record.PickSelected = value;
            // Raised here as well, so the binding refreshes even when no record raised a change,
            // for example when every row already had this value.
            OnPropertyChanged(nameof(AllVisibleChecked));
        }
    }

    public int CheckedCount
    {
        get => _checkedCount;
        private set
        {
            // Set returns true only on a real change, so HasMultiSelection is re-notified only
            // then.
            if (Set(ref _checkedCount, value))
            {
                OnPropertyChanged(nameof(HasMultiSelection));
            }
        }
    }

    public bool HasMultiSelection => CheckedCount >= 2;

    public ICommand ClearChecksCommand =>
        _clearChecksCommand ??= new RelayCommand(_ => ClearRowChecks());

    private void RecomputeCheckedCount()
    {
        // Counts across all of Processes, not just visible rows, so checks hidden by a filter
        // still count toward CheckedCount.
        CheckedCount = Processes.Count(r => r.PickSelected);
        OnPropertyChanged(nameof(AllVisibleChecked));
    }

    private void OnProcessRecordChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Subscribed per record in RunScanAsync; changes to any other property are ignored.
        if (e.PropertyName == nameof(ProcessRecord.PickSelected)) RecomputeCheckedCount();
    }

    public ProcessRecord? SelectedProcess
    {
        get => _selectedProcess;
        set
        {
            // The HasSelection flag and the "Selected Row" text both depend on the selection, so
            // both refresh only when it actually changes.
            if (Set(ref _selectedProcess, value))
            {
                OnPropertyChanged(nameof(HasSelection));
                UpdateSelectedRow();
            }
        }
    }

    public bool HasSelection => SelectedProcess is not null;

    public string ShowingText
    {
        get => _showingText;
        set => Set(ref _showingText, value);
    }

    public string SelectedRowText
    {
        get => _selectedRowText;
        set => Set(ref _selectedRowText, value);
    }

    public string CurrentSection
    {
        get => _currentSection;
        set
        {
            // Entering the Network section starts a fire-and-forget refresh; setting the same
            // section again does nothing, because Set returns false.
            if (Set(ref _currentSection, value) && value == "Network")
                _ = RefreshNetworkAsync();
        }
    }

    public bool IsScanning
    {
        get => _isScanning;
        // IsIdle and both button captions are derived from IsScanning and have no own setters, so
        // their change notices are raised here.
        set { if (Set(ref _isScanning, value)) { OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(ScanButtonText)); OnPropertyChanged(nameof(ProcessAuditButtonText)); } }
    }

    public bool IsIdle => !IsScanning;

    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value);
    }

    public double ScanProgressValue
    {
        get => _scanProgressValue;
        set => Set(ref _scanProgressValue, value);
    }

    public string ScanPercentText
    {
        get => _scanPercentText;
        set => Set(ref _scanPercentText, value);
    }

    public string ScanPhaseText
    {
        get => _scanPhaseText;
        set => Set(ref _scanPhaseText, value);
    }

    public string ScanCountText
    {
        get => _scanCountText;
        set => Set(ref _scanCountText, value);
    }

    public string ScanCurrentFile
    {
        get => _scanCurrentFile;
        set => Set(ref _scanCurrentFile, value);
    }

    public string ScanElapsedText
    {
        get => _scanElapsedText;
        set => Set(ref _scanElapsedText, value);
    }

    public string ScanRemainingText
    {
        get => _scanRemainingText;
        set => Set(ref _scanRemainingText, value);
    }

    public string ScanButtonText => IsScanning ? "■  Cancel Scan" : "▶  Start Full System Scan";

    public string ProcessAuditButtonText => IsScanning ? "■  Stop Process Audit" : "🔍  Run Process Audit";

    public string LastScanText
    {
        get => _lastScanText;
        set => Set(ref _lastScanText, value);
    }

    public int TotalScanned
    {
        get => _totalScanned;
        // TotalScanned is the denominator of every percent, so changing it re-raises them all.
        set { Set(ref _totalScanned, value); RaisePercents(); }
    }

    public int ValidCount
    {
        get => _validCount;
        set { Set(ref _validCount, value); RaisePercents(); }
    }

    public int InvalidCount
    {
        get => _invalidCount;
        set { Set(ref _invalidCount, value); RaisePercents(); }
    }

    public int UnsignedCount
    {
        get => _unsignedCount;
        set { Set(ref _unsignedCount, value); RaisePercents(); }
    }

    public int CouldNotVerifyCount
    {
        get => _couldNotVerifyCount;
        set { Set(ref _couldNotVerifyCount, value); RaisePercents(); }
    }

    public int WhitelistedFoundCount
    {
        get => _whitelistedFoundCount;
        set { Set(ref _whitelistedFoundCount, value); RaisePercents(); }
    }

    public int BlocklistedFoundCount
    {
        get => _blocklistedFoundCount;
        set { Set(ref _blocklistedFoundCount, value); RaisePercents(); }
    }

    public int SuspiciousCount
    {
        get => _suspiciousCount;
        set => Set(ref _suspiciousCount, value);
    }

    public int CriticalWarningCount
    {
        get => _criticalWarningCount;
        set => Set(ref _criticalWarningCount, value);
    }

    public int HashChangedCount
    {
        get => _hashChangedCount;
        set => Set(ref _hashChangedCount, value);
    }

    public int NeedsReviewCount
    {
        get => _needsReviewCount;
        set => Set(ref _needsReviewCount, value);
    }

    public int BlockedCount
    {
        get => _blockedCount;
        set => Set(ref _blockedCount, value);
    }

    public string ValidPercent => Percent(ValidCount);
    public string InvalidPercent => Percent(InvalidCount);
    public string UnsignedPercent => Percent(UnsignedCount);
    public string CouldNotVerifyPercent => Percent(CouldNotVerifyCount);

    /// <summary>
    /// Sums the six buckets, e.g. 40 + 1 + 3 + 5 + 2 + 1 = 52; CountsMatch is true only when that
    /// sum equals TotalScanned.
    /// </summary>
    public string FormulaText =>
        $"{ValidCount} + {InvalidCount} + {UnsignedCount} + {CouldNotVerifyCount} + {WhitelistedFoundCount} + {BlocklistedFoundCount} = {ValidCount + InvalidCount + UnsignedCount + CouldNotVerifyCount + WhitelistedFoundCount + BlocklistedFoundCount}";

    public bool CountsMatch =>
        ValidCount + InvalidCount + UnsignedCount + CouldNotVerifyCount + WhitelistedFoundCount + BlocklistedFoundCount == TotalScanned;

    public string CouldNotVerifyTooltip => CouldNotVerifyHelp;

    /// <summary>
    /// Returns "-" for a zero total instead of dividing by zero; 45 of 120 gives "37.5% of total".
    /// </summary>
    private string Percent(int count) =>
        TotalScanned <= 0 ? "-" : $"{count * 100.0 / TotalScanned:0.0}% of total";

    private void RaisePercents()
    {
        OnPropertyChanged(nameof(ValidPercent));
        OnPropertyChanged(nameof(InvalidPercent));
        OnPropertyChanged(nameof(UnsignedPercent));
        OnPropertyChanged(nameof(CouldNotVerifyPercent));
        // The two trust-list counts are raised here too, so every setter that calls this
        // re-notifies them.
        OnPropertyChanged(nameof(WhitelistedFoundCount));
        OnPropertyChanged(nameof(BlocklistedFoundCount));
        OnPropertyChanged(nameof(FormulaText));
        OnPropertyChanged(nameof(CountsMatch));
    }

    public bool IsLimitedMode => !IsElevatedMode;

    public string FileToVerifyPath
    {
        get => _fileToVerifyPath;
        set => Set(ref _fileToVerifyPath, value);
    }

    public ProcessRecord? VerifiedFile
    {
        get => _verifiedFile;
        set => Set(ref _verifiedFile, value);
    }

    public ICommand NavigateCommand { get; }
    public ICommand FilterCardCommand { get; }
    public ICommand StartFullScanCommand { get; }
    public ICommand StartOrCancelScanCommand { get; }
    public ICommand ScanCriticalCommand { get; }
    public ICommand VerifyWinlogonCommand { get; }
    public ICommand VerifySelectedCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand ExportHtmlCommand { get; }
    public ICommand ExportJsonCommand { get; }
    public ICommand ExportSelectedCommand { get; }
    public ICommand OpenLocationCommand { get; }
    public ICommand CopyHashCommand { get; }
    public ICommand CheckVirusTotalCommand { get; }
    public ICommand OpenReportFolderCommand { get; }
    public ICommand BrowseReportFolderCommand { get; }
    public ICommand ClearHistoryCommand { get; }
    public ICommand ClearLogCommand { get; }
    public ICommand BrowseFileCommand { get; }
    public ICommand VerifyFileCommand { get; }
    public ICommand ExportAllCommand { get; }
    public ICommand ExportFilteredCommand { get; }

    /// <summary>
    /// async void because it is a command handler, so every exception is caught here to keep it
    /// from reaching the dispatcher. While a scan runs, it only signals cancellation; the cleanup
    /// happens in RunScanAsync's catch and finally blocks.
    /// </summary>
    private async void ToggleFullScan()
    {
        if (IsScanning)
        {
            _scanCts?.Cancel();
            ScanPhaseText = "Cancelling...";
            return;
        }

        try
        {
            await RunScanAsync("Full scan", "Starting full system scan...", () => _collector.Collect(Settings.IncludeUserProcesses));
        }
        catch (Exception ex)
        {
            OnCommandError(ex);
        }
    }

    /// <summary>
    /// Runs one scan end to end on the UI thread and awaits the heavy steps. The collect delegate
    /// supplies the records, and scanType labels the history entry. Cancellation ends in the
    /// OperationCanceledException branch. Any other exception skips that branch, runs finally and
    /// propagates to the caller.
    /// </summary>
    private async Task RunScanAsync(string scanType, string startMessage, Func<List<ProcessRecord>> collect)
    {
        IsScanning = true;
        StatusText = "Scanning...";
        // A fresh token source per scan; ToggleFullScan cancels through this field, and finally
        // disposes and clears it.
        _scanCts = new CancellationTokenSource();
        var token = _scanCts.Token;
        var stopwatch = Stopwatch.StartNew();
        ResetScanProgress("Enumerating processes...");

        try
        {
            Log(startMessage);
            // The token only prevents the collection from starting; once running, collect is not
            // interrupted by it.
            var records = await Task.Run(collect, token);
            Log($"Processes enumerated: {records.Count}");

            // Rebuilt before any record is verified, because verification calls ApplyTrustInfo on
            // each record.
            RebuildTrustIndex();
            // Detach the discarded records first so their later changes no longer recompute
            // CheckedCount.
            foreach (var old in Processes) old.PropertyChanged -= OnProcessRecordChanged;
            Processes.Clear();
            // The previous selection belonged to the old list, so it is cleared.
            SelectedProcess = null;
            foreach (var record in records)
            {
                record.PropertyChanged += OnProcessRecordChanged;
                Processes.Add(record);
            }
            RecomputeCheckedCount();
            UpdateShowingText();

            if (Settings.VerifySignatures) Log("Verifying digital signatures...");
            if (Settings.VerifyLocations) Log("Verifying file locations...");
            if (Settings.ComputeHashes) Log("Calculating SHA256 hashes...");
            if (Settings.CheckReputation) Log("Evaluating local reputation heuristics...");
            ScanPhaseText = "Verifying digital signatures...";

            var total = records.Count;
            var done = 0;
            // At least two workers even on a single-core machine. Records are mutated on pool
            // threads. Cancellation stops the loop, which throws OperationCanceledException into
            // the catch below.
            await Parallel.ForEachAsync(records, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount),
                CancellationToken = token
            }, async (record, ct) =>
            {
                await VerifyRecordAsync(record, ct);
                // Bodies run concurrently, so the completion count must be incremented atomically;
                // each item gets its own n.
                var n = Interlocked.Increment(ref done);
                ReportScanProgress(n, total, record.Name, stopwatch.Elapsed);
            });

            if (Settings.ComputeHashes)
            {
                ScanPhaseText = "Checking hash changes...";
                // Runs only after every hash is computed; returns how many files differ from the
                // stored baseline.
                var hashChanges = await Task.Run(() => _hashBaseline.ApplyAndUpdate(records), token);
                if (hashChanges > 0) Log($"Hash changed since previous scan: {hashChanges} file(s).");
            }

            // Counters and the view are refreshed after verification, so filters and the totals
            // see the final statuses.
            UpdateCounters();
            ProcessesView.Refresh();
            UpdateShowingText();
            UpdateSelectedRow();
            stopwatch.Stop();

            ScanPhaseText = "Scan completed.";
            ScanProgressValue = 100;
            ScanPercentText = "100%";
            ScanRemainingText = "00:00:00";
            Log("Scan completed.");
            Log($"Processes scanned: {TotalScanned}");
            Log($"Valid: {ValidCount} | Invalid: {InvalidCount} | Unsigned: {UnsignedCount} | Could not verify: {CouldNotVerifyCount} | Whitelisted found: {WhitelistedFoundCount} | Blocklisted found: {BlocklistedFoundCount}");
            Log($"Signature total check: {FormulaText} ({(CountsMatch ? "counts match" : "MISMATCH")})");
            Log($"Location/risk alerts - suspicious locations: {SuspiciousCount}, critical warnings: {CriticalWarningCount}, needs review: {NeedsReviewCount}");
            LastScanText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            StatusText = "Ready";
            // Findings adds three independent counts, so an unsigned record in a suspicious
            // location adds 2 to it.
            var summary = new ScanSummary
            {
                Timestamp = DateTime.Now,
                Module = "System Scan",
                ScanType = scanType,
                ItemsScanned = TotalScanned,
                Findings = InvalidCount + UnsignedCount + SuspiciousCount,
                Details = $"Valid {ValidCount} · Invalid {InvalidCount} · Unsigned {UnsignedCount} · Suspicious {SuspiciousCount}",
                ProcessesScanned = TotalScanned,
                ValidSignatures = ValidCount,
                InvalidSignatures = InvalidCount,
                Unsigned = UnsignedCount,
                SuspiciousLocations = SuspiciousCount,
                DurationSeconds = Math.Round(stopwatch.Elapsed.TotalSeconds, 1)
            };
            // Newest first and capped at 200 entries in memory; the same summary is also handed to
            // the history service.
            History.Insert(0, summary);
            while (History.Count > 200) History.RemoveAt(History.Count - 1);
            _historyService.Append(summary);
            SaveTrustLists();
            RaiseTrustStats();
        }
        catch (OperationCanceledException)
        {
            // On cancel, counters are rebuilt from whatever is in Processes, including records not
            // yet verified. If cancellation came during collection, Processes still holds the
            // previous scan's records. No history entry is added and the trust lists are not
            // saved.
            stopwatch.Stop();
            UpdateCounters();
            ProcessesView.Refresh();
            UpdateShowingText();
            ScanPhaseText = "Scan cancelled.";
            Log("Scan cancelled by user.");
            StatusText = "Scan cancelled";
        }
        finally
        {
            IsScanning = false;
            // StatusText is still "Scanning..." only when a non-cancel exception escaped, so it is
            // reset to Ready before that exception propagates.
            if (StatusText == "Scanning...") StatusText = "Ready";
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    private void ResetScanProgress(string phase)
    {
        ScanProgressValue = 0;
        ScanPercentText = "0%";
        ScanPhaseText = phase;
        ScanCountText = "";
        ScanCurrentFile = "";
        ScanElapsedText = "00:00:00";
        ScanRemainingText = "--:--:--";
    }

    private void ReportScanProgress(int done, int total, string currentFile, TimeSpan elapsed)
    {
        // With 30 of 120 done after 12 s, percent is 25 and remaining is 12 / 30 × 90 = 36 s;
        // before any item is done, remaining is zero.
        var percent = total > 0 ? done * 100.0 / total : 0;
        // Linear ETA for a parallel scan: average wall-clock time per completed item times remaining items.
        var remaining = done > 0
            ? TimeSpan.FromSeconds(elapsed.TotalSeconds / done * (total - done))
            : TimeSpan.Zero;

        void Apply()
        {
            ScanProgressValue = percent;
            ScanPercentText = $"{percent:0}%";
            ScanPhaseText = "Verifying digital signatures...";
            ScanCountText = $"{done} of {total} items";
            ScanCurrentFile = currentFile;
            ScanElapsedText = elapsed.ToString(@"hh\:mm\:ss");
            ScanRemainingText = remaining.ToString(@"hh\:mm\:ss");
        }

        // Called from parallel workers, so updates are posted to the UI thread. The update runs
        // inline when already on it or when no application dispatcher exists.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) Apply();
        else dispatcher.BeginInvoke((Action)Apply);
    }

    /// <summary>
    /// The catch-all also catches OperationCanceledException thrown during hashing, so that record
    /// is marked Error and its status Unknown. The parallel loop still stops on the token itself.
    /// </summary>
    private async Task VerifyRecordAsync(ProcessRecord record, CancellationToken token)
    {
        try
        {
            // Without location checks a record with a path is Unknown, while one without a path is
            // treated as NoPath.
            record.Location = Settings.VerifyLocations ? _location.Classify(record.Path) : (record.HasPath ? LocationStatus.Unknown : LocationStatus.NoPath);
            // Cleared here; the hash baseline step sets it again after all records are hashed.
            record.HashChanged = false;
            if (Settings.VerifySignatures)
            {
                if (record.HasPath)
                {
                    var result = _signature.VerifyIncludingCatalog(record.Path);
                    record.Signature = result.Status;
                    record.IsBlocked = result.Blocked;
                    record.Publisher = result.Publisher;
                    record.CertSubject = result.Subject;
                    record.CertIssuer = result.Issuer;
                    record.SignatureAlgorithm = result.Algorithm;
                    record.CertValidFrom = result.ValidFrom;
                    record.CertValidTo = result.ValidTo;
                    record.SignatureDetail = result.Detail;
                }
                else
                {
                    record.Signature = SignatureStatus.Unknown;
                    record.SignatureDetail = "Protected process / no executable path (access denied by Windows).";
                }
            }
            else
            {
                record.Signature = SignatureStatus.Unknown;
                record.SignatureDetail = "Skipped - signature verification disabled in scan options.";
            }

            // Concatenation plus Trim keeps the note clean when the existing detail is empty.
            if (record.Location == LocationStatus.Suspicious)
                record.SignatureDetail = (record.SignatureDetail + " Suspicious location detected.").Trim();

            if (Settings.ComputeHashes && record.HasPath)
                record.Sha256 = await _hash.ComputeSha256Async(record.Path, token) ?? "";
            ApplyTrustInfo(record);
            // Order matters: status needs the signature, location and trust info set above, and
            // reputation is derived from that status.
            record.Status = DeriveStatus(record);
            record.Reputation = Settings.CheckReputation ? DeriveReputation(record) : ReputationStatus.Unknown;
        }
        catch
        {
            record.Signature = SignatureStatus.Error;
            record.Status = ThreatLevel.Unknown;
        }
    }

    /// <summary>
    /// Without a path the level is always Unknown. Valid becomes Warning in a suspicious location,
    /// otherwise Secure. Invalid or Unsigned becomes Dangerous in a suspicious location, otherwise
    /// Warning. Any other signature state is Unknown.
    /// </summary>
    private static ThreatLevel DeriveStatus(ProcessRecord record)
    {
        if (!record.HasPath) return ThreatLevel.Unknown;
        return record.Signature switch
        {
            SignatureStatus.Valid => record.Location == LocationStatus.Suspicious ? ThreatLevel.Warning : ThreatLevel.Secure,
            SignatureStatus.Invalid or SignatureStatus.Unsigned =>
                record.Location == LocationStatus.Suspicious ? ThreatLevel.Dangerous : ThreatLevel.Warning,
            _ => ThreatLevel.Unknown
        };
    }

    /// <summary>
    /// Only Secure and Dangerous map to a definite reputation; Warning and Unknown both give
    /// Unknown.
    /// </summary>
    private static ReputationStatus DeriveReputation(ProcessRecord record) => record.Status switch
    {
        ThreatLevel.Secure => ReputationStatus.Clean,
        ThreatLevel.Dangerous => ReputationStatus.Suspicious,
        _ => ReputationStatus.Unknown
    };

    /// <summary>
    /// Snapshot of the rows in the view's current filtered and sorted order.
    /// </summary>
    private List<ProcessRecord> FilteredRecords() =>
        ProcessesView.Cast<ProcessRecord>().ToList();

    private void UpdateShowingText()
    {
        var total = Processes.Count;
        // Counts what the view shows after the filter and search are applied.
        var shown = ProcessesView.Cast<object>().Count();

        var parts = new List<string>();
        if (SelectedFilter != "All processes") parts.Add("Filter: " + SelectedFilter);
        if (HasSearchText) parts.Add("Search: \"" + SearchText.Trim() + "\"");

        // With the filter set to "Unsigned" and the search set to "svc": Filter: Unsigned  -
        // Search: "svc"  -  Showing 3 of 120 processes.
        ShowingText = parts.Count == 0
            ? $"Showing {total} processes"
            : $"{string.Join("  -  ", parts)}  -  Showing {shown} of {total} processes";
    }

    private void UpdateSelectedRow()
    {
        if (SelectedProcess is null) { SelectedRowText = ""; return; }

        // 1-based position in the view's current order; if the selected record is filtered out,
        // the loop ends and the hidden text is used.
        var row = 1;
        foreach (var item in ProcessesView)
        {
            if (ReferenceEquals(item, SelectedProcess))
            {
                SelectedRowText = $"Selected Row: {row}";
                return;
            }
            row++;
        }
        SelectedRowText = "Selected Row: - (hidden by filter)";
    }

    private void UpdateCounters()
    {
        // Records for which IsTrustListed is true are left out of the four signature buckets. A
        // record both whitelisted and blocklisted counts only as blocklisted.
        TotalScanned = Processes.Count;
        BlocklistedFoundCount = Processes.Count(r => r.IsBlocklisted);
        WhitelistedFoundCount = Processes.Count(r => r.IsWhitelisted && !r.IsBlocklisted);
        ValidCount = Processes.Count(r => !IsTrustListed(r) && r.Signature == SignatureStatus.Valid);
        InvalidCount = Processes.Count(r => !IsTrustListed(r) && r.Signature == SignatureStatus.Invalid);
        UnsignedCount = Processes.Count(r => !IsTrustListed(r) && r.Signature == SignatureStatus.Unsigned);
        CouldNotVerifyCount = Processes.Count(r => !IsTrustListed(r) && r.IsCouldNotVerify);
        SuspiciousCount = Processes.Count(r => r.Location == LocationStatus.Suspicious);
        // A critical process is flagged when it is not validly signed or it runs from a suspicious
        // location.
        CriticalWarningCount = Processes.Count(r => r.IsCritical && (r.Signature != SignatureStatus.Valid || r.Location == LocationStatus.Suspicious));
        HashChangedCount = Processes.Count(r => r.HashChanged);
        NeedsReviewCount = Processes.Count(r => r.NeedsReview);
        BlockedCount = Processes.Count(r => r.IsBlocked);
    }

    /// <summary>
    /// Runs through the same scan pipeline as a full scan, but the collection keeps only
    /// winlogon.exe processes, matching the name case-insensitively. It collects with true, so user
    /// processes are included too.
    /// </summary>
    private async Task VerifyWinlogonAsync()
    {
        Log("Verifying winlogon.exe...");
        await RunScanAsync("winlogon.exe check", "Locating winlogon.exe processes...", () =>
        {
            var records = _collector.Collect(true)
                .Where(r => r.Name.Equals("winlogon.exe", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When no running winlogon.exe is found, the scan falls back to one record built from
            // the file on disk.
            if (records.Count > 0) return records;
            // With the Windows folder at C:\Windows this gives C:\Windows\System32\winlogon.exe.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "winlogon.exe");
            return new List<ProcessRecord> { _collector.BuildRecordFromFile(path) };
        });
    }
}
