/*
 * Holds the main view model's actions for processes, scan history and the driver audit. Process
 * actions re-verify a record or a chosen file off the UI thread, export rows through the report
 * service, and hand paths, hashes and lookup addresses to the shell. History entries are recorded
 * newest first and shown through text and module filters, and the process grid uses a category and
 * search predicate. Log adds timestamped lines on the UI dispatcher from any thread.
 * InitializeDriverAudit must run first: it sets up the driver view and commands that
 * RunDriverAuditAsync relies on when it collects, enriches, scores and counts drivers.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;

namespace SysSignInspectorPro.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// A null record does nothing; otherwise verification runs with no cancellation, and the
    /// counters and log update once it has finished.
    /// </summary>
    private async Task VerifySingleAsync(ProcessRecord? record)
    {
        if (record is null)
        {
            return;
        }

        Log($"Re-verifying {record.Name} (PID {record.Pid})...");
        // Task.Run with a lambda that returns a task unwraps it, so the await waits for the whole
        // verification and the log line below reads the updated display values.
        await Task.Run(() => VerifyRecordAsync(record, CancellationToken.None));
        UpdateCounters();
        Log($"{record.Name}: signature {record.SignatureDisplay}, status {record.StatusDisplay}.");
    }

    private async Task VerifyChosenFileAsync()
    {
        // Only leading and trailing quotes and spaces are removed, so a pasted "C:\My Apps\a.exe"
        // with quotes becomes C:\My Apps\a.exe and inner spaces stay.
        var path = FileToVerifyPath.Trim('"', ' ');
        // File.Exists is false for an empty string, a directory or an unreachable path, so all of
        // these stop here with a warning.
        if (!File.Exists(path))
        {
            Log("File not found: " + path);
            MessageBox.Show("The selected file does not exist.", "SysSign Inspector Pro",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Log("Verifying file: " + path);
        var record = _collector.BuildRecordFromFile(path);
        await Task.Run(() => VerifyRecordAsync(record, CancellationToken.None));
        // VerifiedFile is assigned only after verification completes, so anything bound to it sees
        // the finished record rather than a half-filled one.
        VerifiedFile = record;
        Log($"{record.Name}: signature {record.SignatureDisplay} ({record.SignatureDetail})");
    }

    /// <summary>
    /// Writes a timestamped report into the configured folder; format must be exactly "csv", "json"
    /// or "html" in lower case, because any other string matches no case and reaches no writer.
    /// </summary>
    private async Task ExportAsync(string format)
    {
        // CreateDirectory does nothing when the folder already exists, so calling it on every
        // export is harmless and makes sure the path below is writable.
        Directory.CreateDirectory(Settings.ReportFolder);
        var fileName = $"SysSignReport_{DateTime.Now:yyyyMMdd_HHmmss}.{format}";
        var fullPath = Path.Combine(Settings.ReportFolder, fileName);
        // ToList takes a snapshot, so the writer iterates a fixed list even if Processes changes
        // while the export is awaited.
        var rows = Processes.ToList();
        switch (format)
        {
            case "csv":
                await _report.ExportCsvAsync(rows, fullPath);
                break;
            case "json":
                await _report.ExportJsonAsync(rows, fullPath);
                break;
            case "html":
                await _report.ExportHtmlAsync(rows, fullPath);
                break;
        }

        Log($"{format.ToUpperInvariant()} report saved: {fullPath}");
        StatusText = $"Report saved to {fullPath}";
    }

    /// <summary>Export with a save-file dialog and the chosen format, scoped to
    /// all processes or only the currently filtered view.</summary>
    private async Task ExportWithDialogAsync(bool filteredOnly)
    {
        // An empty scope returns before the dialog opens, so the user is never asked to save a
        // report with no rows.
        var rows = filteredOnly ? FilteredRecords() : Processes.ToList();
        if (rows.Count == 0)
        {
            Log("Nothing to export for the selected scope.");
            return;
        }

        await ExportRowsWithDialogAsync(rows, filteredOnly ? "filtered" : "all",
            filteredOnly ? "Export filtered results" : "Export all processes");
    }

    /// <summary>Exports one row, through the same report writers as the full export.</summary>
    private Task ExportDetailsAsync(ProcessRecord? record) => record == null
        ? Task.CompletedTask
        : ExportRowsWithDialogAsync(new List<ProcessRecord> { record }, "selected", "Export process details");

    /// <summary>
    /// Shared by the all, filtered and single-row exports; the writer is chosen from the extension
    /// of the chosen file name, not from the dialog filter index.
    /// </summary>
    private async Task ExportRowsWithDialogAsync(List<ProcessRecord> rows, string scope, string title)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = $"SysSignReport_{scope}_{DateTime.Now:yyyyMMdd_HHmmss}",
            DefaultExt = "csv",
            Filter = "CSV file (*.csv)|*.csv|HTML report (*.html)|*.html|JSON file (*.json)|*.json",
            InitialDirectory = Directory.Exists(Settings.ReportFolder) ? Settings.ReportFolder : null
        };
        // ShowDialog returns a nullable bool, so "!= true" treats both Cancel and a closed dialog
        // as cancel.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Lower-casing lets ".HTML" match too; .csv and any other extension the user types go to
        // the CSV writer.
        switch (Path.GetExtension(dialog.FileName).ToLowerInvariant())
        {
            case ".html":
                await _report.ExportHtmlAsync(rows, dialog.FileName);
                break;
            case ".json":
                await _report.ExportJsonAsync(rows, dialog.FileName);
                break;
            default:
                await _report.ExportCsvAsync(rows, dialog.FileName);
                break;
        }

        Log($"Exported {rows.Count} {scope} rows: {dialog.FileName}");
        StatusText = $"Report saved to {dialog.FileName}";
    }

    private void OpenLocation(ProcessRecord? record)
    {
        // The "!= true" test covers both a null record and a record without a path.
        if (record?.HasPath != true)
        {
            Log("Cannot open location: no readable path for this process.");
            return;
        }

        try
        {
            // The "/select," switch opens the containing folder with the file highlighted; the
            // quotes keep paths with spaces as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{record.Path}\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log("Could not open Explorer: " + ex.Message);
        }
    }

    private void CopyHash(ProcessRecord? record)
    {
        // Checking through the null-conditional covers a null record and a missing or empty hash
        // in one test, and the record is known to be non-null after it.
        if (string.IsNullOrEmpty(record?.Sha256))
        {
            Log("No hash available to copy (enable hash calculation and rescan).");
            return;
        }

        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard, so the failure
            // is logged instead of reaching the command.
            Clipboard.SetText(record.Sha256);
            Log($"SHA256 of {record.Name} copied to clipboard.");
        }
        catch (Exception ex)
        {
            Log("Clipboard error: " + ex.Message);
        }
    }

    private void OpenVirusTotal(ProcessRecord? record)
    {
        if (string.IsNullOrEmpty(record?.Sha256))
        {
            Log("Reputation lookup needs the SHA256 hash. Enable hash calculation and rescan.");
            return;
        }

        try
        {
            // UseShellExecute hands the address to the default browser; the hash is lower-cased so
            // the lookup address has one spelling for each file.
            Process.Start(new ProcessStartInfo($"https://www.virustotal.com/gui/file/{record.Sha256.ToLowerInvariant()}")
            {
                UseShellExecute = true
            });
            Log($"Opened VirusTotal lookup for {record.Name}.");
        }
        catch (Exception ex)
        {
            Log("Could not open browser: " + ex.Message);
        }
    }

    private void OpenReportFolder()
    {
        try
        {
            // The folder is created first so the shell has something to open on first use.
            Directory.CreateDirectory(Settings.ReportFolder);
            Process.Start(new ProcessStartInfo(Settings.ReportFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log("Could not open report folder: " + ex.Message);
        }
    }

    private void BrowseReportFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose report folder"
        };
        if (Directory.Exists(Settings.ReportFolder))
        {
            dialog.InitialDirectory = Settings.ReportFolder;
        }

        // The folder is changed only when the dialog is confirmed; Cancel keeps the current
        // setting.
        if (dialog.ShowDialog() == true)
        {
            Settings.ReportFolder = dialog.FolderName;
        }
    }

    private void BrowseFileToVerify()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a file to verify",
            Filter = "Executable files (*.exe;*.dll;*.sys;*.msi)|*.exe;*.dll;*.sys;*.msi|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            // The chosen path is stored only; verification starts separately through
            // VerifyChosenFileAsync.
            FileToVerifyPath = dialog.FileName;
        }
    }

    /// <summary>
    /// Clears both the in-memory list shown in the view and the history kept by the history
    /// service.
    /// </summary>
    private void ClearHistory()
    {
        History.Clear();
        _historyService.Clear();
        Log("Scan history cleared.");
    }

    /// <summary>
    /// Set returns true only when the value changes, so the view is refreshed only on a real
    /// change; HistoryView may still be null, hence the null-conditional.
    /// </summary>
    public string HistoryModuleFilter
    {
        get => _historyModuleFilter;
        set
        {
            if (Set(ref _historyModuleFilter, value))
            {
                HistoryView?.Refresh();
            }
        }
    }

    public string HistorySearch
    {
        get => _historySearch;
        set
        {
            if (Set(ref _historySearch, value))
            {
                HistoryView?.Refresh();
            }
        }
    }

    /// <summary>
    /// An item passes only if it matches the module filter (skipped when it equals
    /// AllModulesFilter) and, when search text is given, the trimmed text appears in Module,
    /// ScanType or Details, ignoring case; for example "audit" matches a ScanType of "Audit", and
    /// null fields never match.
    /// </summary>
    private bool HistoryFilter(object obj)
    {
        if (obj is not ScanSummary s)
        {
            return false;
        }

        if (HistoryModuleFilter != AllModulesFilter &&
            !string.Equals(s.Module, HistoryModuleFilter, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(HistorySearch))
        {
            var q = HistorySearch.Trim();
            var match =
                (s.Module?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (s.ScanType?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (s.Details?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false);
            if (!match)
            {
                return false;
            }
        }

        return true;
    }
/// <summary>
/// Inserts at index 0 so the newest entry comes first, and keeps at most 200 in memory: with 200
/// entries present, adding one removes the oldest from the end. The duration is rounded to one
/// decimal, so 12.34 seconds is stored as 12.3.
/// </summary>
public void RecordHistory(string module, string scanType, int itemsScanned, int findings,
                              string details, double seconds = 0)
    {
        var item = new ScanSummary
        {
            Timestamp = DateTime.Now,
            Module = module,
            ScanType = scanType,
            ItemsScanned = itemsScanned,
            Findings = findings,
            Details = details,
            DurationSeconds = Math.Round(seconds, 1)
        };
        History.Insert(0, item);
        while (History.Count > 200)
        {
            History.RemoveAt(History.Count - 1);
        }

        // The persisted append is not bound by the 200-entry cap applied to the in-memory list.
        _historyService.Append(item);
        // Forces WPF to query CanExecute again, so commands whose enablement reads state changed
        // here update without waiting for user input.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Applies the category chosen in SelectedFilter first, then the search text. Category names
    /// are compared exactly and case-sensitively; any unlisted value, such as an "all" option, lets
    /// every record through.
    /// </summary>
    private bool FilterPredicate(object obj)
    {
        if (obj is not ProcessRecord r)
        {
            return false;
        }

        var passedCategory = SelectedFilter switch
        {
            "Valid" => r.Signature == SignatureStatus.Valid,
            "Invalid" => r.Signature == SignatureStatus.Invalid,
            "Unsigned" => r.Signature == SignatureStatus.Unsigned,
            "Could Not Verify" => r.IsCouldNotVerify,
            "Suspicious Locations" => r.Location == LocationStatus.Suspicious,
            "Needs Review" => r.NeedsReview,
            "Critical Windows Processes" => r.IsCritical,
            "Whitelisted" => r.IsWhitelisted,
            "Blocklisted" => r.IsBlocklisted,
            _ => true
        };
        if (!passedCategory)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        var query = SearchText.Trim();
        // The PID is matched as text, so the query "12" matches PID 3124 as well as 12.
        return Contains(r.Name, query) ||
               r.Pid.ToString().Contains(query, StringComparison.OrdinalIgnoreCase) ||
               Contains(r.Path, query) ||
               Contains(r.Publisher, query) ||
               Contains(r.Sha256, query) ||
               Contains(r.Product, query);
    }

    /// <summary>
    /// Null or empty fields never match, so records with missing data are not returned by a search.
    /// </summary>
    private static bool Contains(string? value, string query) =>
        !string.IsNullOrEmpty(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Adds the line directly on the UI thread; from other threads Invoke blocks the caller until
    /// the line is added. When there is no current Application, the message is dropped.
    /// </summary>
    private void Log(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        if (Application.Current?.Dispatcher.CheckAccess() == true)
        {
            LogEntries.Add(line);
        }
        else
        {
            Application.Current?.Dispatcher.Invoke(() => LogEntries.Add(line));
        }
    }

    public void LogInfo(string message) => Log(message);

    /// <summary>
    /// Used as the error handler for async commands; the exception is shown in the log and the
    /// status bar instead of being rethrown.
    /// </summary>
    private void OnCommandError(Exception ex)
    {
        Log("ERROR: " + ex.Message);
        StatusText = "Error: " + ex.Message;
    }

    /// <summary>
    /// Every settings property change is saved at once; only a StartWithWindows change also updates
    /// the startup registration.
    /// </summary>
    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        _settingsService.Save(Settings);
        if (e.PropertyName == nameof(AppSettings.StartWithWindows))
        {
            StartupManager.Apply(Settings.StartWithWindows);
        }
    }

    /// <summary>
    /// Checks whether the current token is in the Administrators role; under UAC a non-elevated
    /// administrator gets a filtered token and therefore false. Any failure also gives false.
    /// </summary>
    public static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Assigned in InitializeDriverAudit; until then it is null despite the null-forgiving
    /// initializer.
    /// </summary>
    public ICollectionView DriversView { get; private set; } = null!;

    public DriverAuditItem? SelectedDriver
    {
        get => _selectedDriver;
        // HasSelectedDriver is computed, so its change notice is raised by hand whenever the
        // selection really changes.
        set { if (Set(ref _selectedDriver, value)) OnPropertyChanged(nameof(HasSelectedDriver)); }
    }

    public bool HasSelectedDriver => SelectedDriver is not null;

    public string SelectedDriverFilter
    {
        get => _selectedDriverFilter;
        set
        {
            // This needs DriversView, so setting the filter before InitializeDriverAudit has run
            // would throw.
            if (Set(ref _selectedDriverFilter, value))
            {
                DriversView.Refresh();
                UpdateDriverShowing();
            }
        }
    }

    public string DriverSearchText
    {
        get => _driverSearchText;
        set
        {
            if (Set(ref _driverSearchText, value))
            {
                DriversView.Refresh();
                UpdateDriverShowing();
            }
        }
    }

    public bool IsAuditing
    {
        get => _isAuditing;
        // IsNotAuditing is derived, so it is notified alongside IsAuditing for bindings such as
        // enabling controls.
        set { if (Set(ref _isAuditing, value)) OnPropertyChanged(nameof(IsNotAuditing)); }
    }

    public bool IsNotAuditing => !IsAuditing;

    public string DriverShowingText { get => _driverShowingText; set => Set(ref _driverShowingText, value); }

    /// <summary>
    /// Each counter setter raises the summary properties even when Set reports no change, because
    /// the percentages all depend on LoadedDriversCount.
    /// </summary>
    public int LoadedDriversCount { get => _loadedDriversCount; set { Set(ref _loadedDriversCount, value); RaiseDriverSummary(); } }
    public int SignedDriversCount { get => _signedDriversCount; set { Set(ref _signedDriversCount, value); RaiseDriverSummary(); } }
    public int UnsignedDriversCount { get => _unsignedDriversCount; set { Set(ref _unsignedDriversCount, value); RaiseDriverSummary(); } }
    public int HiddenUnknownCount { get => _hiddenUnknownCount; set { Set(ref _hiddenUnknownCount, value); RaiseDriverSummary(); } }
    public int KernelHookAlerts { get => _kernelHookAlerts; set { Set(ref _kernelHookAlerts, value); RaiseDriverSummary(); } }
    public int BootStartCount { get => _bootStartCount; set { Set(ref _bootStartCount, value); RaiseDriverSummary(); } }
    public int CriticalRisks { get => _criticalRisks; set { Set(ref _criticalRisks, value); RaiseDriverSummary(); } }

    public string SignedDriversPercent => Pct(SignedDriversCount);
    public string UnsignedDriversPercent => Pct(UnsignedDriversCount);
    public string HiddenUnknownPercent => Pct(HiddenUnknownCount);
    /// <summary>
    /// A share of the loaded total with one decimal: 150 signed out of 200 loaded gives "75.0% of
    /// total"; with no loaded drivers it shows "-" instead of dividing by zero.
    /// </summary>
    private string Pct(int n) => LoadedDriversCount <= 0 ? "-" : $"{(n * 100.0 / LoadedDriversCount):0.0}% of total";
    /// <summary>
    /// For example, 150 signed, 45 unsigned and 5 hidden gives "150 + 45 + 5 = 200".
    /// </summary>
    public string DriverFormulaText => $"{SignedDriversCount} + {UnsignedDriversCount} + {HiddenUnknownCount} = {SignedDriversCount + UnsignedDriversCount + HiddenUnknownCount}";
    public string DriverSummaryText => $"Risk overview:  Boot-Start Drivers {BootStartCount} · Kernel Hook Alerts (heuristic) {KernelHookAlerts} · Critical Risks {CriticalRisks}";
    /// <summary>
    /// True only when drivers were loaded and the three categories add up to exactly that total,
    /// for example 150 + 45 + 5 = 200.
    /// </summary>
    public bool DriverCountsMatch => LoadedDriversCount > 0 && (SignedDriversCount + UnsignedDriversCount + HiddenUnknownCount) == LoadedDriversCount;

    private void RaiseDriverSummary()
    {
        OnPropertyChanged(nameof(SignedDriversPercent)); OnPropertyChanged(nameof(UnsignedDriversPercent)); OnPropertyChanged(nameof(HiddenUnknownPercent));
        OnPropertyChanged(nameof(DriverFormulaText)); OnPropertyChanged(nameof(DriverSummaryText)); OnPropertyChanged(nameof(DriverCountsMatch));
    }

    public ICommand RunDriverAuditCommand { get; private set; } = null!;
    public ICommand DriverFilterCardCommand { get; private set; } = null!;
    public ICommand DriverWhitelistCommand { get; private set; } = null!;
    public ICommand DriverBlocklistCommand { get; private set; } = null!;
    public ICommand DriverOpenLocationCommand { get; private set; } = null!;
    public ICommand DriverCopyHashCommand { get; private set; } = null!;
    public ICommand DriverExportDetailsCommand { get; private set; } = null!;
    public ICommand DriverExportAllCommand { get; private set; } = null!;
    public ICommand DriverExportFilteredCommand { get; private set; } = null!;

    /// <summary>
    /// Must run before the driver filter, search or audit members are used. Per-item commands take
    /// the driver passed as the command parameter and fall back to SelectedDriver when none is
    /// given.
    /// </summary>
    private void InitializeDriverAudit()
    {
        DriversView = CollectionViewSource.GetDefaultView(Drivers);
        DriversView.Filter = DriverFilterPredicate;

        // The audit command is disabled while IsAuditing is true, and its errors go to
        // OnCommandError.
        RunDriverAuditCommand = new AsyncRelayCommand(_ => RunDriverAuditAsync(), _ => !IsAuditing, OnCommandError);
        // A null parameter resets the filter to "All drivers".
        DriverFilterCardCommand = new RelayCommand(p => SelectedDriverFilter = p?.ToString() ?? "All drivers");
        DriverWhitelistCommand = new RelayCommand(p => DriverAddToWhitelist(p as DriverAuditItem ?? SelectedDriver));
        DriverBlocklistCommand = new RelayCommand(p => DriverAddToBlocklist(p as DriverAuditItem ?? SelectedDriver));
        DriverOpenLocationCommand = new RelayCommand(p => DriverOpenLocation(p as DriverAuditItem ?? SelectedDriver));
        DriverCopyHashCommand = new RelayCommand(p => DriverCopyHash(p as DriverAuditItem ?? SelectedDriver));
        DriverExportDetailsCommand = new RelayCommand(p => DriverExportDetails(p as DriverAuditItem ?? SelectedDriver), p => (p as DriverAuditItem ?? SelectedDriver) is not null);
        DriverExportAllCommand = new RelayCommand(_ => ExportDrivers(Drivers.ToList(), "all"), _ => Drivers.Count > 0);
        // The filtered export enumerates DriversView, so it contains only drivers that pass
        // DriverFilterPredicate, in the view's current order.
        DriverExportFilteredCommand = new RelayCommand(_ => ExportDrivers(DriversView.Cast<DriverAuditItem>().ToList(), "filtered"), _ => Drivers.Count > 0);
    }

    /// <summary>
    /// Order matters: the timeline and indicators are cleared, the inventory is collected off the
    /// UI thread and shown, and each driver is then enriched in parallel. Scoring, counting and the
    /// history entry follow once every driver is enriched. IsAuditing is reset in finally, so the
    /// command becomes usable again even after an error.
    /// </summary>
    private async Task RunDriverAuditAsync()
    {
        IsAuditing = true;
        var sw = Stopwatch.StartNew();
        DriverTimeline.Clear();
        RootkitIndicators.Clear();
        DriverLog("Driver audit started. Initializing driver audit...");
        if (!IsElevatedMode) DriverLog("Note: not running as Administrator - some drivers may be hidden or inaccessible.");
        try
        {
            RebuildTrustIndex();
            var inventory = await Task.Run(() => _driverService.CollectInventory());
            DriverLog($"Loaded drivers enumerated: {inventory.Count}.");
            DriverLog("Services registry scanned.");
            DriverLog(_driverService.WmiListRead ? "WMI driver list scanned."
                : "WMI driver list could not be read; registry entries are not compared with it.");
            // Drivers are shown before enrichment so the list appears early; enrichment then
            // updates these same items in place from worker threads.
            Drivers.Clear();
            foreach (var d in inventory) Drivers.Add(d);
            UpdateDriverShowing();

            DriverLog("Verifying digital signatures...");
            if (Settings.ComputeHashes) DriverLog("Calculating SHA256 hashes...");

            // Uses at least two workers: 8 logical processors give 8, and 1 gives 2.
            await Parallel.ForEachAsync(inventory,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount) },
                async (driver, ct) => { await EnrichDriverAsync(driver, ct); });

            DriverLog("Whitelist / blocklist checked.");
            var indicators = new List<RootkitIndicator>();
            // Scoring starts only after every driver is enriched. Indicators are then added in
            // order of falling severity.
            foreach (var d in inventory) ScoreDriver(d, indicators);
            foreach (var i in indicators.OrderByDescending(i => i.Severity))
            {
                // RootkitIndicators was cleared at the start, so the indexes run 1, 2, 3 in
                // severity order.
                i.Index = RootkitIndicators.Count + 1;
                RootkitIndicators.Add(i);
            }

            UpdateDriverCounters();
            DriversView.Refresh();
            UpdateDriverShowing();
            DriverLog("Driver audit scan completed. " + inventory.Count + " drivers reviewed.");

            sw.Stop();
            // The findings count is read after UpdateDriverCounters, so it uses this run's
            // critical and hidden totals; a run that throws records no history entry.
            RecordHistory("Driver / Rootkit Audit", "Audit", inventory.Count,
                CriticalRisks + HiddenUnknownCount,
                $"{CriticalRisks} critical risk · {HiddenUnknownCount} hidden/unknown · {RootkitIndicators.Count} indicators",
                sw.Elapsed.TotalSeconds);
        }
        catch (Exception ex)
        {
            DriverLog("Driver audit error: " + ex.Message);
        }
        finally { IsAuditing = false; }
    }

    /// <summary>
    /// Signature and hash are checked only when the driver has a path and the file exists;
    /// otherwise the status is Unknown, with a reason that tells a missing path from a missing
    /// file. Any exception, including cancellation, sets Error, so one failing driver does not stop
    /// the parallel loop.
    /// </summary>
    private async Task EnrichDriverAsync(DriverAuditItem d, CancellationToken token)
    {
        try
        {
            if (d.HasPath && d.FileExists)
            {
                var result = _signature.VerifyIncludingCatalog(d.Path);
                d.Signature = result.Status;
                d.CatalogSigned = result.CatalogSigned;
                d.Publisher = result.Publisher;
                d.SignatureReason = result.Detail;
                // A null hash result is stored as an empty string, which the copy-hash action
                // treats as no hash.
                if (Settings.ComputeHashes) d.Sha256 = await _hash.ComputeSha256Async(d.Path, token) ?? "";
            }
            else
            {
                d.Signature = SignatureStatus.Unknown;
                d.SignatureReason = d.HasPath ? "Driver file missing or inaccessible on disk." : "No file path available for this driver service.";
            }
        }
        catch
        {
            d.Signature = SignatureStatus.Error;
            d.SignatureReason = "Verification failed (access denied or error).";
        }
    }
}
