/*
 * Adds scheduled-task risk rules and actions, Windows service listing and control, and
 * startup-entry management to the main view model. Services are enumerated and enriched with
 * location, signature, publisher, hash and a risk level on a background thread. Once that finishes
 * they are copied into ServiceItems, and the count properties are re-raised. Each user action
 * resolves its target item, asks for confirmation where needed, calls the matching service object,
 * logs the outcome and, on an access failure while not elevated, routes through EnsureElevated.
 * InitializeServices and InitializeStartup create the commands and start the first loads, so the
 * command properties are null until they run.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using SysSignInspectorPro.Views;

namespace SysSignInspectorPro.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Checks run in a fixed order and the first match wins. The script-host, LOLBin and
    /// missing-target checks apply even to validly signed tasks. The location, publisher, name and
    /// frequency checks below apply only to unsigned tasks that run an executable, so a signed task
    /// or one with no executable action (a COM handler) that passes the first three is Normal.
    /// </summary>
    private static (StartupRisk Risk, string Reason) ClassifyTaskRisk(ScheduledTaskItem item)
    {
        // An empty name when there is no action path makes every executable-name test below fail.
        // For example, C:\Windows\System32\WindowsPowerShell\v1.0\PowerShell.exe becomes
        // "powershell.exe".
        var exe = item.ActionPath == null ? "" :
            System.IO.Path.GetFileName(item.ActionPath).ToLowerInvariant();
        // Lowercasing once lets the plain Contains checks below match regardless of case.
        var args = item.Arguments.ToLowerInvariant();
        // Only a Valid status counts as signed; every other status, including Unknown, is treated
        // as unsigned.
        var signed = item.Signature == SignatureStatus.Valid;

        bool scriptHost = exe is "powershell.exe" or "pwsh.exe";
        // These are substring tests, so "-NoProfile" matches "-nop" and "-WindowStyle Hidden"
        // matches "hidden". Arguments longer than 200 characters are enough on their own to mark
        // the task High risk.
        if (scriptHost && (args.Contains("hidden") || args.Contains("bypass") ||
            args.Contains("-enc") || args.Contains("encodedcommand") || args.Contains("-nop") ||
            args.Contains("downloadstring") || args.Contains("iex") || args.Length > 200))
            return (StartupRisk.HighRisk, "PowerShell run with hidden/bypass/encoded or obfuscated arguments.");
        // PowerShell with none of the markers above is not in this list, so it falls through to
        // the later checks.
        if (exe is "cmd.exe" or "wscript.exe" or "cscript.exe" or "mshta.exe" or "rundll32.exe" or "regsvr32.exe")
            return (StartupRisk.Suspicious, $"Runs through {exe} (commonly abused for persistence).");
        // Applies only when the task has an executable action whose file is missing.
        if (item.HasAction && !item.ActionExists)
            return (StartupRisk.Suspicious, "The task's target executable does not exist.");

        bool userPath = item.ActionPath != null && (
            item.ActionPath.Contains("\\appdata\\", StringComparison.OrdinalIgnoreCase) ||
            item.ActionPath.Contains("\\temp\\", StringComparison.OrdinalIgnoreCase) ||
            item.ActionPath.Contains("\\downloads\\", StringComparison.OrdinalIgnoreCase) ||
            item.ActionPath.Contains("\\users\\", StringComparison.OrdinalIgnoreCase));

        // A path is suspicious if either the location classifier flags it or the user-path
        // substring test does.
        bool suspiciousLoc = item.Location == LocationStatus.Suspicious || userPath;
        // Exact, case-sensitive match against the placeholder publisher values.
        bool unknownPublisher = item.Publisher is "Unknown" or "-" or "";
        // RunAs must equal "SYSTEM" exactly, including case.
        bool systemAsUser = item.RunAs == "SYSTEM" && userPath;
        // Repeat intervals from 1 to 15 minutes count as frequent; 0 or less means the task does
        // not repeat.
        bool frequent = item.RepeatMinutes > 0 && item.RepeatMinutes <= 15;
        bool genericSuspiciousName = HasGenericSuspiciousName(item.Name);

        // Inside this block, earlier checks take priority, so a SYSTEM task in a user path gets
        // that reason even if it also has an unknown publisher.
        if (!signed && item.HasAction)
        {
            if (systemAsUser)
                return (StartupRisk.Suspicious, "Runs as SYSTEM from a user-writable path and is not validly signed.");
            if (unknownPublisher)
                return (StartupRisk.Suspicious, "Unknown publisher and not validly signed.");
            if (suspiciousLoc)
                return (StartupRisk.Suspicious, "Runs from a suspicious location (AppData/Temp/Downloads) and not validly signed.");
            if (genericSuspiciousName && (suspiciousLoc || unknownPublisher))
                return (StartupRisk.Suspicious, "Generic suspicious task name pointing to a user/temporary path.");
            // Reached only when the path and publisher raised nothing.
            if (frequent)
                return (StartupRisk.Suspicious, "Runs every few minutes and is not validly signed.");
        }
        // Normal tasks carry an empty reason string.
        return (StartupRisk.Normal, "");
    }

    /// <summary>
    /// Spaces are removed before matching, so "Windows Update Helper" becomes "windowsupdatehelper"
    /// and matches.
    /// </summary>
    private static bool HasGenericSuspiciousName(string name)
    {
        var n = name.Replace(" ", "").ToLowerInvariant();
        return n.Contains("updatehelper") || n.Contains("systemcleanup") || n.Contains("windowsupdatehelper") ||
               n.Contains("updaterhelper") || n.Contains("svchost") || n.Contains("taskhelper");
    }

    // ---------------- scheduler actions ----------------

    private void ToggleScheduledTask(ScheduledTaskItem item)
    {
        if (item == null) return;
        // The state is captured before the change so the dialog verb and the log wording describe
        // the transition being requested.
        bool currentlyEnabled = item.Enabled;
        string verb = currentlyEnabled ? "Disable" : "Enable";

        var title = $"{verb} scheduled task";
        // This explanation is shown only when disabling; enabling gets the sentence in the other
        // branch.
        var consequence = $"The task is only disabled (not deleted) and can be re-enabled at any time.";
        var body = $"{verb} the scheduled task '{item.Name}'?\n\nLocation: {item.TaskFolder}\nRuns as: {item.RunAs}\n\n" +
                   (currentlyEnabled ? consequence : "The task will be allowed to run again on its trigger.");
        // If the user declines, the task is left untouched and nothing is logged.
        if (!ConfirmDialog.Ask(title, body, verb)) return;

        // Requests the opposite of the captured state.
        var (ok, message) = _scheduledTasks.SetEnabled(item, !currentlyEnabled);
        if (ok)
        {
            Log($"Scheduled task '{item.Name}' {(currentlyEnabled ? "disabled" : "enabled")}.");
            // The summary is refreshed only after a successful change.
            UpdateScheduledTasksSummary();
        }
        else
        {
            Log($"Could not change task '{item.Name}': {message}");
            // A failure message mentioning "administrator" while not elevated leads to the
            // elevation prompt. Any other failure, or any failure when already elevated, is shown
            // in a message box.
            if (!IsElevatedMode && message.Contains("administrator", StringComparison.OrdinalIgnoreCase))
                EnsureElevated($"Changing the scheduled task '{item.Name}'");
            else
                MessageBox.Show(message, "Scheduled Tasks", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenTaskScheduler()
    {
        // UseShellExecute lets the shell open the .msc file through its file association.
        try { Process.Start(new ProcessStartInfo("taskschd.msc") { UseShellExecute = true }); }
        catch (Exception ex) { Log($"Could not open Task Scheduler: {ex.Message}"); }
    }

    private void OpenTaskFileLocation(ScheduledTaskItem item)
    {
        // Covers both a null item and an item whose path could not be resolved.
        if (item?.ActionPath == null) { Log("This task has no resolvable file path."); return; }
        try
        {
            if (System.IO.File.Exists(item.ActionPath))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{item.ActionPath}\"") { UseShellExecute = true });
            else Log("The task's target file does not exist on disk.");
        }
        catch (Exception ex) { Log($"Could not open file location: {ex.Message}"); }
    }

    private void TrustScheduledTask(ScheduledTaskItem item, bool toWhitelist)
    {
        if (item == null) return;
        // Whitelist and blocklist entries are keyed by hash, so an item without one cannot be
        // added.
        if (string.IsNullOrEmpty(item.Sha256))
        {
            MessageBox.Show("This task has no SHA256 hash (its target could not be read), so it cannot be added by hash.",
                toWhitelist ? "Add to Whitelist" : "Add to Blocklist", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Copies the task's identity fields into a ProcessRecord so AddToWhitelist and
        // AddToBlocklist treat it like a process entry.
        var rec = new ProcessRecord
        {
            Name = item.Name,
            Path = item.ActionPath,
            Sha256 = item.Sha256,
            Publisher = item.Publisher,
            Signature = item.Signature,
            Location = item.Location
        };
        if (toWhitelist) AddToWhitelist(rec); else AddToBlocklist(rec);
    }

    public ServiceItem SelectedService { get => _selectedService; set => Set(ref _selectedService, value); }
    public bool ServicesLoading { get => _servicesLoading; set => Set(ref _servicesLoading, value); }

    /// <summary>
    /// These counts rescan ServiceItems on every read and do not raise change notifications
    /// themselves, so RaiseServicesCounts must be called after the list changes.
    /// </summary>
    public int ServicesTotal => ServiceItems.Count;
    public int ServicesRunning => ServiceItems.Count(s => s.IsRunning);
    public int ServicesAutomatic => ServiceItems.Count(s => s.StartMode.Equals("Auto", StringComparison.OrdinalIgnoreCase));
    public int ServicesDisabled => ServiceItems.Count(s => s.IsDisabled);
    /// <summary>
    /// Only High-risk services are counted as suspicious; Medium is not.
    /// </summary>
    public int ServicesSuspicious => ServiceItems.Count(s => s.Risk == ServiceRisk.High);
    public int ServicesUnsigned => ServiceItems.Count(s => !s.Signed);

    public ICommand RefreshServicesCommand { get; private set; }
    public ICommand StartServiceCommand { get; private set; }
    public ICommand StopServiceCommand { get; private set; }
    public ICommand RestartServiceCommand { get; private set; }
    public ICommand EnableServiceCommand { get; private set; }
    public ICommand DisableServiceCommand { get; private set; }
    public ICommand OpenServiceFileLocationCommand { get; private set; }
    public ICommand ViewServicePropertiesCommand { get; private set; }
    public ICommand CopyServiceNameCommand { get; private set; }
    public ICommand CopyServicePathCommand { get; private set; }
    public ICommand CopyServiceHashCommand { get; private set; }
    public ICommand WhitelistServiceCommand { get; private set; }
    public ICommand BlocklistServiceCommand { get; private set; }

    // ---------------- wiring ----------------

    private void InitializeServices()
    {
        // Refresh is disabled while a load is running. Manual refreshes pass record: true so they
        // are written to history, while the initial load is not. The returned task is discarded.
        RefreshServicesCommand = new RelayCommand(_ => _ = LoadServicesAsync(record: true), _ => !ServicesLoading);
        // Each action uses the item passed as the command parameter, or falls back to the selected
        // service.
        StartServiceCommand = new RelayCommand(p => ServiceControl(Resolve(p), "Start"));
        StopServiceCommand = new RelayCommand(p => ServiceControl(Resolve(p), "Stop"));
        RestartServiceCommand = new RelayCommand(p => ServiceControl(Resolve(p), "Restart"));
        EnableServiceCommand = new RelayCommand(p => ServiceControl(Resolve(p), "Enable"));
        DisableServiceCommand = new RelayCommand(p => ServiceControl(Resolve(p), "Disable"));
        OpenServiceFileLocationCommand = new RelayCommand(p => OpenServiceFileLocation(Resolve(p)));
        ViewServicePropertiesCommand = new RelayCommand(_ => OpenServicesConsole());
        CopyServiceNameCommand = new RelayCommand(p => CopyToClipboard(Resolve(p)?.Name, "service name"));
        CopyServicePathCommand = new RelayCommand(p => CopyToClipboard(Resolve(p)?.PathName, "path"));
        CopyServiceHashCommand = new RelayCommand(p => CopyToClipboard(Resolve(p)?.Sha256, "hash"));
        WhitelistServiceCommand = new RelayCommand(p => TrustService(Resolve(p), true));
        BlocklistServiceCommand = new RelayCommand(p => TrustService(Resolve(p), false));

        // The first load is started without awaiting; LoadServicesAsync catches enumeration
        // failures itself.
        _ = LoadServicesAsync();
    }

    private ServiceItem Resolve(object p) => p as ServiceItem ?? SelectedService;

    private async Task LoadServicesAsync(bool record = false)
    {
        // Setting the loading flag disables the refresh command. Clearing the list and raising the
        // counts makes the view show zeros while the load runs.
        ServicesLoading = true;
        var sw = Stopwatch.StartNew();
        ServiceItems.Clear();
        RaiseServicesCounts();

        List<ServiceItem> items;
        try
        {
            // Enumeration and per-item enrichment, including signature checks and hashing, run on
            // a pool thread. The await resumes on the calling context before ServiceItems is
            // modified.
            items = await Task.Run(() =>
            {
                var list = _servicesSvc.Enumerate();
                foreach (var s in list) EnrichService(s);
                return list;
            });
        }
        catch (Exception ex)
        {
            // On failure the list stays empty, but the loading flag is still cleared below.
            Log($"Could not read services: {ex.Message}");
            items = new List<ServiceItem>();
        }
        foreach (var s in items) ServiceItems.Add(s);
        RaiseServicesCounts();
        ServicesLoading = false;
        sw.Stop();

        // The recorded duration covers both the background enumeration and the filling of the
        // list.
        if (record)
            RecordHistory("Services", "Refresh", ServicesTotal, ServicesSuspicious,
                $"{ServicesRunning} running · {ServicesDisabled} disabled · {ServicesSuspicious} suspicious · {ServicesUnsigned} unsigned",
                sw.Elapsed.TotalSeconds);
        // Makes WPF re-evaluate CanExecute at once so the refresh command becomes enabled again
        // without waiting for user input.
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseServicesCounts()
    {
        OnPropertyChanged(nameof(ServicesTotal)); OnPropertyChanged(nameof(ServicesRunning));
        OnPropertyChanged(nameof(ServicesAutomatic)); OnPropertyChanged(nameof(ServicesDisabled));
        OnPropertyChanged(nameof(ServicesSuspicious)); OnPropertyChanged(nameof(ServicesUnsigned));
    }

    /// <summary>
    /// Enrich a service with signature, location, hash and a combined risk.
    /// Caution first: a validly signed service is not trusted on its signature
    /// alone when it lives in a suspicious location or abuses a system binary.
    /// </summary>
    private void EnrichService(ServiceItem item)
    {
        // Both a path and an existing file are needed. Otherwise the service is marked NoPath with
        // an Unknown signature, and no hash is computed.
        if (item.ExePath != null && item.FileExists)
        {
            item.Location = _location.Classify(item.ExePath);
            var result = _signature.VerifyIncludingCatalog(item.ExePath);
            item.Signature = result.Status;
            // The publisher from the signature replaces the existing one only when the existing
            // value is a placeholder and the signature supplies a real name.
            if (item.Publisher == "" || item.Publisher == "Unknown" || item.Publisher == "-")
            {
                if (!string.IsNullOrEmpty(result.Publisher) && result.Publisher != "-")
                    item.Publisher = result.Publisher;
            }
            // Blocks on the async hash, which here runs inside the background task. A null result
            // becomes empty, and a failure leaves Sha256 as it was.
            try { item.Sha256 = _hash.ComputeSha256Async(item.ExePath).GetAwaiter().GetResult() ?? ""; } catch { }
        }
        else
        {
            item.Location = LocationStatus.NoPath;
            item.Signature = SignatureStatus.Unknown;
        }

        // Risk is classified last because it reads the Signature, Location and Publisher values
        // set above.
        var (risk, reason) = ClassifyServiceRisk(item);
        item.Risk = risk;
        item.RiskReason = reason;
    }

    private static (ServiceRisk Risk, string Reason) ClassifyServiceRisk(ServiceItem item)
    {
        var exe = item.ExePath == null ? "" : System.IO.Path.GetFileName(item.ExePath).ToLowerInvariant();
        bool signed = item.Signature == SignatureStatus.Valid;
        // Substring match, so any publisher name containing "Microsoft" in any case qualifies.
        bool microsoft = item.Publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);

        bool lolbin = exe is "powershell.exe" or "pwsh.exe" or "cmd.exe" or "wscript.exe" or "cscript.exe" or "mshta.exe" or "rundll32.exe" or "regsvr32.exe";
        bool unknownPublisher = item.Publisher == "Unknown" || item.Publisher == "-" || item.Publisher == "";
        bool userPath = item.ExePath != null && (
            item.ExePath.Contains("\\appdata\\", StringComparison.OrdinalIgnoreCase) ||
            item.ExePath.Contains("\\temp\\", StringComparison.OrdinalIgnoreCase) ||
            item.ExePath.Contains("\\downloads\\", StringComparison.OrdinalIgnoreCase) ||
            item.ExePath.Contains("\\users\\", StringComparison.OrdinalIgnoreCase));
        bool suspiciousLoc = item.Location == LocationStatus.Suspicious || userPath;
        // "\program files" has no trailing backslash, so it also matches "Program Files (x86)".
        bool trustedLocation = item.ExePath != null && (
            item.ExePath.Contains("\\windows\\", StringComparison.OrdinalIgnoreCase) ||
            item.ExePath.Contains("\\program files", StringComparison.OrdinalIgnoreCase));
        // The account name is compared case-insensitively.
        bool systemAccount = item.Account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase);
        bool suspiciousName = HasSuspiciousServiceName(item.Name) || HasSuspiciousServiceName(item.DisplayName);

        if (lolbin) return (ServiceRisk.High, $"Service runs through {exe} (commonly abused for persistence).");
        // A service with no resolvable path skips this check; only a known path whose file is
        // missing counts.
        if (item.ExePath != null && !item.FileExists) return (ServiceRisk.High, "The service executable does not exist on disk.");
        // Every unsigned service ends up High; the branches below only choose the most specific
        // reason.
        if (!signed)
        {
            if (systemAccount && userPath) return (ServiceRisk.High, "Runs as LocalSystem from a user-writable path and is not validly signed.");
            if (unknownPublisher) return (ServiceRisk.High, "Unknown publisher and not validly signed.");
            if (suspiciousLoc) return (ServiceRisk.High, "Runs from a suspicious location and is not validly signed.");
            if (suspiciousName) return (ServiceRisk.High, "Suspicious service name and not validly signed.");
            return (ServiceRisk.High, "Not validly signed.");
        }
        // For example, a signed service at C:\Users\x\AppData\Local\App\svc.exe from a
        // non-Microsoft publisher falls to the next line and is High. The same vendor under
        // Program Files would be Medium.
        if (microsoft && trustedLocation) return (ServiceRisk.Low, "Microsoft-signed service in a trusted location.");
        if (suspiciousLoc) return (ServiceRisk.High, "Signed, but runs from a suspicious location.");
        return (ServiceRisk.Medium, "Signed third-party service.");
    }

    private static bool HasSuspiciousServiceName(string name)
    {
        // Uses the same space-stripping and lowercasing as the task-name check, with a different
        // word list.
        var n = name.Replace(" ", "").ToLowerInvariant();
        return n.Contains("updatehelper") || n.Contains("windowsupdatehelper") || n.Contains("systemcleanup") ||
               n.Contains("malwareprotection") || n.Contains("securityservice") || n.Contains("updaterhelper");
    }

    // ---------------- actions ----------------

    private void ServiceControl(ServiceItem item, string action)
    {
        if (item == null) return;
        // Start runs without confirmation; every other action is confirmed first.
        if (action is "Stop" or "Restart" or "Disable" or "Enable")
        {
            // Disabling a critical service uses a Yes/No warning box instead of the usual
            // confirmation. Stopping or restarting one uses the usual confirmation with a warning
            // line appended.
            if (action == "Disable" && item.IsCritical)
            {
                if (MessageBox.Show("This service appears to be critical for Windows. Disabling it may cause system instability. Are you sure?",
                        "Critical service", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            }
            else if (!ConfirmDialog.Ask($"{action} service",
                    $"{action} the service '{item.DisplayName}' ({item.Name})?" +
                    (item.IsCritical && (action == "Stop" || action == "Restart") ? "\n\nWARNING: this is a critical Windows service." : ""), action))
                return;
        }

        // Enable sets the start mode to Automatic. An unrecognised action becomes a failure result
        // instead of throwing.
        var result = action switch
        {
            "Start" => _servicesSvc.Start(item),
            "Stop" => _servicesSvc.Stop(item),
            "Restart" => _servicesSvc.Restart(item),
            "Enable" => _servicesSvc.SetStartMode(item, "Automatic"),
            "Disable" => _servicesSvc.SetStartMode(item, "Disabled"),
            _ => (false, "Unknown action.")
        };
        // The item's state is re-read even after a failure so the row and counts match the system.
        _servicesSvc.RefreshState(item);
        RaiseServicesCounts();
        if (result.Item1)
            Log($"Service '{item.Name}': {result.Item2}");
        else
        {
            Log($"Service '{item.Name}' {action} failed: {result.Item2}");
            // A failure text containing "denied" while not elevated triggers the elevation prompt
            // instead of a message box.
            if (!IsElevatedMode && result.Item2.Contains("denied", StringComparison.OrdinalIgnoreCase))
                EnsureElevated($"{action} the service '{item.Name}'");
            else
                MessageBox.Show(result.Item2, "Services", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenServiceFileLocation(ServiceItem item)
    {
        if (item?.ExePath == null) { Log("This service has no resolvable file path."); return; }
        try
        {
            if (System.IO.File.Exists(item.ExePath))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{item.ExePath}\"") { UseShellExecute = true });
            else
                Log("The service executable does not exist on disk.");
        }
        catch (Exception ex) { Log($"Could not open file location: {ex.Message}"); }
    }

    private void OpenServicesConsole()
    {
        // The shell opens services.msc through its file association; a launch failure is only
        // logged.
        try { Process.Start(new ProcessStartInfo("services.msc") { UseShellExecute = true }); }
        catch (Exception ex) { Log($"Could not open Services console: {ex.Message}"); }
    }

    private void TrustService(ServiceItem item, bool toWhitelist)
    {
        if (item == null) return;
        // As with tasks, entries are keyed by hash, so a service whose executable could not be
        // hashed cannot be added.
        if (string.IsNullOrEmpty(item.Sha256))
        {
            MessageBox.Show("This service has no SHA256 hash (its executable could not be read), so it cannot be added by hash.",
                toWhitelist ? "Add to Whitelist" : "Add to Blocklist", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var rec = new ProcessRecord
        {
            Name = item.Name,
            Path = item.ExePath,
            Sha256 = item.Sha256,
            Publisher = item.Publisher,
            Signature = item.Signature,
            Location = item.Location
        };
        if (toWhitelist) AddToWhitelist(rec); else AddToBlocklist(rec);
    }

    public string StartupSummary { get => _startupSummary; set => Set(ref _startupSummary, value); }

    public ICommand RefreshStartupCommand { get; private set; }
    public ICommand ToggleStartupCommand { get; private set; }

    // ---------------- wiring ----------------

    private void InitializeStartup()
    {
        // Manual refreshes are recorded in history. There is no CanExecute check because loading
        // is synchronous.
        RefreshStartupCommand = new RelayCommand(_ => LoadStartupItems(record: true));
        ToggleStartupCommand = new RelayCommand(p => ToggleStartup(p as StartupItem));
        // The initial load is not recorded in history.
        LoadStartupItems();
    }

    // ---------------- startup manager ----------------

    private void LoadStartupItems(bool record = false)
    {
        // Enumeration runs synchronously on the calling thread, unlike the services load.
        StartupItems.Clear();
        foreach (var i in _startupService.Enumerate()) StartupItems.Add(i);
        UpdateStartupSummary();
        if (record)
        {
            var count = StartupItems.Count;
            var enabled = StartupItems.Count(i => i.Enabled);
            // A suspicious count of 0 and a duration of 0 are passed because startup items are
            // neither classified nor timed here.
            RecordHistory("Startup Manager", "Refresh", count, 0,
                $"{enabled} enabled · {count - enabled} disabled", 0);
        }
    }

    /// <summary>
    /// Switches a startup entry between enabled and disabled.
    /// </summary>
    private void ToggleStartup(StartupItem item)
    {
        if (item == null) return;
        // Entries that need admin rights are not changed here when not elevated; the request goes
        // through EnsureElevated instead.
        if (item.RequiresAdmin && !IsElevatedMode)
            EnsureElevated($"Changing the all-users startup entry '{item.Name}'");
        else
        {
            // The target is the opposite of the current state, and that same value is used for the
            // log wording.
            var targetEnabled = !item.Enabled;
            var result = _startupService.SetEnabled(item, targetEnabled);
            if (result.Item1)
            {
                Log($"Startup '{item.Name}' {(targetEnabled ? "enabled" : "disabled")}.");
                UpdateStartupSummary();
            }
            else Log($"Could not change startup '{item.Name}': {result.Item2}");
        }
    }

    /// <summary>
    /// Best-effort: disables any startup entry that points at the given file.
    /// </summary>
    private void DisableStartupForPath(string exePath)
    {
        // Does nothing for a null or empty path.
        if (string.IsNullOrEmpty(exePath)) return;
        try
        {
            // Returns how many entries were disabled; zero means nothing is logged or reloaded.
            var n = _startupService.DisableByExePath(exePath);
            if (n > 0)
            {
                // One entry gives "entry", and three give "entries".
                Log($"Disabled {n} startup entr{(n == 1 ? "y" : "ies")} for the blocklisted file.");
                // Re-enumerate only when the startup list is already populated.
                if (StartupItems.Count > 0) LoadStartupItems();
            }
        }
        catch { }
    }

    private void UpdateStartupSummary()
    {
        int t = StartupItems.Count, en = StartupItems.Count(i => i.Enabled);
        // For example, 5 items with 3 enabled gives "5 startup item(s) - 3 enabled, 2 disabled."
        StartupSummary = $"{t} startup item(s) - {en} enabled, {t - en} disabled.";
    }

    public StartupFolderItem SelectedStartupFolderItem
    {
        get => _selectedStartupFolderItem;
        set => Set(ref _selectedStartupFolderItem, value);
    }

    public string StartupFoldersSummary { get => _startupFoldersSummary; set => Set(ref _startupFoldersSummary, value); }
    /// <summary>
    /// Like the service counts, these rescan StartupFolderItems on each read and raise no
    /// notification of their own.
    /// </summary>
    public int StartupFoldersTotal => StartupFolderItems.Count;
    public int StartupFoldersEnabled => StartupFolderItems.Count(i => i.Enabled);
    public int StartupFoldersDisabled => StartupFolderItems.Count(i => !i.Enabled);
    /// <summary>
    /// These are display strings with the environment variables left unexpanded.
    /// </summary>
    public string UserStartupFolderDisplay => "%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\Startup";
    public string AllUsersStartupFolderDisplay => "%PROGRAMDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\Startup";
}
