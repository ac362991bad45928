/*
 * Binds the hash-reputation panel of the main view model: database details, scan progress, busy
 * flags and the commands behind its buttons. InitializeHashReputation creates every command and
 * picks the active database, so it must run before any command property is read, since they are
 * null until then. Files chosen in Browse or Import go to RouteHashFile, which sends each one by
 * extension to validation, a list import or a background SQL-dump build. HashScanning and
 * HashImporting together make HashBusy, which enables or disables most commands, and
 * _hashImportCts and _hashScanCts carry cancellation to the running import or scan. A few firewall
 * helpers (a rule report, a log writer, opening the console) and a file-name sanitiser sit here
 * too.
 */
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Path = System.IO.Path;

namespace SysSignInspectorPro.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Builds a plain-text report: a title, a 50-character '=' rule, then one padded "Label: value"
    /// line per rule field. Values are interpolated as they are, so a null field prints as empty
    /// text after its label.
    /// </summary>
    private static string BuildRuleReport(FirewallRuleItem r)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("SysSign Inspector Pro - Firewall Rule");
        sb.AppendLine(new string('=', 50));
        sb.AppendLine($"Rule Name:    {r.RuleName}");
        sb.AppendLine($"Direction:    {r.Direction}");
        sb.AppendLine($"Action:       {r.Action}");
        sb.AppendLine($"Program:      {r.Program}");
        sb.AppendLine($"Protocol:     {r.Protocol}");
        sb.AppendLine($"Local Port:   {r.LocalPort}");
        sb.AppendLine($"Remote Port:  {r.RemotePort}");
        sb.AppendLine($"Remote IP:    {r.RemoteIp}");
        sb.AppendLine($"Profile:      {r.Profile}");
        sb.AppendLine($"Enabled:      {r.EnabledDisplay}");
        sb.AppendLine($"Created By:   {r.CreatedBy}");
        sb.AppendLine($"Rule ID:      {r.RuleId}");
        sb.AppendLine($"Risk Level:   {r.RiskDisplay}");
        sb.AppendLine($"Reason:       {r.RiskReason}");
        sb.AppendLine($"Recommend.:   {r.Recommendation}");
        return sb.ToString();
    }

    private void OpenWindowsFirewall()
    {
        // UseShellExecute is required because an .msc console is opened through its shell
        // association, not run as an executable. A failure is written to the firewall log rather
        // than thrown to the caller.
        try { Process.Start(new ProcessStartInfo("wf.msc") { UseShellExecute = true }); }
        catch (Exception ex) { FwLog_Add("Could not open Windows Firewall: " + ex.Message); }
    }

    // Thread-safe: add a line to the firewall log.
    private void FwLog_Add(string message)
    {
        // The timestamp is taken before any thread hop, so a line marshalled to the UI thread
        // keeps the time of the call.
        string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // FwLog is bound to the UI and must be changed on the dispatcher thread. On that thread
        // the line is added directly; otherwise Invoke blocks the caller until it is added. With
        // no Application.Current, neither branch adds anything.
        if (Application.Current?.Dispatcher.CheckAccess() == true)
            FwLog.Add(line);
        else
            Application.Current?.Dispatcher.Invoke(() => FwLog.Add(line));
        // Every message also goes to the general log with a "Firewall: " prefix, whichever branch
        // ran above.
        Log("Firewall: " + message);
    }
    private static string SafeFileName(string name)
    {
        // Each character that is invalid in a file name becomes '_'. On Windows, "a/b:c" becomes
        // "a_b_c". A 100-character name then keeps only its first 80 characters.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Length > 80 ? name[..80] : name;
    }

    /// <summary>
    /// Set raises PropertyChanged only when the value really changes, and returns whether it did
    /// (the busy flags below rely on that).
    /// </summary>
    public HashReputationResult? SelectedHashResult { get => _selectedHashResult; set => Set(ref _selectedHashResult, value); }
    public int HashesCheckedCount { get => _hashesChecked; set => Set(ref _hashesChecked, value); }
    public int KnownMaliciousCount { get => _knownMalicious; set => Set(ref _knownMalicious, value); }
    public int KnownSoftwareCount { get => _knownSoftware; set => Set(ref _knownSoftware, value); }
    public int NotFoundCount { get => _notFound; set => Set(ref _notFound, value); }
    public string DatabaseStatusText { get => _hashDbStatusText; set => Set(ref _hashDbStatusText, value); }
    public string HashDbLastUpdatedText { get => _hashDbLastUpdated; set => Set(ref _hashDbLastUpdated, value); }

    /// <summary>
    /// The database chosen in the panel. It can differ from the active one in
    /// Settings.HashDatabasePath until SetActiveHashDb copies it across.
    /// </summary>
    public string SelectedHashDbPath { get => _selectedHashDbPath; set => Set(ref _selectedHashDbPath, value); }
    public string HashDbType { get => _hashDbType; set => Set(ref _hashDbType, value); }
    public long HashDbRecords { get => _hashDbRecords; set => Set(ref _hashDbRecords, value); }
    public long HashDbMalicious { get => _hashDbMalicious; set => Set(ref _hashDbMalicious, value); }
    public long HashDbSoftware { get => _hashDbSoftware; set => Set(ref _hashDbSoftware, value); }
    public string HashDbLastImported { get => _hashDbLastImported; set => Set(ref _hashDbLastImported, value); }
    public string HashDbLastValidated { get => _hashDbLastValidated; set => Set(ref _hashDbLastValidated, value); }
    public string HashDbHealth { get => _hashDbHealth; set => Set(ref _hashDbHealth, value); }
    /// <summary>
    /// Computed with no backing field, so each write to Settings.HashDatabasePath must be followed
    /// by OnPropertyChanged(nameof(ActiveHashDbPath)), as the methods below do. An empty path shows
    /// "(none)".
    /// </summary>
    public string ActiveHashDbPath => !string.IsNullOrEmpty(Settings.HashDatabasePath) ? Settings.HashDatabasePath : "(none)";

    /// <summary>
    /// When the flag really changes, HashBusy is re-announced and WPF is told to re-query every
    /// CanExecute, so buttons switch state at once rather than at the next input event.
    /// </summary>
    public bool HashScanning { get => _hashScanning; set { if (Set(ref _hashScanning, value)) { OnPropertyChanged(nameof(HashBusy)); CommandManager.InvalidateRequerySuggested(); } } }
    public bool HashImporting { get => _hashImporting; set { if (Set(ref _hashImporting, value)) { OnPropertyChanged(nameof(HashBusy)); CommandManager.InvalidateRequerySuggested(); } } }
    /// <summary>
    /// True while a scan or an import runs. Only one of them can be started at a time, because most
    /// commands test this value.
    /// </summary>
    public bool HashBusy => HashScanning || HashImporting;
    public string HashActiveScanMode { get => _hashActiveScanMode; set => Set(ref _hashActiveScanMode, value); }
    public double HashScanProgress { get => _hashScanProgress; set => Set(ref _hashScanProgress, value); }
    public bool HashScanIndeterminate { get => _hashScanIndeterminate; set => Set(ref _hashScanIndeterminate, value); }
    public string HashScanProgressText { get => _hashScanProgressText; set => Set(ref _hashScanProgressText, value); }

    /// <summary>
    /// These are assigned in InitializeHashReputation. The null! only silences the nullability
    /// warning.
    /// </summary>
    public ICommand ToggleScanActiveCommand { get; private set; } = null!;
    public ICommand ToggleScanCriticalCommand { get; private set; } = null!;
    public ICommand ToggleScanFullCommand { get; private set; } = null!;
    public ICommand ImportHashDbCommand { get; private set; } = null!;
    public ICommand OpenHashSettingsCommand { get; private set; } = null!;
    public ICommand ExportHashResultsCommand { get; private set; } = null!;
    public ICommand OpenVtManualCommand { get; private set; } = null!;
    public ICommand BrowseHashDbCommand { get; private set; } = null!;
    public ICommand ValidateHashDbCommand { get; private set; } = null!;
    public ICommand SetActiveHashDbCommand { get; private set; } = null!;
    public ICommand ClearHashDbCommand { get; private set; } = null!;
    public ICommand CancelImportCommand { get; private set; } = null!;

    // ---- Hash Reputation module -------------------
    private void InitializeHashReputation()
    {
        // A scan button is enabled when nothing is busy, or when HashActiveScanMode equals its own
        // mode, so the same button stops the scan. Example: while "Critical" runs, HashBusy is
        // true, so only the Critical button stays enabled.
        ToggleScanActiveCommand = new RelayCommand(_ => ToggleScan("Active"), _ => !HashBusy || HashActiveScanMode == "Active");
        ToggleScanCriticalCommand = new RelayCommand(_ => ToggleScan("Critical"), _ => !HashBusy || HashActiveScanMode == "Critical");
        ToggleScanFullCommand = new RelayCommand(_ => ToggleScan("Full"), _ => !HashBusy || HashActiveScanMode == "Full");
        // The command is disabled while busy, and exceptions from the async import are routed to
        // OnCommandError.
        ImportHashDbCommand = new AsyncRelayCommand(_ => ImportHashDbAsync(), _ => !HashBusy, OnCommandError);
        // This only signals the token, and the import itself must notice it. Any exception from
        // Cancel is ignored. The command is enabled only while HashImporting is true.
        CancelImportCommand = new RelayCommand(_ => { HashRepLog_Add("Cancelling import..."); try { _hashImportCts?.Cancel(); } catch { } }, _ => HashImporting);
        OpenHashSettingsCommand = new RelayCommand(_ => CurrentSection = "Settings");
        // Export is enabled only when HashResults holds at least one item.
        ExportHashResultsCommand = new RelayCommand(_ => ExportHashResults(), _ => HashResults.Count > 0);
        // The command parameter is cast with 'as', so a parameter of any other type reaches
        // OpenVtManual as null.
        OpenVtManualCommand = new RelayCommand(p => OpenVtManual(p as HashReputationResult));
        BrowseHashDbCommand = new RelayCommand(_ => BrowseHashDb());
        ValidateHashDbCommand = new RelayCommand(_ => ValidateHashDb(SelectedHashDbPath));
        SetActiveHashDbCommand = new RelayCommand(_ => SetActiveHashDb());
        ClearHashDbCommand = new RelayCommand(_ => ClearHashDb());

        // Fall back to the default location when no database (or the legacy one) is configured.
        var stdDb = HashReputationService.EnsureDefaultDbLocation();
        if (string.IsNullOrEmpty(Settings.HashDatabasePath) ||
            Settings.HashDatabasePath.Equals(HashReputationService.LegacyDbPath, StringComparison.OrdinalIgnoreCase))
            Settings.HashDatabasePath = stdDb;
        // At startup the selected database is the active one.
        SelectedHashDbPath = Settings.HashDatabasePath;
        OnPropertyChanged(nameof(ActiveHashDbPath));
        if (!string.IsNullOrEmpty(Settings.HashDatabasePath))
        {
            HashRepLog_Add("Loading selected local hash database...");
            // A configured path whose file is missing stays in Settings. Only a log line reports
            // it, and the panel is not refreshed.
            if (File.Exists(Settings.HashDatabasePath))
                RefreshDbInfo(Settings.HashDatabasePath, "startup");
            else
                HashRepLog_Add("Selected hash database not found at " + Settings.HashDatabasePath + ". Import or choose another database.");
        }
    }

    // Pick a hash database or hash list and route it by type.
    private void BrowseHashDb()
    {
        // The last filter entry accepts any extension, and RouteHashFile treats unknown extensions
        // as hash lists.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select or import a local hash database",
            Filter = "Hash databases (*.db;*.sqlite;*.csv;*.txt;*.md5;*.sql)|*.db;*.sqlite;*.csv;*.txt;*.md5;*.sql|" +
                     "SQLite database (*.db;*.sqlite)|*.db;*.sqlite|CSV/Text hash list (*.csv;*.txt;*.md5)|*.csv;*.txt;*.md5|" +
                     "SQL dump - NSRL (*.sql)|*.sql|All files (*.*)|*.*"
        };
        // ShowDialog returns bool?, so Cancel and a closed dialog (false or null) both end here.
        if (dlg.ShowDialog() != true) return;
        RouteHashFile(dlg.FileName);
    }
    // Dispatch a picked file to the right handler by extension.
    private void RouteHashFile(string path)
    {
        // The extension is lowercased, so "X.DB" and "x.db" take the same branch.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        switch (ext)
        {
            // A SQLite file is only selected and validated here. It becomes active only through
            // SetActiveHashDb.
            case ".db" or ".sqlite":
                SelectedHashDbPath = path;
                ValidateHashDb(path);
                break;
            case ".sql":
                // One import at a time: a second would share the first one's busy flag and cancel
                // source (Browse stays enabled while an import runs).
                if (HashImporting)
                {
                    MessageBox.Show("An SQL dump import is already running. Wait for it to finish or cancel it first.",
                        "Import SQL dump", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                }
                // The returned task is discarded. The flow reports its own outcome through message
                // boxes and the log.
                _ = ImportSqlDumpFlowAsync(path);
                break;
            // Example: "list.csv", "hashes.MD5" and "notes.log" all go to the list import.
            default: // .csv .txt .md5 and anything else
                ImportListFile(path);
                break;
        }
    }

    // Validate a database file and show an immediate result popup.
    private void ValidateHashDb(string? path)
    {
        // A null, empty or whitespace path only shows a prompt. Nothing is validated or changed.
        if (string.IsNullOrWhiteSpace(path)) { MessageBox.Show("Choose a database file first (Browse...).", "Validate Database", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        HashRepLog_Add("Validating database: " + Path.GetFileName(path));
        // The single Validate result feeds both the panel, through ApplyValidation, and the popup
        // below, so they always agree.
        var v = _hashRep.Validate(path);
        ApplyValidation(path, v);
        // Counts are formatted with thousands separators. The icon is Information when Ok and
        // Warning otherwise.
        MessageBox.Show($"{v.Message}\n\nHealth: {v.Health}\nRecords: {v.Records:N0}\nKnown malicious: {v.Malicious:N0}\nKnown software: {v.KnownSoftware:N0}",
            "Validate Database", MessageBoxButton.OK, v.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
    private void ApplyValidation(string path, HashReputationService.DbValidation v)
    {
        // Copies the validation counts and health into the bound properties. The status text
        // mirrors Health, and "last updated" mirrors the validation time in local time to the
        // minute.
        HashDbType = v.DbType;
        HashDbRecords = v.Records;
        HashDbMalicious = v.Malicious;
        HashDbSoftware = v.KnownSoftware;
        HashDbHealth = v.Health;
        HashDbLastValidated = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        DatabaseStatusText = v.Health;
        HashDbLastUpdatedText = HashDbLastValidated;
        HashRepLog_Add(v.Ok ? $"Database OK - {v.Records:N0} record(s) loaded." : "Database problem: " + v.Message);
    }

    // Re-validate a database and refresh the displayed info.
    private void RefreshDbInfo(string path, string reason)
    {
        // The reason only affects logging: "startup" with a valid database adds a success line,
        // while "import" logs only what ApplyValidation logs.
        var v = _hashRep.Validate(path);
        ApplyValidation(path, v);
        if (reason == "startup" && v.Ok) HashRepLog_Add($"Database loaded successfully. Hash records loaded: {v.Records:N0}");
    }

    // Make the selected database the one used for every lookup, and persist it for next launch.
    private void SetActiveHashDb()
    {
        // Existence is checked first, so a missing file gets its own message instead of a
        // validation failure.
        if (string.IsNullOrWhiteSpace(SelectedHashDbPath) || !File.Exists(SelectedHashDbPath))
        {
            MessageBox.Show("Selected hash database not found. Please choose another database.", "Set as Active", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The file is validated again here, so it becomes active only if it validates at this
        // moment. On failure Settings stays unchanged.
        var v = _hashRep.Validate(SelectedHashDbPath);
        if (!v.Ok)
        {
            MessageBox.Show("This file is not a usable hash database:\n\n" + v.Message, "Set as Active", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Settings changes only after validation passes. ActiveHashDbPath is then re-announced
        // because it reads Settings directly.
        Settings.HashDatabasePath = SelectedHashDbPath;
        OnPropertyChanged(nameof(ActiveHashDbPath));
        ApplyValidation(SelectedHashDbPath, v);
        HashRepLog_Add("Active database set: " + SelectedHashDbPath);
        Log("Local hash database activated.");
        MessageBox.Show("This database is now active for offline hash lookups and will be reused on the next launch.", "Set as Active", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // Clear the selected database entirely (no auto-load on next launch).
    private void ClearHashDb()
    {
        // Resets the path and the panel to placeholders. Counts go to zero and health to
        // "Missing", so the panel shows no stale numbers.
        Settings.HashDatabasePath = "";
        SelectedHashDbPath = "";
        HashDbType = "-"; HashDbRecords = 0; HashDbMalicious = 0; HashDbSoftware = 0;
        HashDbHealth = "Missing"; HashDbLastValidated = "-"; HashDbLastImported = "-";
        DatabaseStatusText = "No database"; HashDbLastUpdatedText = "-";
        OnPropertyChanged(nameof(ActiveHashDbPath));
        HashRepLog_Add("Database selection cleared.");
    }

    /// <summary>
    /// Open a hash list (MalwareBazaar / NSRL export) or an NSRL SQL dump and
    /// convert it into a fast SQLite database the scanner can use offline.
    /// </summary>
    private async Task ImportHashDbAsync()
    {
        // The filter has no .db entry because this dialog imports source lists and dumps. Choosing
        // a .db through "All files" still only selects it, through RouteHashFile.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import a hash list or SQL dump into the local database",
            Filter = "Hash lists & SQL dumps (*.csv;*.txt;*.md5;*.sql)|*.csv;*.txt;*.md5;*.sql|" +
                     "CSV/Text hash list (*.csv;*.txt;*.md5)|*.csv;*.txt;*.md5|" +
                     "SQL dump - NSRL (*.sql)|*.sql|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        await Task.Yield(); // let the dialog fully close before opening the next one
        // Uses the same routing as Browse, so a .sql file here still respects the
        // one-import-at-a-time check.
        RouteHashFile(dlg.FileName);
    }

    // Simple list import (CSV / TXT / MD5).
    private void ImportListFile(string sourcePath)
    {
        // Yes maps to "malicious" and No to "known_software". Cancel, which is also the result of
        // closing the box, aborts before any file dialog.
        var verdict = MessageBox.Show(
            "What do these hashes represent?\n\nYes = Known MALICIOUS files (e.g. MalwareBazaar export)\n" +
            "No  = Known SOFTWARE / clean files (e.g. NIST NSRL)\nCancel = abort\n\n" +
            "(If the file has its own 'verdict' column, that column is used per-row instead.)",
            "Import Hash List", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (verdict == MessageBoxResult.Cancel) return;
        string defaultVerdict = verdict == MessageBoxResult.Yes ? "malicious" : "known_software";

        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save converted SQLite database",
            Filter = "SQLite database (*.db)|*.db",
            FileName = "hash_reputation.db",
            InitialDirectory = HashReputationService.DefaultDbFolder
        };
        // The folder is created before the dialog opens, so InitialDirectory points at an existing
        // folder.
        Directory.CreateDirectory(HashReputationService.DefaultDbFolder);
        if (save.ShowDialog() != true) return;
        var destPath = save.FileName;

        // OK keeps the existing file and passes its path to ImportToSqlite unchanged. The SQL-dump
        // flow instead deletes the old file.
        if (File.Exists(destPath))
        {
            var choice = MessageBox.Show($"{Path.GetFileName(destPath)} already exists.\n\nMerge the imported hashes into it? (Existing hashes are kept; new ones are added.)",
                "Database exists", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (choice != MessageBoxResult.OK) return;
        }

        HashRepLog_Add("Importing hash list: " + Path.GetFileName(sourcePath) + " ...");
        // Runs on the calling UI thread, with no progress reporting and no cancellation, unlike
        // the SQL-dump build.
        var result = _hashRep.ImportToSqlite(sourcePath, destPath, defaultVerdict);
        HashRepLog_Add(result.Message);
        if (!result.Ok) { MessageBox.Show(result.Message, "Import", MessageBoxButton.OK, MessageBoxImage.Error); return; }

        // The import time is stamped only after a successful import.
        HashDbLastImported = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        SelectedHashDbPath = destPath;
        var activate = MessageBox.Show(result.Message + "\n\nSet this database as the active one for hash lookups?",
            "Import complete", MessageBoxButton.YesNo, MessageBoxImage.Information);
        // Yes calls SetActiveHashDb, which validates the file again and persists it in Settings.
        // No only refreshes the panel through RefreshDbInfo, and the active database stays the
        // same.
        if (activate == MessageBoxResult.Yes) SetActiveHashDb();
        else RefreshDbInfo(destPath, "import");
    }

    // ---- NSRL SQL dump: schema + data file pickers -------------------
    // Picking either the schema or the data dump builds one SQLite database
    // the scanner can query offline.
    private async Task ImportSqlDumpFlowAsync(string pickedSqlPath)
    {
        // A root path gives a null directory, which becomes "". Directory.Exists("") is false, so
        // only the picked file is considered.
        var dir = Path.GetDirectoryName(pickedSqlPath) ?? "";
        string[] sqlFiles;
        // Any error while listing the folder falls back to the picked file alone.
        try { sqlFiles = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.sql") : new[] { pickedSqlPath }; }
        catch { sqlFiles = new[] { pickedSqlPath }; }

        // The schema is the first .sql in the folder that IsNsrlSchemaFile accepts. If the user
        // picked the schema, the data file is the first .sql that is not a schema. Otherwise the
        // picked file is the data file.
        string? schemaPath = sqlFiles.FirstOrDefault(IsNsrlSchemaFile);
        string? dataPath = IsNsrlSchemaFile(pickedSqlPath)
            ? sqlFiles.FirstOrDefault(f => !IsNsrlSchemaFile(f))
            : pickedSqlPath;
        // This is reached only when the picked file is a schema and no other .sql file was found
        // beside it.
        if (string.IsNullOrEmpty(dataPath))
        {
            MessageBox.Show("Could not find the data .sql dump next to the schema file. Select the large data .sql (e.g. RDS_*_delta.sql) instead.",
                "Import SQL dump", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Integer division gives whole mebibytes: a 1,610,612,736-byte file shows as 1,536 MB. If
        // the size cannot be read, it shows as 0.
        long mb = 0; try { mb = new FileInfo(dataPath).Length / (1024 * 1024); } catch { }
        var confirm = MessageBox.Show(
            "Build a SQLite database from this SQL dump?\n\n" +
            $"Schema: {(schemaPath == null ? "(none found - tables must already be defined in the data file)" : Path.GetFileName(schemaPath))}\n" +
            $"Data:   {Path.GetFileName(dataPath)} ({mb:N0} MB)\n\n" +
            "Large NSRL dumps (several GB) can take several minutes. You can cancel while it runs.\n\n" +
            "Note: an NSRL 'delta' dump contains only the records added since the previous release.",
            "Import SQL dump", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        Directory.CreateDirectory(HashReputationService.DefaultDbFolder);
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the built SQLite database",
            Filter = "SQLite database (*.db)|*.db",
            FileName = SuggestDbName(dataPath),
            InitialDirectory = HashReputationService.DefaultDbFolder
        };
        if (save.ShowDialog() != true) return;
        var dest = save.FileName;
        // Unlike the list import, an existing file here is replaced, not merged.
        if (File.Exists(dest))
        {
            var choice = MessageBox.Show($"{Path.GetFileName(dest)} already exists.\n\nReplace it with the database built from this dump?",
                "Database exists", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (choice != MessageBoxResult.OK) return;
            // The old file is deleted before the build starts, so a cancelled or failed import
            // leaves no database at this path. Pooled connections keep a database opened earlier in
            // the session open after they are disposed, so they are released first.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { File.Delete(dest); }
            catch (Exception ex) { MessageBox.Show("Could not replace the existing file: " + ex.Message, "Import", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        }

        // Run the (potentially very long) import on a background thread, reporting progress.
        _hashImportCts = new CancellationTokenSource();
        var token = _hashImportCts.Token;
        HashImporting = true;
        // The bar stays indeterminate until the first percentage callback arrives.
        HashScanProgress = 0; HashScanIndeterminate = true;
        HashScanProgressText = "Building database from SQL dump...";
        HashRepLog_Add("Building database from SQL dump...");
        // The dispatcher is captured on the UI thread, because the callbacks below run on the
        // worker thread.
        var disp = Application.Current?.Dispatcher;
        HashReputationService.ImportResult result;
        try
        {
            // Log lines go to HashRepLog and to the progress text. Percentage callbacks switch to
            // a determinate bar, so pct 42.7 with 1234567 statements shows "Converting 43% ·
            // 1,234,567 records loaded". BeginInvoke does not wait, so the worker is never blocked
            // by the UI.
            result = await Task.Run(() => _hashRep.ImportSqlDump(schemaPath, dataPath, dest,
                line => disp?.BeginInvoke(() => { HashRepLog.Add($"[{DateTime.Now:HH:mm:ss}] {line}"); HashScanProgressText = line; }),
                (pct, stmts) => disp?.BeginInvoke(() => { HashScanIndeterminate = false; HashScanProgress = pct; HashScanProgressText = $"Converting {pct:F0}%  ·  {stmts:N0} records loaded"; }),
                token));
        }
        catch (Exception ex) { result = new HashReputationService.ImportResult(false, 0, 0, "Import failed: " + ex.Message); }

        // After the await, the code resumes on the UI thread. The flags are reset, and the source
        // is disposed and set to null, so a later Cancel finds nothing to cancel.
        HashImporting = false;
        HashScanIndeterminate = false;
        HashScanProgressText = "";
        _hashImportCts?.Dispose(); _hashImportCts = null;
        HashRepLog_Add(result.Message);
        if (!result.Ok) { MessageBox.Show(result.Message, "Import SQL dump", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // As in the list import, the import time is stamped and the new file is selected only on
        // success. The user then chooses between making it active and only refreshing the panel.
        HashDbLastImported = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        SelectedHashDbPath = dest;
        var activate = MessageBox.Show(result.Message + "\n\nSet this database as the active one for hash lookups?",
            "Import complete", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (activate == MessageBoxResult.Yes) SetActiveHashDb();
        else RefreshDbInfo(dest, "import");
    }

    /// <summary>Suggest a database file name based on the dump name (RDS_2025.12.1_modern_delta.sql → nsrl_known_software.db).</summary>
    private static string SuggestDbName(string dataPath)
    {
        // Every "_delta" is removed regardless of case. Examples: "RDS_modern_delta.sql" gives
        // "nsrl_known_software.db", and "malware_delta.sql" gives "malware.db".
        var baseName = Path.GetFileNameWithoutExtension(dataPath).Replace("_delta", "", StringComparison.OrdinalIgnoreCase);
        if (baseName.Contains("RDS", StringComparison.OrdinalIgnoreCase)) return "nsrl_known_software.db";
        // A name with nothing before its extension, such as ".sql", leaves an empty base and gets
        // "hashes.db".
        return string.IsNullOrWhiteSpace(baseName) ? "hashes.db" : baseName + ".db";
    }

    private void ToggleScan(string mode)
    {
        // Any toggle stops a running scan, but CanExecute leaves only the running mode's button
        // enabled.
        if (HashScanning) { StopHashScan(); return; }

        // Each gatherer receives the scan's token and yields a path, a process id and a display
        // name for every file to hash.
        Func<CancellationToken, IEnumerable<(string path, int pid, string name)>> gatherer;
        string modeLabel;
        switch (mode)
        {
            case "Active":
                modeLabel = "active processes";
                // Active mode ignores the token. It keeps only collected entries that have a path
                // and materialises them with ToList, so collection happens when the gatherer is
                // called.
                gatherer = _ => _collector.Collect(true)
                    .Where(p => p.HasPath)
                    .Select(p => (p.Path!, p.Pid, p.Name))
                    .ToList();
                break;
            case "Critical":
                modeLabel = "critical areas";
                // File modes report pid 0 and use the file name as the name. Enumeration is lazy
                // and receives the token.
                gatherer = token => EnumerateExecutables(CriticalRoots(), 20000, token).Select(f => (f, 0, Path.GetFileName(f)));
                break;
            default:
                // Any mode other than "Active" or "Critical" is normalised to "Full", so the mode
                // passed on matches its label.
                mode = "Full";
                modeLabel = "full system";
                gatherer = token => EnumerateExecutables(AllFixedDriveRoots(), 80000, token).Select(f => (f, 0, Path.GetFileName(f)));
                break;
        }

        RunHashScanAsync(mode, modeLabel, gatherer);
    }

    private void StopHashScan()
    {
        HashRepLog_Add("Stopping scan...");
        // This only signals the token, so the scan stops when its own code notices. Any exception
        // from Cancel is ignored.
        try { _hashScanCts?.Cancel(); } catch { }
    }

}
