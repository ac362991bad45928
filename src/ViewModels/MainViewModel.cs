/*
 * MainViewModel holds the state behind each section of the app: process scans, history, drivers,
 * browser extensions, firewall, hash reputation, network, real-time watching, audits, startup
 * items, services, trust lists and WMI. Each feature gets its own service instance, observable
 * collections and backing fields. The constructor follows a fixed order. It loads settings and
 * saved history, wraps Processes and History in default collection views with filter predicates,
 * and builds the process-scan and export commands. It then runs one Initialize method per feature,
 * writes startup log lines and finally starts real-time watching.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;

namespace SysSignInspectorPro.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Created lazily by the ClearSearchCommand getter on its first read and reused on every later
    /// read.
    /// </summary>
    private ICommand? _clearSearchCommand;
    /// <summary>
    /// Fixed explanatory text for the Could Not Verify status, exposed as a public constant so it
    /// is readable without an instance.
    /// </summary>
    public const string CouldNotVerifyHelp = "Could Not Verify does not mean the file is malicious. It means the application could not confirm the digital signature because the process path was unavailable, access was denied, the process was protected, or verification failed.";

    // Services
    private readonly ProcessCollectorService _collector = new();
    /// <summary>
    /// Every service is created once with new() and held in a readonly field, so each lives exactly
    /// as long as this view model.
    /// </summary>
    private readonly SignatureService _signature = new();
    private readonly LocationService _location = new();
    private readonly HashService _hash = new();
    private readonly ReportService _report = new();
    private readonly SettingsService _settingsService = new();
    private readonly HistoryService _historyService = new();
    private readonly HashBaselineService _hashBaseline = new();

    // Data
    public ObservableCollection<ProcessRecord> Processes { get; } = new();
    /// <summary>
    /// Log() appends lines here, and ClearLogCommand empties it. The command is only enabled while
    /// it has entries.
    /// </summary>
    public ObservableCollection<string> LogEntries { get; } = new();
    /// <summary>
    /// Filled from HistoryService in the constructor before HistoryView wraps it, so the view
    /// starts with the saved summaries.
    /// </summary>
    public ObservableCollection<ScanSummary> History { get; } = new();

    /// <summary>
    /// The first entry, "All processes", matches the initial _selectedFilter and the fallback
    /// FilterCardCommand uses when given a null parameter.
    /// </summary>
    public string[] FilterOptions { get; } = new[]
    {
        "All processes", "Valid", "Invalid", "Unsigned", "Could Not Verify",
        "Suspicious Locations", "Needs Review", "Critical Windows Processes",
        "Whitelisted", "Blocklisted"
    };

    public AppSettings Settings { get; }

    /// <summary>
    /// Assigned once in the constructor as the default view of Processes. Changing SelectedFilter
    /// or SearchText refreshes it so FilterPredicate is re-evaluated.
    /// </summary>
    public ICollectionView ProcessesView { get; }
    /// <summary>
    /// Initialized with null! only to satisfy nullable analysis; the constructor assigns the real
    /// view before anything else uses it.
    /// </summary>
    public ICollectionView HistoryView { get; private set; } = null!;

    private string _selectedFilter = "All processes";
    public string SelectedFilter
    {
        get => _selectedFilter;
        // The follow-up work runs only when Set reports a change, so assigning the same filter
        // again causes no refresh. Refresh comes first so that the showing text and selected-row
        // text are computed from the newly filtered view.
        set { if (Set(ref _selectedFilter, value)) { ProcessesView.Refresh(); UpdateShowingText(); UpdateSelectedRow(); } }
    }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // HasSearchText is derived from SearchText and has no setter, so its change notification
        // is raised here by hand. Without it, anything bound to HasSearchText would not update
        // when the text is typed or cleared.
        set { if (Set(ref _searchText, value)) { OnPropertyChanged(nameof(HasSearchText)); ProcessesView.Refresh(); UpdateShowingText(); UpdateSelectedRow(); } }
    }

    public bool HasSearchText => !string.IsNullOrEmpty(SearchText);
    /// <summary>
    /// The command assigns an empty string through the SearchText setter. Clearing therefore also
    /// refreshes the view and raises HasSearchText, which becomes false.
    /// </summary>
    public ICommand ClearSearchCommand => _clearSearchCommand ?? (_clearSearchCommand = new RelayCommand(_ => SearchText = ""));

    // ---------------- Selection (multi-select) ----------------
    private int _checkedCount;

    // ---------------- Bulk actions on checked rows ----------------
    private ICommand? _clearChecksCommand;

    private ProcessRecord? _selectedProcess;

    private string _showingText = "Showing 0 processes";
    private string _selectedRowText = "";
    private string _currentSection = "Dashboard";

    private bool _isScanning;
    private string _statusText = "Ready";
    private string _scanPercentText = "0%";
    private double _scanProgressValue;
    private string _scanPhaseText = "";
    private string _scanCountText = "";
    private string _scanCurrentFile = "";
    private string _scanElapsedText = "00:00:00";
    private string _scanRemainingText = "--:--:--";
    private string _lastScanText = "Never";
    /// <summary>
    /// Declared nullable and not assigned in the constructor, so it starts as null.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    /// <summary>
    /// All scan counters start at zero until a scan sets them.
    /// </summary>
    private int _totalScanned, _validCount, _invalidCount, _unsignedCount, _couldNotVerifyCount,
        _whitelistedFoundCount, _blocklistedFoundCount, _suspiciousCount, _criticalWarningCount, _hashChangedCount, _needsReviewCount, _blockedCount;

    /// <summary>
    /// Evaluated once when the instance is created. The constructor calls IsElevated again
    /// separately to choose its startup log message.
    /// </summary>
    public bool IsElevatedMode { get; } = IsElevated();

    // File verification
    private string _fileToVerifyPath = "";
    private ProcessRecord? _verifiedFile;

    // History filters
    public string[] HistoryModuleFilters { get; } = new[]
    {
        AllModulesFilter, "System Scan", "Real-time Protection",
        "Local Hash Reputation", "Driver / Rootkit Audit", "Remote Access & Users Audit",
        "Network Monitor", "DNS & Hosts Monitor", "Firewall Manager",
        "Startup Manager", "Startup Folders", "Scheduled Tasks", "Services", "WMI Persistence", "Browser Extensions"
    };
    /// <summary>
    /// Used as the first entry of HistoryModuleFilters and as the initial value of
    /// _historyModuleFilter.
    /// </summary>
    public const string AllModulesFilter = "All Modules";
    /// <summary>
    /// Starts on the first HistoryModuleFilters entry, so history is not narrowed by module until
    /// the user picks one.
    /// </summary>
    private string _historyModuleFilter = AllModulesFilter;

    private string _historySearch = "";

    private readonly DriverRootkitAuditService _driverService = new();

    public ObservableCollection<DriverAuditItem> Drivers { get; } = new();
    public ObservableCollection<string> DriverTimeline { get; } = new();
    public ObservableCollection<RootkitIndicator> RootkitIndicators { get; } = new();

    public string[] DriverFilterOptions { get; } = new[]
    {
        "All drivers", "Signed", "Secure", "Unsigned", "Suspicious",
        "Hidden / Unknown", "Boot-start", "Hook alerts", "Critical"
    };

    private string _selectedDriverFilter = "All drivers";
    private string _driverSearchText = "";
    private DriverAuditItem? _selectedDriver;
    private bool _isAuditing;
    /// <summary>
    /// Shown until a driver audit has run.
    /// </summary>
    private string _driverShowingText = "No audit run yet.";

    private int _loadedDriversCount, _signedDriversCount, _unsignedDriversCount, _hiddenUnknownCount,
        _kernelHookAlerts, _bootStartCount, _criticalRisks;

    private readonly BrowserExtensionsService _extensions = new();

    public ObservableCollection<BrowserExtensionItem> AllExtensions { get; } = new();
    private BrowserExtensionItem? _selectedExtension;

    private string _extSummary = "Press Refresh to scan browser extensions.";
    private string _extBrowserFilter = "All";
    private string _extStatusFilter = "All Status";
    private string _extSearch = "";
    private bool _extLoading;

    public string[] ExtStatusFilters { get; } = new[] { "All Status", "Enabled", "Disabled", "Suspicious", "High Risk" };
    /// <summary>
    /// Has a private setter, so only this class can replace the listed browser names.
    /// </summary>
    public string ExtBrowsersList { get; private set; } = "Chrome, Edge, Firefox";

    private readonly FirewallService _fw = new();

    public ObservableCollection<FirewallRuleItem> FirewallRules { get; } = new();
    public ObservableCollection<string> FwLog { get; } = new();

    private string _fwActiveProfiles = "-";
    private string _fwSummary = "Press Refresh Firewall to load rules.";
    /// <summary>
    /// These three flags all start false.
    /// </summary>
    private bool _fwOn, _fwStatsByType, _fwLoading;
    private FirewallRuleItem? _selectedFirewallRule;
    private string _fwResultText = "";
    private string _fwTab = "Rules";

    public string[] FwDirectionFilters { get; } = new[] { "All", "Inbound", "Outbound" };
    public string[] FwActionFilters { get; } = new[] { "All", "Allow", "Block" };
    public string[] FwProfileFilters { get; } = new[] { "All", "Domain", "Private", "Public" };
    public string[] FwRiskFilters { get; } = new[] { "All", "Low", "Medium", "High" };
    /// <summary>
    /// Every firewall filter starts at "All", which is also the first entry of each matching filter
    /// array, and the search starts empty.
    /// </summary>
    private string _fwDirectionFilter = "All", _fwActionFilter = "All", _fwProfileFilter = "All", _fwRiskFilter = "All", _fwSearch = "";

    private readonly HashReputationService _hashRep = new();

    public ObservableCollection<HashReputationResult> HashResults { get; } = new();
    public ObservableCollection<string> HashRepLog { get; } = new();

    public const string HashRepStatusLine = "Offline hash lookup active • No files uploaded • No internet query during local scan";
    public const string HashRepSafetyWarning = "Hash not found in the local database does not mean the file is safe.";
    private HashReputationResult? _selectedHashResult;
    private int _hashesChecked, _knownMalicious, _knownSoftware, _notFound;
    private long _hashDbRecords, _hashDbMalicious, _hashDbSoftware;
    private string _hashDbStatusText = "No database";
    private string _hashDbLastUpdated = "-";
    private string _selectedHashDbPath = "";
    private string _hashDbType = "-";
    private string _hashDbLastImported = "-";
    private string _hashDbLastValidated = "-";
    private string _hashDbHealth = "Missing";
    /// <summary>
    /// Both hash busy flags start false.
    /// </summary>
    private bool _hashScanning, _hashImporting;
    private CancellationTokenSource? _hashImportCts;
    private string _hashActiveScanMode = "";
    private double _hashScanProgress;
    private bool _hashScanIndeterminate;
    private string _hashScanProgressText = "";
    private CancellationTokenSource? _hashScanCts;
    private const int HashDisplayCap = 25000;

    private readonly NetworkIntegrityService _netIntegrity = new();

    public ObservableCollection<NetworkIntegrityItem> NetItems { get; } = new();

    private string _netSummary = "Press Refresh to scan network integrity.";
    private NetworkIntegrityItem? _selectedNetItem;
    private bool _netLoading;

    private readonly NetworkMonitorService _network = new();
    private System.Windows.Threading.DispatcherTimer? _netTimer;
    private readonly NetworkUsageTracker _usageTracker = new();
    public string[] UsageWindowOptions { get; } = new[] { "Last 1 hour", "Last 24 hours", "Last 7 days" };
    private string _selectedUsageWindow = "Last 24 hours";
    /// <summary>
    /// The case-insensitive comparer makes keys that differ only in letter case share one cached
    /// status and publisher pair.
    /// </summary>
    private readonly Dictionary<string, (SignatureStatus Status, string Publisher)> _netSigCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive, so the same value written in different letter case counts once.
    /// </summary>
    private readonly HashSet<string> _blockedIps = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<int> _prevListeningPorts = new();
    /// <summary>
    /// Uses the default comparer, so unlike its neighbours these keys are compared
    /// case-sensitively.
    /// </summary>
    private readonly HashSet<string> _alertedConnections = new();
    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any real timestamp.
    /// </summary>
    private DateTime _lastSpikeAlert = DateTime.MinValue;

    public ObservableCollection<NetworkConnection> Connections { get; } = new();
    public ObservableCollection<NetworkAlert> NetworkAlerts { get; } = new();

    public string[] NetworkFilterOptions { get; } = new[]
    {
        "All connections", "Normal", "Warning", "Suspicious", "Blocked", "Listening", "Established"
    };

    private string _selectedNetworkFilter = "All connections";
    private string _networkSearchText = "";
    private bool _netRefreshing;

    public string[] RefreshIntervalOptions { get; } = new[] { "2 sec", "5 sec", "10 sec", "30 sec" };
    /// <summary>
    /// Starts on the first RefreshIntervalOptions entry.
    /// </summary>
    private string _selectedRefreshInterval = "2 sec";
    private bool _autoRefreshNetwork = true;

    private NetworkConnection? _selectedConnection;
    private string _networkShowingText = "No connections yet.";
    private int _activeConnections, _uniqueRemoteIps, _blockedConnections, _listeningPorts, _suspiciousConnections;
    private string _uploadDisplay = "0 KB/s";
    private string _downloadDisplay = "0 KB/s";

    private const int MaxSamples = 60;
    private readonly List<double> _upSamples = new();
    private readonly List<double> _downSamples = new();
    /// <summary>
    /// These are WPF Freezable objects created along with the view model, so they belong to the
    /// thread that constructs it.
    /// </summary>
    private System.Windows.Media.PointCollection _uploadPoints = new();
    private System.Windows.Media.PointCollection _downloadPoints = new();

    private System.Windows.Threading.DispatcherTimer? _rtTimer;
    /// <summary>
    /// The real-time sets and the pending dictionary all compare keys without regard to letter
    /// case.
    /// </summary>
    private HashSet<string> _rtBaseline = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _rtHandled = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _rtSeenOnce = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, int> _rtPending = new(StringComparer.OrdinalIgnoreCase);
    private const int CouldNotVerifyMaxRetries = 2;
    private bool _rtScanning;

    public ObservableCollection<string> RealtimeLog { get; } = new();
    private bool _isRealtimeActive, _rtAlsoBlockExecution, _rtAlsoBlockHash;
    private string _baselineInfo = "No snapshot taken yet.";
    private int _rtNewSeen, _rtSuspicious, _rtBlocked;
    /// <summary>
    /// All three watch flags start true, so unsigned, invalid and Could Not Verify results are all
    /// watched by default.
    /// </summary>
    private bool _rtWatchUnsigned = true, _rtWatchInvalid = true, _rtWatchCouldNotVerify = true;

    private readonly RemoteAccessAuditService _audit = new();

    public ObservableCollection<RemoteAccessAuditItem> AuditItems { get; } = new();

    private string _auditSummary = "Press Refresh to run the audit.";
    private RemoteAccessAuditItem? _selectedAudit;
    private bool _auditLoading;
    private string _auditTab = "Overview";

    private readonly ScheduledTasksService _scheduledTasks = new();

    public ObservableCollection<ScheduledTaskItem> ScheduledTaskItems { get; } = new();

    private string _scheduledTasksSummary = "Press Refresh to list scheduled tasks.";
    private ScheduledTaskItem? _selectedScheduledTask;
    private bool _scheduledTasksLoading;

    private readonly WindowsServicesService _servicesSvc = new();

    public ObservableCollection<ServiceItem> ServiceItems { get; } = new();
    private ServiceItem? _selectedService;
    private bool _servicesLoading;

    private readonly StartupItemsService _startupService = new();

    public ObservableCollection<StartupItem> StartupItems { get; } = new();

    private string _startupSummary = "Press Refresh to list startup items.";
    private readonly StartupFoldersService _startupFolders = new();

    public ObservableCollection<StartupFolderItem> StartupFolderItems { get; } = new();

    private string _startupFoldersSummary = "Press Refresh to list Startup folder items.";
    private StartupFolderItem? _selectedStartupFolderItem;
    private bool _startupFoldersLoading;

    private readonly TrustListService _trustService = new();
    private readonly ProtectedListService _protectedList = new();
    /// <summary>
    /// This is a second FirewallService instance, separate from _fw, and held in its own field.
    /// </summary>
    private readonly FirewallService _firewall = new();
    private readonly AppLockerService _appLocker = new();
    private readonly WdacService _wdac = new();

    public ObservableCollection<WhitelistEntry> Whitelist { get; } = new();
    public ObservableCollection<BlocklistEntry> Blocklist { get; } = new();

    /// <summary>
    /// Hash and path lookups are case-insensitive, so keys differing only in letter case resolve to
    /// the same entry.
    /// </summary>
    private Dictionary<string, WhitelistEntry> _wlByHash = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, WhitelistEntry> _wlByPath = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, BlocklistEntry> _blByHash = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _trustLock = new();

    private WhitelistEntry? _selectedWhitelistEntry;
    private BlocklistEntry? _selectedBlocklistEntry;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool _wdacEnforce;
    public const string BlocklistHelp = "Blocklist marks a file as untrusted inside SysSign Inspector Pro. Block network access uses Windows Firewall and prevents the file from connecting to the network. Block execution uses AppLocker and prevents Windows from running the file. Firewall does not stop a file from opening. AppLocker is required for execution blocking.";

    private readonly WmiPersistenceService _wmi = new();

    public ObservableCollection<WmiPersistenceItem> WmiItems { get; } = new();

    private string _wmiSummary = "Press Refresh to scan WMI persistence objects.";
    private WmiPersistenceItem? _selectedWmiItem;
    private bool _wmiLoading;

    // ---------------- Constructor ----------------
    public MainViewModel()
    {
        // Settings are loaded before anything else because the next lines, and the full-scan
        // command's collector delegate, read values from them.
        Settings = _settingsService.Load();
        // Subscribing here sends every later settings change to OnSettingsChanged for as long as
        // this view model lives.
        Settings.PropertyChanged += OnSettingsChanged;
        // Applies the saved start-with-Windows choice at every launch.
        StartupManager.Apply(Settings.StartWithWindows);

        foreach (var h in _historyService.Load()) History.Add(h);

        HistoryView = CollectionViewSource.GetDefaultView(History);
        // Assigning Filter makes the view evaluate HistoryFilter for each summary. The source
        // History collection is not changed.
        HistoryView.Filter = HistoryFilter;

        ProcessesView = CollectionViewSource.GetDefaultView(Processes);
        ProcessesView.Filter = FilterPredicate;
        // Added or removed rows change the visible set, so the showing text, the selected-row text
        // and the AllVisibleChecked notification are refreshed together.
        ProcessesView.CollectionChanged += (_, _) =>
        {
            UpdateShowingText();
            UpdateSelectedRow();
            OnPropertyChanged(nameof(AllVisibleChecked));
        };

        // A null parameter falls back to "Dashboard", so the command always leaves a section name
        // set.
        NavigateCommand = new RelayCommand(p => CurrentSection = p?.ToString() ?? "Dashboard");
        // A null parameter falls back to "All processes". The assignment goes through the
        // SelectedFilter setter, so the view refreshes when the value actually changes.
        FilterCardCommand = new RelayCommand(p => SelectedFilter = p?.ToString() ?? "All processes");
        // Both scan commands share RunScanAsync and differ only in the label, the status message
        // and the collector delegate they pass. The delegate is not run here, only when
        // RunScanAsync calls it. CanExecute requires !IsScanning, so a second scan cannot start
        // while one is running. Errors are passed to OnCommandError.
        StartFullScanCommand = new AsyncRelayCommand(_ => RunScanAsync("Full scan", "Starting full system scan...",
            () => _collector.Collect(Settings.IncludeUserProcesses)), _ => !IsScanning, OnCommandError);
        // This command is plain and not async, and it has no CanExecute condition, so it stays
        // enabled while a scan is running.
        StartOrCancelScanCommand = new RelayCommand(_ => ToggleFullScan());
        ScanCriticalCommand = new AsyncRelayCommand(_ => RunScanAsync("Critical processes", "Scanning critical system processes...",
            () => _collector.CollectCritical()), _ => !IsScanning, OnCommandError);
        // Like the scan commands, it is disabled while IsScanning is true.
        VerifyWinlogonCommand = new AsyncRelayCommand(_ => VerifyWinlogonAsync(), _ => !IsScanning, OnCommandError);
        // A ProcessRecord passed as the parameter wins. Any other parameter, including null, falls
        // back to SelectedProcess, and CanExecute applies the same fallback. For example, a row
        // button passes its own record, while a toolbar button with no parameter acts on the
        // selected row.
        VerifySelectedCommand = new AsyncRelayCommand(p => VerifySingleAsync(p as ProcessRecord ?? SelectedProcess),
            p => (p as ProcessRecord ?? SelectedProcess) != null && !IsScanning, OnCommandError);
        // All three format exports are enabled only when Processes has at least one row. The
        // string argument selects the format.
        ExportCsvCommand = new AsyncRelayCommand(_ => ExportAsync("csv"), _ => Processes.Count > 0, OnCommandError);
        ExportHtmlCommand = new AsyncRelayCommand(_ => ExportAsync("html"), _ => Processes.Count > 0, OnCommandError);
        ExportJsonCommand = new AsyncRelayCommand(_ => ExportAsync("json"), _ => Processes.Count > 0, OnCommandError);
        // Uses the same parameter-or-SelectedProcess fallback as VerifySelectedCommand, but it is
        // not blocked while a scan is running.
        ExportSelectedCommand = new AsyncRelayCommand(p => ExportDetailsAsync(p as ProcessRecord ?? SelectedProcess),
            p => (p as ProcessRecord ?? SelectedProcess) != null, OnCommandError);
        // These three commands use the same fallback but have no CanExecute check, so they may run
        // with a null record.
        OpenLocationCommand = new RelayCommand(p => OpenLocation(p as ProcessRecord ?? SelectedProcess));
        CopyHashCommand = new RelayCommand(p => CopyHash(p as ProcessRecord ?? SelectedProcess));
        CheckVirusTotalCommand = new RelayCommand(p => OpenVirusTotal(p as ProcessRecord ?? SelectedProcess));
        OpenReportFolderCommand = new RelayCommand(_ => OpenReportFolder());
        BrowseReportFolderCommand = new RelayCommand(_ => BrowseReportFolder());
        // Enabled only while History has entries.
        ClearHistoryCommand = new RelayCommand(_ => ClearHistory(), _ => History.Count > 0);
        ClearLogCommand = new RelayCommand(_ => LogEntries.Clear(), _ => LogEntries.Count > 0);
        BrowseFileCommand = new RelayCommand(_ => BrowseFileToVerify());
        // Enabled only when FileToVerifyPath contains something other than whitespace. For
        // example, a path of "   " keeps the command disabled.
        VerifyFileCommand = new AsyncRelayCommand(_ => VerifyChosenFileAsync(), _ => !string.IsNullOrWhiteSpace(FileToVerifyPath), OnCommandError);
        // Both dialog exports call ExportWithDialogAsync: false here and true for the filtered
        // command below. Both are enabled only while Processes has rows.
        ExportAllCommand = new AsyncRelayCommand(_ => ExportWithDialogAsync(false), _ => Processes.Count > 0, OnCommandError);
        ExportFilteredCommand = new AsyncRelayCommand(_ => ExportWithDialogAsync(true), _ => Processes.Count > 0, OnCommandError);

        // Feature initialization runs after the settings, history, collection views and core
        // commands are in place, one Initialize call per feature in this order.
        InitializeTrustFeatures();
        InitializeRealtime();
        InitializeStartup();
        InitializeDriverAudit();
        InitializeNetwork();
        InitializeHashReputation();
        InitializeStartupFolders();
        InitializeScheduledTasks();
        InitializeServices();
        InitializeWmi();
        InitializeExtensions();
        InitializeNetIntegrity();
        InitializeRemoteAccess();
        InitializeFirewall();

        // Sets the showing text once for the initial empty process list, because no collection
        // change has fired yet.
        UpdateShowingText();
        Log("SysSign Inspector Pro v2.0 ready.");
        // Picks the message from a fresh IsElevated call.
        Log(IsElevated()
            ? "Running with administrator privileges - full process visibility."
            : "Running as standard user - some system process paths may be hidden. Run as Administrator for full visibility.");
        // Real-time watching starts last, after every feature has been initialized and the startup
        // log lines have been written.
        StartRealtime();
    }
}
