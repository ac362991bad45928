/*
 * Drives the blocking actions and the WMI persistence tab of the main view model. Execution blocks
 * are lifted by removing a deny-execute ACL and any recorded AppLocker rule, while hash blocks are
 * kept by regenerating a single WDAC policy from every hash-blocked blocklist entry on each
 * change. A recheck pass compares each entry's recorded firewall and execution state with what the
 * OS reports and clears stale flags. After an entry changes, the methods save the trust lists,
 * refresh the statistics and copy the entry's flags onto matching process rows, in that order. The
 * WMI part enumerates persistence objects off the UI thread, scores each with a heuristic risk
 * level, and offers view, copy, export and whitelist or blocklist actions on the selected item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using SysSignInspectorPro.Views;
using MessageBox = System.Windows.MessageBox;
namespace SysSignInspectorPro.ViewModels;

    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Finds every running process whose image path equals fullPath, ignoring case, and asks
        /// whether to kill them; here it is called only after a WDAC enforce sync succeeds, because
        /// in audit mode nothing is blocked.
        /// </summary>
        private void OfferToCloseRunning(string fullPath, string fileName)
        {
            var running = new List<Process>();
            // Each Process object holds handles, so non-matching ones and ones whose path lookup
            // throws are disposed at once; matching ones are disposed later in whichever branch
            // the user picks.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // A null path, for example one that could not be read, is treated as no match
                    // rather than as an error.
                    var img = NativeMethods.GetProcessImagePath(p.Id);
                    if (img != null && img.Equals(fullPath, StringComparison.OrdinalIgnoreCase))
                        running.Add(p);
                    else
                        p.Dispose();
                }
                catch { p.Dispose(); }
            }
            // With no match the block only affects later launches, so nothing is asked.
            if (running.Count == 0)
            {
                Log($"{fileName} is not currently running. The block applies to future launches.");
                return;
            }
            var choice = MessageBox.Show(
                $"{fileName} is currently running ({running.Count} instance(s)).\n\n" +
                "The execution block stops NEW launches, but it does not close a copy that is already open. " +
                "Do you want to close the running instance(s) now so the block takes effect immediately?",
                "File is still running", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Yes)
            {
                int closed = 0;
                foreach (var p in running)
                {
                    // Kill(true) ends the whole process tree, and WaitForExit waits up to 3000 ms
                    // before moving on; a failure for one instance is logged and the loop
                    // continues with the rest.
                    try { p.Kill(true); p.WaitForExit(3000); closed++; }
                    catch (Exception ex) { Log($"Could not close PID {p.Id}: {ex.Message}"); }
                    finally { p.Dispose(); }
                }
                Log($"Closed {closed} running instance(s) of {fileName}.");
            }
            else
            {
                // Declining still releases the handles collected above.
                foreach (var p in running) p.Dispose();
                Log($"{fileName}: running instance(s) left open. The block applies to new launches only.");
            }
        }

        /// <summary>
        /// Does nothing for null or entries not marked execution-blocked, and asks for elevation
        /// first because ACL and AppLocker changes need admin rights.
        /// </summary>
        private async Task UnblockExecutionAsync(BlocklistEntry? entry)
        {
            if (entry is null || !entry.ExecutionBlocked) return;
            if (!EnsureElevated("Removing the execution block")) return;
            // The ACL removal and the AppLocker rule removal run on the thread pool to keep the UI
            // responsive; only the ACL result decides whether the entry is marked unblocked.
            var aclResult = await Task.Run(() => _appLocker.RemoveDenyExecuteAcl(entry.FullPath));
            // The rule is removed only when a rule name was stored with the entry.
            if (!string.IsNullOrEmpty(entry.AppLockerRuleName))
                await Task.Run(() => _appLocker.RemoveRule(entry.AppLockerRuleName));

            if (aclResult.Success)
            {
                entry.ExecutionBlocked = false;
                // Clearing the stored rule name keeps a later unblock from trying to remove the
                // same rule again.
                entry.AppLockerRuleName = "";
                entry.Notes = "Execution block removed.";
                entry.RefreshStatus();
                Log("AppLocker rule removed.");
                Log($"Execution block removed for {entry.FileName}: {aclResult.Message}");
            }
            else
            {
                Log($"Could not fully remove execution block: {aclResult.Message}");
            }
            // Saving, stats and row sync run on both branches, so the process rows always reflect
            // the entry's current flags.
            SaveTrustLists();
            RaiseTrustStats();
            SyncRecordsWithEntry(entry);
        }

        // --- Block by file hash via WDAC ------------------------------------------
        private async Task BlockExecutionHashAsync(object? param)
        {
            // The parameter may be a process row or anything ResolveEntry accepts; if no entry
            // resolves but a process row with a hash was passed, a new entry is built from that
            // row.
            var rec = param as ProcessRecord;
            var entry = ResolveEntry(param);
            if (entry is null && rec is not null && HasHash(rec)) entry = CreateBlocklistEntry(rec);
            if (entry is null) { Log("Select a blocklist entry or a process with a hash first."); return; }
            // Guard order matters: the protected-name check, the on-disk check and the WDAC
            // support check all run before EnsureElevated, so an action that cannot proceed never
            // triggers the restart-as-admin prompt.
            if (IsBlockProtected(entry.FileName))
            {
                Log("Hash blocking disabled for critical Windows process.");
                MessageBox.Show("Hash blocking is disabled for critical Windows processes to prevent system damage.",
                    "SysSign Inspector Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // WDAC hashes the file content, so the entry needs an existing path, not just a stored
            // hash.
            if (string.IsNullOrEmpty(entry.FullPath) || !File.Exists(entry.FullPath))
            {
                Log("Cannot block by hash: the file path is unavailable (WDAC needs the file on disk to compute its hash).");
                return;
            }
            if (!_wdac.IsSupported(out var reason))
            {
                Log("WDAC unavailable: " + reason);
                MessageBox.Show(reason, "WDAC not available", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!EnsureElevated("Blocking a file by hash (WDAC)")) return;

            var modeText = WdacEnforce
                ? "ENFORCE (the file will be blocked before it runs)"
                : "AUDIT (nothing is blocked yet - events are only logged so you can validate first)";
            if (!ConfirmDialog.Ask("Confirm Hash Block (WDAC)",
                "This adds the file's SHA256 hash to a Windows Defender Application Control (WDAC) deny policy.\n\n" +
                $"Mode: {modeText}.\n\n" +
                "WDAC blocks by content hash, so the file stays blocked even if it is renamed or moved. The policy is applied " +
                "without a reboot on Windows 11 22H2+. Blocking the wrong file may prevent a legitimate program from starting. " +
                "Do you want to continue?",
                "Block by Hash")) return;

            // The flag is set before syncing because SyncWdacAsync builds its path list from the
            // HashBlocked flags; without it the new file would be missing from the policy. A
            // failed sync resets it below.
            entry.HashBlocked = true;
            var result = await SyncWdacAsync();
            if (result.Success)
            {
                entry.Notes = WdacEnforce
                    ? "Blocked by hash (WDAC enforce)."
                    : "Tracked by hash (WDAC audit - not blocking yet).";
                Log("WDAC: " + result.Message);
                // Only enforce mode blocks anything, so only then is it worth offering to close
                // copies already running.
                if (WdacEnforce) OfferToCloseRunning(entry.FullPath, entry.FileName);
            }
            else
            {
                entry.HashBlocked = false;
                entry.Notes = "WDAC hash block FAILED: " + result.Message;
                Log("WDAC hash block FAILED: " + result.Message);
            }
            SaveTrustLists();
            RaiseTrustStats();
            SyncRecordsWithEntry(entry);
        }

        /// <summary>
        /// Reverse of the hash block: the flag is cleared first so the regenerated policy omits
        /// this file, and it is restored if the sync fails.
        /// </summary>
        private async Task UnblockExecutionHashAsync(BlocklistEntry? entry)
        {
            if (entry is null || !entry.HashBlocked) return;
            if (!EnsureElevated("Removing a hash block (WDAC)")) return;
            entry.HashBlocked = false;
            var result = await SyncWdacAsync();
            if (result.Success)
            {
                entry.Notes = "Hash block removed (WDAC).";
                Log("WDAC: " + result.Message);
            }
            else
            {
                entry.HashBlocked = true;
                Log("Could not remove hash block: " + result.Message);
            }
            SaveTrustLists();
            RaiseTrustStats();
            SyncRecordsWithEntry(entry);
        }

        /// <summary>
        /// (Re)generate + deploy the WDAC policy from everything currently hash-blocked.
        /// </summary>
        private Task<(bool Success, string Message)> SyncWdacAsync()
        {
            // The path list is built on the calling thread before Task.Run, so the background sync
            // gets a fixed list. Example: with A and B hash-blocked, unblocking B leads to
            // Sync([A], WdacEnforce), replacing the whole policy rather than editing it.
            var paths = Blocklist.Where(e => e.HashBlocked && !string.IsNullOrEmpty(e.FullPath))
                                 .Select(e => e.FullPath).ToList();
            return Task.Run(() => _wdac.Sync(paths, WdacEnforce));
        }

        /// <summary>
        /// Re-deploys the WDAC policy when any blocklist entry is hash-blocked.
        /// </summary>
        public async Task ReapplyWdacAsync()
        {
            // All returns true for an empty blocklist too, so with nothing hash-blocked this
            // returns without any elevation prompt.
            if (Blocklist.All(e => !e.HashBlocked)) return;
            if (!EnsureElevated("Updating the WDAC policy")) return;
            var result = await SyncWdacAsync();
            Log(result.Success ? "WDAC: " + result.Message : "WDAC update failed: " + result.Message);
        }

        // --- Blocklist recheck: verify real state against OS rules/ACLs -----------
        private async Task RecheckBlocklistAsync()
        {
            Log($"Rechecking {Blocklist.Count} blocked file(s)...");
            int corrected = 0;
            // Iterates a copy of the blocklist so the loop is unaffected if the collection changes
            // during the awaits below.
            foreach (var entry in Blocklist.ToList())
            {
                // LastSeenDate moves forward only while the file still exists on disk.
                if (!string.IsNullOrEmpty(entry.FullPath) && File.Exists(entry.FullPath))
                    entry.LastSeenDate = DateTime.Now;

                // The firewall rule lookup runs only for entries that claim a network block and
                // have a stored rule name.
                if (entry.NetworkBlocked && !string.IsNullOrEmpty(entry.FirewallRuleName)
                    && !await Task.Run(() => _firewall.RuleExists(entry.FirewallRuleName)))
                {
                    entry.NetworkBlocked = false;
                    entry.Notes = "Firewall rule no longer present (removed outside the app).";
                    entry.RefreshStatus();
                    Log($"{entry.FileName}: network block was marked Yes but the firewall rule is gone - corrected to No.");
                    corrected++;
                }

                if (entry.ExecutionBlocked)
                {
                    // The block counts as enforced only when a path exists and the deny-execute
                    // ACL is present; AppLocker rules are not consulted in this check.
                    bool enforced = !string.IsNullOrEmpty(entry.FullPath)
                        && await Task.Run(() => _appLocker.HasDenyExecuteAcl(entry.FullPath));
                    if (!enforced)
                    {
                        entry.ExecutionBlocked = false;
                        // File.Exists returns false for an empty path, so entries without a path
                        // get the "no longer on disk" note.
                        entry.Notes = File.Exists(entry.FullPath)
                            ? "Execution block was marked Yes but no enforcing ACL is present - corrected. Re-apply Block Execution to enforce it."
                            : "File is no longer on disk - execution block cleared.";
                        entry.RefreshStatus();
                        Log($"{entry.FileName}: execution block was not actually enforced - corrected to No.");
                        corrected++;
                    }
                }
                // Every entry is pushed to the process rows, corrected or not.
                SyncRecordsWithEntry(entry);
            }
            SaveTrustLists();
            RaiseTrustStats();
            Log(corrected == 0
                ? "Blocklist recheck completed - all block states verified."
                : $"Blocklist recheck completed - {corrected} stale block state(s) corrected.");
        }

        /// <summary>
        /// Matches process rows by SHA-256, ignoring case, so every row of the same binary is
        /// updated; an entry whose BlockStatus is Removed sets IsBlocklisted to false on those
        /// rows.
        /// </summary>
        private void SyncRecordsWithEntry(BlocklistEntry entry)
        {
            foreach (var r in Processes.Where(r => r.Sha256.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)))
            {
                r.IsBlocklisted = entry.BlockStatus != BlockStatus.Removed;
                r.NetworkBlockActive = entry.NetworkBlocked;
                r.ExecutionBlockActive = entry.ExecutionBlocked;
            }
        }

        /// <summary>
        /// Network/firewall and execution blocking require an elevated token.
        /// Returns true if we're elevated; otherwise offers to relaunch as admin.
        /// </summary>
        private bool EnsureElevated(string actionDescription)
        {
            // Every non-elevated path returns false, including a successful relaunch, because this
            // instance is shutting down and must not perform the action itself.
            if (IsElevatedMode) return true;
            Log("Administrator privileges required for this action.");
            var result = MessageBox.Show(
                $"{actionDescription} requires administrator privileges.\n\n" +
                "Do you want to restart SysSign Inspector Pro as Administrator now?",
                "Administrator privileges required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Environment.ProcessPath can be null, which is turned into an exception
                    // handled by the general catch below.
                    var exePath = Environment.ProcessPath
                                  ?? throw new InvalidOperationException("Cannot determine the executable path.");
                    // Release the single-instance mutex/pipe BEFORE starting the
                    // elevated copy - otherwise the new process sees this (still
                    // running) instance, gets refused and dies immediately.
                    (Application.Current as App)?.ReleaseSingleInstanceLock();
                    // UseShellExecute with the "runas" verb shows the UAC consent prompt;
                    // declining it surfaces as a Win32Exception.
                    Process.Start(new ProcessStartInfo(exePath)
                    {
                        UseShellExecute = true,
                        Verb = "runas"
                    });
                    App.ExitRequested = true;
                    Application.Current.Shutdown();
                }
                catch (Win32Exception)
                {
                    (Application.Current as App)?.RetakeSingleInstanceLock();
                    // On both failure paths the single-instance lock is taken back first so this
                    // instance keeps its claim while it continues running unelevated.
                    Log("Elevation cancelled - the action was not performed.");
                }
                catch (Exception ex)
                {
                    (Application.Current as App)?.RetakeSingleInstanceLock();
                    Log("Could not restart elevated: " + ex.Message);
                }
            }
            return false;
        }

        // ---------------------------------------------------------------- WMI
        public WmiPersistenceItem? SelectedWmiItem { get => _selectedWmiItem; set => Set(ref _selectedWmiItem, value); }

        public string? WmiSummary { get => _wmiSummary; set => Set(ref _wmiSummary, value); }

        public bool WmiLoading { get => _wmiLoading; set => Set(ref _wmiLoading, value); }

        /// <summary>
        /// These counts have no backing fields and are recomputed on each read, so RaiseWmiCounts
        /// must run whenever WmiItems changes.
        /// </summary>
        public int WmiTotal => WmiItems.Count;
        public int WmiEventFilters => WmiItems.Count(i => i.Kind == WmiKind.EventFilter);
        public int WmiEventConsumers => WmiItems.Count(i => i.Kind == WmiKind.EventConsumer);
        public int WmiBindings => WmiItems.Count(i => i.Kind == WmiKind.Binding);
        /// <summary>
        /// The &gt;= comparisons rely on the order of WmiRisk values: Suspicious also includes High
        /// and Critical items, and HighRisk includes Critical.
        /// </summary>
        public int WmiSuspicious => WmiItems.Count(i => i.Risk >= WmiRisk.Medium);
        public int WmiHighRisk => WmiItems.Count(i => i.Risk >= WmiRisk.High);

        /// <summary>
        /// These command properties are null until InitializeWmi assigns them.
        /// </summary>
        public ICommand RefreshWmiCommand { get; private set; } = null!;
        public ICommand ViewWmiDetailsCommand { get; private set; } = null!;
        public ICommand CopyWmiNameCommand { get; private set; } = null!;
        public ICommand CopyWmiNamespaceCommand { get; private set; } = null!;
        public ICommand CopyWmiCommandCommand { get; private set; } = null!;
        public ICommand CopyWmiPathCommand { get; private set; } = null!;
        public ICommand ExportWmiItemCommand { get; private set; } = null!;
        public ICommand WhitelistWmiCommand { get; private set; } = null!;
        public ICommand BlocklistWmiCommand { get; private set; } = null!;
        public ICommand DisableWmiCommand { get; private set; } = null!;
        public ICommand RemoveWmiCommand { get; private set; } = null!;

        private void InitializeWmi()
        {
            // Refresh is disabled while a load runs; LoadWmiAsync re-queries CanExecute when it
            // finishes. Only this manual refresh records history, the automatic first load does
            // not.
            RefreshWmiCommand = new RelayCommand(_ => LoadWmiAsync(record: true), _ => !WmiLoading);
            // The item commands read SelectedWmiItem when executed, and each handler returns early
            // when nothing is selected.
            ViewWmiDetailsCommand = new RelayCommand(_ => ViewWmiDetails(SelectedWmiItem));
            CopyWmiNameCommand = new RelayCommand(_ => CopyToClipboard(SelectedWmiItem?.Name, "name"));
            CopyWmiNamespaceCommand = new RelayCommand(_ => CopyToClipboard(SelectedWmiItem?.Namespace, "namespace"));
            CopyWmiCommandCommand = new RelayCommand(_ => CopyToClipboard(SelectedWmiItem?.TargetCommand, "command"));
            CopyWmiPathCommand = new RelayCommand(_ => CopyToClipboard(SelectedWmiItem?.WmiPath, "WMI path"));
            ExportWmiItemCommand = new RelayCommand(_ => ExportWmiItem(SelectedWmiItem));
            WhitelistWmiCommand = new RelayCommand(_ => TrustWmi(SelectedWmiItem, toWhitelist: true));
            BlocklistWmiCommand = new RelayCommand(_ => TrustWmi(SelectedWmiItem, toWhitelist: false));
            DisableWmiCommand = new RelayCommand(_ => DeleteWmi(SelectedWmiItem, isRemove: false));
            RemoveWmiCommand = new RelayCommand(_ => DeleteWmi(SelectedWmiItem, isRemove: true));
            // Load automatically so the tab isn't empty on first open.
            _ = LoadWmiAsync(record: false);
        }

        /// <summary>
        /// Clearing the list and raising the counts first makes the tab show zeros during the load;
        /// enumeration and risk scoring run together on the thread pool, and any exception becomes
        /// an empty list with a log line.
        /// </summary>
        private async Task LoadWmiAsync(bool record = false)
        {
            WmiLoading = true;
            var sw = Stopwatch.StartNew();
            WmiItems.Clear(); RaiseWmiCounts();
            List<WmiPersistenceItem> items;
            try
            {
                items = await Task.Run(() =>
                {
                    var all = _wmi.Enumerate();
                    foreach (var i in all) { var (r, why) = ClassifyWmiRisk(i); i.Risk = r; i.RiskReason = why; }
                    return all;
                });
            }
            catch (Exception ex) { Log("Could not read WMI persistence objects: " + ex.Message); items = new(); }
            // Items are added after the await, back on the caller's context, so the bound
            // collection is not modified from the background thread.
            foreach (var i in items) WmiItems.Add(i);
            RaiseWmiCounts();
            // Example: 5 items with 2 Medium and 1 High give "5 WMI persistence item(s) - 3
            // suspicious, 1 high risk."
            WmiSummary = $"{WmiTotal} WMI persistence item(s) - {WmiSuspicious} suspicious, {WmiHighRisk} high risk.";
            WmiLoading = false;
            sw.Stop();
            if (record) RecordHistory("WMI Persistence", "Refresh", WmiTotal, WmiSuspicious, $"{WmiSuspicious} suspicious · {WmiHighRisk} high risk", sw.Elapsed.TotalSeconds);
            // WmiLoading is false again, so this makes WPF re-evaluate the refresh command's
            // CanExecute.
            CommandManager.InvalidateRequerySuggested();
        }

        private void RaiseWmiCounts()
        {
            OnPropertyChanged(nameof(WmiTotal)); OnPropertyChanged(nameof(WmiEventFilters));
            OnPropertyChanged(nameof(WmiEventConsumers)); OnPropertyChanged(nameof(WmiBindings));
            OnPropertyChanged(nameof(WmiSuspicious)); OnPropertyChanged(nameof(WmiHighRisk));
        }

        /// <summary>
        /// Heuristic risk classification of a WMI persistence object, based on its trigger,
        /// target command, name and consumer class. Returns the level plus a short reason.
        /// </summary>
        private static (WmiRisk Risk, string Reason) ClassifyWmiRisk(WmiPersistenceItem item)
        {
            // Event filters are judged only by substrings of their trigger query; a query
            // mentioning a Win32_PerfFormattedData class contains "perf" and scores Medium,
            // anything else Low.
            if (item.Kind == WmiKind.EventFilter)
            {
                var ev = item.TriggerEvent.ToLowerInvariant();
                bool unusualTrigger = ev.Contains("perf") || ev.Contains("idle")
                    || ev.Contains("percentidletime") || ev.Contains("computersystem")
                    || ev.Contains("startup") || ev.Contains("processstart");
                return unusualTrigger
                    ? (WmiRisk.Medium, "Filter watches an unusual system event (idle/startup/performance).")
                    : (WmiRisk.Low, "Event filter watching a common event.");
            }

            var target = item.TargetCommand.ToLowerInvariant();
            var name = item.Name.ToLowerInvariant();
            // Bindings are judged by the consumer class they reference, other objects by their own
            // class; a missing class becomes an empty string.
            var consumerClass = (item.Kind == WmiKind.Binding ? item.RefConsumerClass : item.WmiClass)?.ToLowerInvariant() ?? "";

            bool scriptHost = ContainsAny(target,
                "powershell.exe", "powershell ", "pwsh.exe", "cmd.exe", "wscript.exe", "cscript.exe",
                "mshta.exe", "rundll32.exe", "regsvr32.exe");
            // The stealth markers alone never raise the level; they only lift an already flagged
            // command to Critical when it also points into a user path.
            bool stealthyPs = (target.Contains("powershell") || target.Contains("pwsh"))
                              && (target.Contains("hidden") || target.Contains("bypass") || target.Contains("-enc")
                                  || target.Contains("encodedcommand") || target.Contains("-nop")
                                  || target.Contains("downloadstring") || target.Contains("iex"));
            bool fromUserPath = ContainsAny(target, @"\appdata\", @"\temp\", @"\downloads\", @"\users\");
            bool executable = fromUserPath && ContainsAny(target, ".ps1", ".vbs", ".js", ".bat", ".cmd");
            bool suspiciousName = ContainsAny(name, "updatehelper", "systemupdate", "windowsupdatehelper",
                                              "powershellconsumer", "cmdconsumer", "startupscriptconsumer", "scriptconsumer");

            // Any of these four signals gives at least High. Example: "powershell.exe -w hidden
            // -ep bypass -file C:\Users\x\AppData\a.ps1" is a script host, stealthy and from a
            // user path, so it is Critical; "cmd.exe /c C:\Windows\x.bat" is High with the
            // script-host reason.
            if (scriptHost || executable || fromUserPath || suspiciousName)
            {
                // Hidden/bypass PowerShell launched from a user-writable path is the classic fileless pattern.
                if (stealthyPs && (fromUserPath || executable))
                    return (WmiRisk.Critical, "Stealthy PowerShell (hidden/bypass/encoded) launched from a user path.");
                // The reason is picked in priority order: script host, then user path, then the
                // name; executable implies fromUserPath, so the last branch means only the name
                // matched.
                return (WmiRisk.High, scriptHost ? "Runs a script-host / interpreter command (commonly abused for persistence)."
                                     : fromUserPath ? "Executes from a user-writable path (AppData/Temp/Downloads)."
                                     : "Suspicious consumer name.");
            }
            // Without those signals, SMTP or ActiveScript consumers and targets that are "-" or
            // empty are Medium; everything else is Low.
            bool uncommonConsumer = consumerClass.Contains("smtp") || consumerClass.Contains("activescript") || target is "-" or "";
            return uncommonConsumer
                ? (WmiRisk.Medium, "Uncommon consumer or undetermined target - review the action.")
                : (WmiRisk.Low, "Consumer with a benign, determinable target.");
        }

        /// <summary>
        /// Case-insensitive substring test that returns true at the first match and false when
        /// given no needles.
        /// </summary>
        private static bool ContainsAny(string text, params string[] needles)
            => needles.Any(n => text.Contains(n, StringComparison.OrdinalIgnoreCase));

        private void ViewWmiDetails(WmiPersistenceItem? item)
        {
            if (item is null) return;
            // Raw properties are listed one per line, indented, under the fixed fields.
            var props = string.Join("\n", item.RawProperties.Select(kv => $"  {kv.Key} = {kv.Value}"));
            MessageBox.Show(
                $"Name: {item.Name}\nType: {item.TypeDisplay}\nClass: {item.WmiClass}\nNamespace: {item.Namespace}\n" +
                $"Risk: {item.RiskDisplay}  ({item.RiskReason})\n\n" +
                $"Description: {item.Description}\nTrigger / Event: {item.TriggerEvent}\nTarget / Command: {item.TargetCommand}\n" +
                $"WMI path: {item.WmiPath}\n\nProperties:\n{props}",
                $"WMI object - {item.Name}", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ExportWmiItem(WmiPersistenceItem? item)
        {
            if (item is null) return;
            // The suggested file name combines the WMI class with a yyyyMMdd_HHmmss timestamp.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export WMI object",
                Filter = "JSON file (*.json)|*.json",
                FileName = $"wmi_{item.WmiClass}_{DateTime.Now:yyyyMMdd_HHmmss}.json"
            };
            // ShowDialog returns a nullable bool; cancel or close is not true and exports nothing.
            if (dlg.ShowDialog() != true) return;
            try
            {
                File.WriteAllText(dlg.FileName, _wmi.ToJson(item));
                Log($"Exported WMI object '{item.Name}'.");
                MessageBox.Show("WMI object exported.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Only objects whose TargetFile exists can be trusted or blocked, because the lists are
        /// keyed by the file's SHA-256.
        /// </summary>
        private void TrustWmi(WmiPersistenceItem? item, bool toWhitelist)
        {
            if (item is null) return;
            if (item.TargetFile is null || !File.Exists(item.TargetFile))
            {
                MessageBox.Show("This WMI object has no resolvable target file on disk (e.g. an inline script or a base path), so it cannot be added by hash.",
                    toWhitelist ? "Add to Whitelist" : "Add to Blocklist", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string sha;
            // The hash is computed by blocking on the async call; an exception or a null result
            // both become an empty string and stop the action.
            try { sha = _hash.ComputeSha256Async(item.TargetFile).GetAwaiter().GetResult() ?? ""; }
            catch { sha = ""; }
            if (string.IsNullOrEmpty(sha)) { Log("Could not hash the target file."); return; }

            // A minimal process record is built so the target file goes through the same whitelist
            // and blocklist paths as a process row; only name, path, hash and location are set.
            var rec = new ProcessRecord
            {
                Name = Path.GetFileName(item.TargetFile),
                Path = item.TargetFile,
                Sha256 = sha,
                Location = _location.Classify(item.TargetFile),
            };
            if (toWhitelist) AddToWhitelist(rec);
            else AddToBlocklist(rec);
        }
    }
