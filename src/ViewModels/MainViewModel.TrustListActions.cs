/*
 * These actions manage the whitelist and blocklist: picking bulk targets, protected text save and
 * load, JSON import and export, removal, whitelist reverification, and Windows Firewall and
 * ACL/AppLocker blocks for blocklist entries. Every action that changes a list follows the same
 * order. It changes Whitelist or Blocklist, calls RebuildTrustIndex, persists with SaveTrustLists,
 * then refreshes counters with RaiseTrustStats and RefreshDashboardTrust. Duplicate checks go
 * through the _wlByHash and _blByHash lookups. Blocking and unblocking run the Windows calls
 * through Task.Run. They set the entry's flags and rule names from each result, then sync the
 * matching process rows with SyncRecordsWithEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using SysSignInspectorPro.Views;

namespace SysSignInspectorPro.ViewModels {
    public sealed partial class MainViewModel : ObservableObject {

        /// <summary>
        /// Ticked rows take priority over the filter. If none are ticked, every row visible through
        /// ProcessesView is targeted. The scope text is only for the log, for example "3 checked",
        /// or "all 40 processes" when the filter is "All processes".
        /// </summary>
        private List<ProcessRecord> ResolveBulkTargets(out string scope) {
            var checkedRows = Processes.Where(r => r.PickSelected).ToList();
            if (checkedRows.Count > 0) { scope = $"{checkedRows.Count} checked"; return checkedRows; }

            // ProcessesView is the filtered view, so rows hidden by the current filter are left
            // out.
            var visible = ProcessesView.Cast<ProcessRecord>().ToList();
            scope = SelectedFilter == "All processes"
                ? $"all {visible.Count} processes"
                : $"all {visible.Count} in filter '{SelectedFilter}'";
            return visible;
        }

        /// <summary>
        /// An empty target set is logged and nothing else happens, so AddRecordsToWhitelist is
        /// never called with an empty list.
        /// </summary>
        private void BulkWhitelist() {
            var targets = ResolveBulkTargets(out var scope);
            if (targets.Count == 0) { Log("No processes to add to whitelist."); return; }

            Log($"Bulk whitelist requested: {scope}.");
            AddRecordsToWhitelist(targets);
        }

        private void BulkBlocklist() {
            var targets = ResolveBulkTargets(out var scope);
            if (targets.Count == 0) { Log("No processes to add to blocklist."); return; }

            Log($"Bulk blocklist requested: {scope}.");
            AddRecordsToBlocklist(targets);
        }


        /// <summary>
        /// AllVisibleChecked is derived from the rows, so it is raised once after all PickSelected
        /// flags are cleared, not per row.
        /// </summary>
        private void ClearRowChecks() {
            foreach (var r in Processes) r.PickSelected = false;
            OnPropertyChanged(nameof(AllVisibleChecked));
        }


        /// <summary>
        /// Writes a list through _protectedList and the listType label. The default name is stamped
        /// with local time, for example "whitelist_20240101_093000.txt". InitialDirectory falls
        /// back to null when the report folder is missing.
        /// </summary>
        private void SaveListTxt<T>(string listType, List<T> items) {
            var dlg = new SaveFileDialog {
                Title = "Save " + listType + " (protected)",
                FileName = $"{listType}_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                Filter = "Protected list (*.txt)|*.txt",
                InitialDirectory = Directory.Exists(Settings.ReportFolder) ? Settings.ReportFolder : null
            };
            // ShowDialog returns bool?, and both false (cancel) and null mean the user did not
            // pick a file.
            if (dlg.ShowDialog() != true) return;
            try {
                _protectedList.Save(dlg.FileName, listType, items);
                // Upper-cases only the first letter of the label, so "blocklist" is logged as
                // "Blocklist saved (protected): ...".
                Log($"{char.ToUpper(listType[0])}{listType[1..]} saved (protected): {dlg.FileName}");
                StatusText = $"{listType} list saved ({items.Count} item(s))";
            } catch (Exception ex) {
                Log($"Could not save {listType} list: {ex.Message}");
            }
        }

        /// <summary>
        /// Entries without a hash are dropped, and hashes already present are skipped. A file with
        /// 5 entries, 2 of them already listed, adds 3.
        /// </summary>
        private void LoadWhitelistTxt() {

            if (!TryLoadProtected<WhitelistEntry>("whitelist", out var items)) return;

            int added = 0;
            foreach (var e in items.Where(e => !string.IsNullOrEmpty(e.Sha256))) {
                if (_wlByHash.ContainsKey(e.Sha256)) continue;
                // Loaded entries arrive unticked, so they are not swept up by the next "remove
                // checked" action.
                e.IsSelected = false;
                Whitelist.Add(e); added++;
                // The index is rebuilt after each add, before the next ContainsKey check in this
                // loop.
                RebuildTrustIndex();
            }
            // Saving and refreshing happen once after the loop, even when nothing was added.
            SaveTrustLists();
            RaiseTrustStats(); RefreshDashboardTrust();
            // The suffix switch gives "1 new entry" but "0 new entries" and "2 new entries".
            Log($"Whitelist loaded from protected file: {added} new entr{(added == 1 ? "y" : "ies")} added.");
        }

        /// <summary>
        /// Same flow as the whitelist load, plus a reset of each entry's Windows rule state before
        /// it is added.
        /// </summary>
        private void LoadBlocklistTxt() {

            if (!TryLoadProtected<BlocklistEntry>("blocklist", out var items)) return;

            int added = 0;
            foreach (var e in items.Where(e => !string.IsNullOrEmpty(e.Sha256))) {
                if (_blByHash.ContainsKey(e.Sha256)) continue;
                e.IsSelected = false;
                // Rule flags and rule names in a loaded file describe rules on some other machine
                // or an earlier state. They are cleared so this entry never claims a Firewall,
                // AppLocker or WDAC block that does not exist here; the user has to apply blocks again.
                e.NetworkBlocked = false; e.ExecutionBlocked = false; e.HashBlocked = false;
                e.FirewallRuleName = ""; e.AppLockerRuleName = ""; e.RuleFailed = false;
                // RefreshStatus runs after the flags are cleared so the displayed status reflects
                // the reset, not the file's stored state.
                e.RefreshStatus();
                Blocklist.Add(e); added++;
                RebuildTrustIndex();
            }
            SaveTrustLists();
            RaiseTrustStats(); RefreshDashboardTrust();
            Log($"Blocklist loaded from protected file: {added} new entr{(added == 1 ? "y" : "ies")} added (rule states reset).");
        }


        /// <summary>
        /// items is set to an empty list first so the out parameter is assigned on every return
        /// path, including cancel and rejection.
        /// </summary>
        private bool TryLoadProtected<T>(string listType, out List<T> items) {
            items = new List<T>();
            var dlg = new OpenFileDialog {
                Title = "Load " + listType + " (protected)",
                Filter = "Protected list (*.txt)|*.txt|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return false;

            // Any status other than Ok rejects the whole file. Nothing from a partly valid file is
            // added.
            var res = _protectedList.Load<T>(dlg.FileName, listType);
            if (res.Status != ProtectedListService.LoadStatus.Ok) {
                Log($"{listType} load rejected: {res.Message}");
                // A Tampered status is shown with the error icon, and every other rejection with
                // the warning icon.
                MessageBox.Show(res.Message, "Protected list - cannot load", MessageBoxButton.OK,
                    res.Status == ProtectedListService.LoadStatus.Tampered
                        ? MessageBoxImage.Error : MessageBoxImage.Warning);
                return false;
            }
            items = res.Items;
            return true;
        }

        /// <summary>
        /// The ticked entries are copied to a list first because the loop below removes from
        /// Whitelist itself.
        /// </summary>
        private void RemoveCheckedFromWhitelist() {
            var checkedEntries = Whitelist.Where(e => e.IsSelected).ToList();
            if (checkedEntries.Count == 0) {
                MessageBox.Show("Tick the whitelist rows you want to remove first.", "Remove from Whitelist",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Only an explicit Yes continues. No or closing the box leaves the list untouched.
            if (MessageBox.Show($"Remove {checkedEntries.Count} selected entr{(checkedEntries.Count == 1 ? "y" : "ies")} from the whitelist?",
                    "Remove from Whitelist", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            foreach (var entry in checkedEntries) Whitelist.Remove(entry);
            RebuildTrustIndex();
            SaveTrustLists();
            RaiseTrustStats(); RefreshDashboardTrust();
            Log($"File removed from whitelist. ({checkedEntries.Count} selected)");
        }

        /// <summary>
        /// The message depends on whether any scan has run. An empty Processes list asks for a
        /// scan, and a non-empty one means every hashed row is already listed or none have hashes.
        /// </summary>
        private bool RequireCandidates(IReadOnlyCollection<ProcessRecord> candidates, string listName) {
            if (candidates.Count > 0) return true;
            MessageBox.Show(Processes.Count > 0
                ? $"There are no processes left to add to the {listName} (all hashed processes are already listed, or none have a SHA256 hash).\n\nMake sure \"Check file hash (SHA256)\" is enabled in Scan Options and run a scan."
                : $"No processes have been scanned yet.\n\nRun a scan (Start Complete Scan / System Scan) with \"Check file hash (SHA256)\" enabled, then add processes to the {listName}.",
                "SysSign Inspector Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            Log($"Cannot add to {listName}: no eligible scanned processes.");
            return false;
        }

        /// <summary>
        /// The parameter may be an entry itself or a process row. For a row, the trusted hash is
        /// tried before the current hash, so a file whose hash changed can still find its whitelist
        /// entry; a row with neither listed removes nothing. Anything else falls back to the grid
        /// selection.
        /// </summary>
        private void RemoveFromWhitelist(object? param) {
            var entry = param switch {
                WhitelistEntry w => w,
                ProcessRecord r when !string.IsNullOrEmpty(r.TrustedSha256) &&
                                     _wlByHash.TryGetValue(r.TrustedSha256!, out var w) => w,
                ProcessRecord r when !string.IsNullOrEmpty(r.Sha256) &&
                                     _wlByHash.TryGetValue(r.Sha256!, out var w) => w,
                ProcessRecord => null,
                _ => SelectedWhitelistEntry
            };
            // This covers a process row whose hashes are not listed as well as an empty grid
            // selection.
            if (entry == null) { Log("No whitelist entry selected to remove."); return; }
            Whitelist.Remove(entry);
            RebuildTrustIndex();
            SaveTrustLists();
            RaiseTrustStats(); RefreshDashboardTrust();
            Log("File removed from whitelist.");
        }

        /// <summary>
        /// Gives one of three outcomes. A missing path or file gives NeedsReverification. A
        /// different disk hash gives HashChanged. A matching hash then decides Trusted or
        /// NeedsReverification from the signature check.
        /// </summary>
        private async Task ReverifyEntryAsync(WhitelistEntry? entry) {
            if (entry == null) return;
            Log($"Reverifying whitelist entry: {entry.FileName}...");

            if (string.IsNullOrEmpty(entry.FullPath) || !File.Exists(entry.FullPath)) {
                entry.TrustStatus = TrustStatus.NeedsReverification;
                entry.Notes = "File not found on disk during reverification.";
            } else {
                // A null hash becomes "", which does not equal a non-empty stored hash, so an
                // unreadable file ends up as HashChanged.
                var hash = await _hash.ComputeSha256Async(entry.FullPath) ?? "";
                // The comparison ignores case, so upper- and lower-case hex of the same digest
                // match.
                if (!hash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    entry.TrustStatus = TrustStatus.HashChanged;
                    entry.Notes = "Hash on disk no longer matches the trusted hash.";
                } else {
                    // Signature verification, including catalog lookup, runs on the thread pool.
                    // The UI thread stays free while it works.
                    var sig = await Task.Run(() => _signature.VerifyIncludingCatalog(entry.FullPath));
                    entry.SignatureStatus = sig.Status.ToString();
                    entry.TrustStatus = sig.Status == SignatureStatus.Valid ? TrustStatus.Trusted : TrustStatus.NeedsReverification;
                    // LastSeenDate is updated only on this path, where the file exists and its
                    // hash matched.
                    entry.LastSeenDate = DateTime.Now;
                    // A valid signature leaves Notes as it was. Only an invalid one writes the
                    // signature detail into it.
                    if (sig.Status != SignatureStatus.Valid) entry.Notes = "Signature no longer valid: " + sig.Detail;
                }
            }
            // The lists are saved once per entry, so a bulk reverify saves after every entry.
            RebuildTrustIndex();
            SaveTrustLists();
            RaiseTrustStats(); RefreshDashboardTrust();
            Log($"Reverified {entry.FileName}: {entry.TrustStatusDisplay}.");
        }

        private async Task ReverifyAllAsync() {
            Log($"Reverifying all {Whitelist.Count} whitelist entries...");
            // Entries are reverified one at a time over a snapshot copy. Each await finishes
            // before the next file is hashed.
            foreach (var entry in Whitelist.ToList()) await ReverifyEntryAsync(entry);
            Log("Whitelist reverification completed.");
        }

        /// <summary>
        /// Unlike the protected load, this JSON import keeps each entry's IsSelected value.
        /// </summary>
        private void ImportWhitelist() {
            var dlg = new OpenFileDialog { Title = "Import whitelist", Filter = "JSON file (*.json)|*.json" };
            if (dlg.ShowDialog() != true) return;
            try {
                int added = 0;
                // Any exception from reading or parsing the file is caught below and only logged.
                foreach (var e in _trustService.ImportFrom<WhitelistEntry>(dlg.FileName).Where(e => !string.IsNullOrEmpty(e.Sha256))) {
                    if (_wlByHash.ContainsKey(e.Sha256)) continue;
                    Whitelist.Add(e); added++;
                    RebuildTrustIndex();
                }
                SaveTrustLists();
                RaiseTrustStats(); RefreshDashboardTrust();
                Log($"Whitelist import: {added} new entr{(added == 1 ? "y" : "ies")} added.");
            } catch (Exception ex) { Log("Whitelist import failed: " + ex.Message); }
        }

        private void ClearWhitelist() {
            // The count in the prompt is taken before clearing, for example "Remove all 12
            // whitelist entries?".
            if (MessageBox.Show($"Remove all {Whitelist.Count} whitelist entries?", "Clear Whitelist",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            Whitelist.Clear();
            RebuildTrustIndex();
            SaveTrustLists();
            RaiseTrustStats(); RefreshDashboardTrust();
            Log("Whitelist cleared.");
        }

        /// <summary>
        /// Writes the given entries through _trustService as JSON. A failure in the write is
        /// logged, not thrown.
        /// </summary>
        private void ExportList<T>(string listName, List<T> entries) {
            var dlg = new SaveFileDialog { Title = "Export " + listName,
                FileName = $"{listName}_{DateTime.Now:yyyyMMdd_HHmmss}.json", Filter = "JSON file (*.json)|*.json" };
            if (dlg.ShowDialog() != true) return;
            try {
                _trustService.ExportTo(dlg.FileName, entries);
                // Upper-cases only the first letter of listName for the log line.
                Log($"{char.ToUpper(listName[0])}{listName[1..]} exported: {dlg.FileName}");
            } catch (Exception ex) { Log(listName + " export failed: " + ex.Message); }
        }

        private void AddToBlocklist(ProcessRecord? record) {
            if (!ValidateTrustSelection(record, "blocklist")) return;
            // Passing ValidateTrustSelection is what lets this line use record and its hash with
            // the null-forgiving operator.
            if (_blByHash.ContainsKey(record!.Sha256!)) {
                Log(record.Name + " is already in the blocklist.");
                MessageBox.Show(record.Name + " is already in the blocklist.", "Add to Blocklist", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The confirmation notes that this only marks the file in the app. Firewall and
            // AppLocker rules are a separate step.
            if (MessageBox.Show($"Mark this file as untrusted (blocklist)?\n\nFile: {record.Name}\n" +
                $"Path: {record.PathDisplay}\nSHA256: {record.Sha256}\n\n" +
                "This only marks the file inside SysSign Inspector Pro. You can apply Windows Firewall or " +
                "AppLocker rules afterwards from the Blocklist page.",
                    "Add to Blocklist", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // CreateBlocklistEntry persists the list itself. Only the dashboard refresh and the
            // offer to end the process follow.
            CreateBlocklistEntry(record);
            Log("File added to blocklist.");
            StatusText = record.Name + " added to blocklist";
            RefreshDashboardTrust();
            OfferToTerminateBlocklisted(new[] { record });
        }

        /// <summary>
        /// Rows already on the blocklist are left out, so the picker only offers new hashes.
        /// </summary>
        private void PickAndAddToBlocklist() {
            var candidates = Processes.Where(r => HasHash(r) && !_blByHash.ContainsKey(r.Sha256!)).ToList();
            if (!RequireCandidates(candidates, "blocklist")) return;

            var picker = new ProcessPickerDialog("Add processes to Blocklist",
                "Tick the processes you want to mark as untrusted. They are stored by SHA256 hash. " +
                "Windows Firewall / AppLocker rules can be applied afterwards from the Blocklist page.",
                "Add to Blocklist", candidates) { Owner = Application.Current?.MainWindow };
            if (picker.ShowDialog() != true) return;

            // Two running copies of the same file share a hash. Hashes that differ only in case,
            // such as "AB12" and "ab12", collapse to one entry.
            foreach (var r in picker.SelectedProcesses.DistinctBy(r => r.Sha256, StringComparer.OrdinalIgnoreCase)) CreateBlocklistEntry(r);
            // The logged count is the number of ticked rows, which can exceed the number of
            // entries created after de-duplication.
            Log($"File added to blocklist. ({picker.SelectedProcesses.Count} selected)");
            StatusText = $"{picker.SelectedProcesses.Count} file(s) added to blocklist";
            // Grid row checks are cleared here because this add did not go through the bulk path
            // that resolves ticked rows.
            ClearRowChecks();
            RefreshDashboardTrust();
            OfferToTerminateBlocklisted(picker.SelectedProcesses);
        }

        /// <summary>
        /// Entries are removed one at a time. Each removal may ask for elevation, and an entry
        /// whose Windows rules cannot be removed stays listed.
        /// </summary>
        private async Task RemoveCheckedFromBlocklistAsync() {
            var checkedEntries = Blocklist.Where(e => e.IsSelected).ToList();
            if (checkedEntries.Count == 0) {
                MessageBox.Show("Tick the blocklist rows you want to remove first.", "Remove from Blocklist",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show($"Remove {checkedEntries.Count} selected entr{(checkedEntries.Count == 1 ? "y" : "ies")} from the blocklist?\n\n" +
                    "Any attached Windows Firewall / AppLocker rules will also be removed.",
                    "Remove from Blocklist", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            foreach (var entry in checkedEntries) await RemoveFromBlocklistAsync(entry);
            Log($"File removed from blocklist. ({checkedEntries.Count} selected)");
        }

        /// <summary>
        /// Builds the entry from the scanned row. A missing path becomes "". The reason adds the
        /// signature text unless the signature is Valid, for example "Marked untrusted by user
        /// (Unsigned)".
        /// </summary>
        private BlocklistEntry CreateBlocklistEntry(ProcessRecord record) {
            var entry = new BlocklistEntry {
                Sha256 = record.Sha256!, FileName = record.Name, FullPath = record.Path ?? "",
                Publisher = record.Publisher, SignatureStatus = record.SignatureDisplay,
                FileVersion = record.FileVersion, ProductName = record.Product,
                Reason = record.Signature == SignatureStatus.Valid
                    ? "Marked untrusted by user"
                    : "Marked untrusted by user (" + record.SignatureDisplay + ")"
            };
            entry.RefreshStatus();
            Blocklist.Add(entry);
            RebuildTrustIndex();
            SaveTrustLists();
            // Only the row passed in is flagged here. Other rows with the same hash are not
            // touched in this method.
            record.IsBlocklisted = true;
            RaiseTrustStats();
            // The startup entry for the file's path is disabled as part of blocklisting.
            DisableStartupForPath(entry.FullPath);
            return entry;
        }

        private async Task RemoveFromBlocklistAsync(object? param) {
            var entry = ResolveEntry(param);
            if (entry == null) { Log("No blocklist entry selected to remove."); return; }

            // Attached Windows rules are removed before the entry is dropped. If elevation is
            // refused or an unblock fails, the entry stays, so no rule is left without an entry
            // that tracks it.
            bool HasRules() => entry.NetworkBlocked || entry.ExecutionBlocked || entry.HashBlocked || !string.IsNullOrEmpty(entry.AppLockerRuleName);
            // If elevation is not granted, the method returns with the entry and its rules
            // unchanged.
            if (HasRules()) {
                if (!EnsureElevated("Removing the Windows rules attached to this entry")) return;
                if (entry.NetworkBlocked) await UnblockNetworkAsync(entry);
                if (entry.ExecutionBlocked) await UnblockExecutionAsync(entry);
                // An AppLocker rule kept from a failed ACL deny has no execution block to lift it.
                else if (!string.IsNullOrEmpty(entry.AppLockerRuleName)) {
                    var (removed, _) = await Task.Run(() => _appLocker.RemoveRule(entry.AppLockerRuleName));
                    if (removed) entry.AppLockerRuleName = "";
                }
                if (entry.HashBlocked) await UnblockExecutionHashAsync(entry);
                // Each unblock clears its own flag only on success, so checking again here shows
                // whether any rule is still attached.
                if (HasRules()) {
                    Log("File kept on the blocklist: a Windows rule attached to it could not be removed.");
                    return;
                }
            }
            Blocklist.Remove(entry);
            RebuildTrustIndex();
            SaveTrustLists();
            RaiseTrustStats(); RefreshDashboardTrust();
            Log("File removed from blocklist.");
        }

        /// <summary>
        /// Imported JSON entries get the same rule-state reset as the protected-file load, so no
        /// entry arrives claiming an existing block.
        /// </summary>
        private void ImportBlocklist() {
            var dlg = new OpenFileDialog { Title = "Import blocklist", Filter = "JSON file (*.json)|*.json" };
            if (dlg.ShowDialog() != true) return;
            try {
                int added = 0;
                foreach (var e in _trustService.ImportFrom<BlocklistEntry>(dlg.FileName).Where(e => !string.IsNullOrEmpty(e.Sha256))) {
                    if (_blByHash.ContainsKey(e.Sha256)) continue;
                    e.NetworkBlocked = false; e.ExecutionBlocked = false; e.HashBlocked = false;
                    e.FirewallRuleName = ""; e.AppLockerRuleName = ""; e.RuleFailed = false;
                    e.RefreshStatus();
                    Blocklist.Add(e); added++;
                    RebuildTrustIndex();
                }
                SaveTrustLists();
                RaiseTrustStats(); RefreshDashboardTrust();
                Log($"Blocklist import: {added} new entr{(added == 1 ? "y" : "ies")} added (rule states reset).");
            } catch (Exception ex) { Log("Blocklist import failed: " + ex.Message); }
        }

        /// <summary>
        /// The parameter may be a blocklist entry or a process row. A row with a hash but no entry
        /// is blocklisted first, and that entry is saved even if a later check stops the rule from
        /// being created.
        /// </summary>
        private async Task BlockNetworkAsync(object? param) {
            var record = param as ProcessRecord;
            var entry = ResolveEntry(param);
            if (entry == null && record != null && HasHash(record))
                entry = CreateBlocklistEntry(record);
            if (entry == null) { Log("Select a blocklist entry or a process with a hash first."); return; }
            if (string.IsNullOrEmpty(entry.FullPath)) { Log("Cannot create a firewall rule: this entry has no file path."); return; }
            if (!EnsureElevated("Creating a Windows Firewall rule")) return;

            // The rule name carries the first 8 hash characters, for example "SysSign Block
            // Network - app.exe - 1a2b3c4d". A shorter hash is used whole.
            var shortHash = entry.Sha256!.Length >= 8 ? entry.Sha256[..8] : entry.Sha256;
            var ruleName = "SysSign Block Network - " + entry.FileName + " - " + shortHash;
            var (ok, reasonRule) = await Task.Run(() => _firewall.AddOutboundBlockRule(ruleName, entry.FullPath));
            if (ok) {
                entry.NetworkBlocked = true; entry.FirewallRuleName = ruleName; entry.RuleFailed = false;
                entry.RefreshStatus();
                Log("Windows Firewall rule created.");
                Log("Outbound traffic blocked for " + entry.FileName + ". Note: the file can still be executed.");
            } else {
                // On failure NetworkBlocked keeps its previous value. Only RuleFailed is set.
                entry.RuleFailed = true;
                Log("Firewall rule creation FAILED: " + reasonRule);
            }
            // The list is saved and the rows are synced whether the rule was created or not, so
            // RuleFailed is persisted too.
            SaveTrustLists(); RaiseTrustStats();
            SyncRecordsWithEntry(entry);
        }

        /// <summary>
        /// Does nothing for a null entry or one without a network block. A failed delete leaves
        /// NetworkBlocked true, which keeps the entry listed during removal.
        /// </summary>
        private async Task UnblockNetworkAsync(BlocklistEntry? entry) {
            if (entry == null || !entry.NetworkBlocked) return;
            if (!EnsureElevated("Removing a Windows Firewall rule")) return;
            var (ok, reasonRule) = await Task.Run(() => _firewall.DeleteRule(entry.FirewallRuleName));
            if (ok) { entry.NetworkBlocked = false; entry.FirewallRuleName = ""; entry.RefreshStatus(); Log("Windows Firewall rule removed."); }
            else Log("Could not remove firewall rule: " + reasonRule);
            SaveTrustLists(); RaiseTrustStats();
            SyncRecordsWithEntry(entry);
        }

        /// <summary>
        /// The checks run in order: critical process name, file on disk, elevation, then user
        /// confirmation. Any of them stopping leaves the entry without execution flags.
        /// </summary>
        private async Task BlockExecutionAsync(object? param) {
            var record = param as ProcessRecord;
            var entry = ResolveEntry(param);
            if (entry == null && record != null && HasHash(record))
                entry = CreateBlocklistEntry(record);
            if (entry == null) { Log("Select a blocklist entry or a process with a hash first."); return; }
            if (IsBlockProtected(entry.FileName)) {
                Log("Execution blocking disabled for critical Windows process.");
                MessageBox.Show("Execution blocking is disabled for critical Windows processes to prevent system damage.", "SysSign Inspector Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrEmpty(entry.FullPath) || !File.Exists(entry.FullPath)) { Log("Cannot block execution: the file path is unavailable."); return; }
            if (!EnsureElevated("Blocking file execution")) return;

            if (!ConfirmDialog.Ask("Confirm Execution Block",
                    "This will prevent Windows from running this file by denying the Read/Execute permission "
                    + "on it (and adding an AppLocker rule where supported). A copy already running is not closed. "
                    + "Blocking the wrong file may break an application or Windows component. Do you want to continue?",
                    "Block Execution")) return;

            var shortHash = entry.Sha256!.Length >= 8 ? entry.Sha256[..8] : entry.Sha256;
            var ruleName = "SysSign Block Execution - " + entry.FileName + " - " + shortHash;
            // The ACL deny and the AppLocker hash rule are both attempted. The AppLocker rule is
            // tried whatever the ACL result was.
            var acl = await Task.Run(() => _appLocker.DenyExecuteAcl(entry.FullPath));

            var (alOk, alMsg) = await Task.Run(() => _appLocker.AddDenyHashRule(entry.FullPath, ruleName));
            // Enforceability only changes the notes and log text. It does not affect whether
            // ExecutionBlocked is set.
            bool enforceable = _appLocker.IsAppLockerEnforceable(out var why);

            // Only the ACL result decides ExecutionBlocked. A created AppLocker rule alone does
            // not set it.
            if (acl.ok) {
                entry.ExecutionBlocked = true;
                entry.AppLockerRuleName = alOk ? ruleName : "";
                entry.RuleFailed = false;
                entry.Notes = enforceable
                    ? "Blocked by file ACL + AppLocker."
                    : "Blocked by file ACL (AppLocker not enforced on this Windows edition).";
                entry.RefreshStatus();
                Log("AppLocker rule created.");
                Log("Execution blocked for " + entry.FileName + ": " + acl.reason);
                Log(enforceable ? "AppLocker is also enforced on this machine."
                                : "Note: " + why + " The ACL deny is what actually blocks the file here.");
                // The offer to close running copies is made only after a successful ACL deny,
                // because an already running copy is not stopped by it.
                OfferToCloseRunning(entry.FullPath, entry.FileName);
            } else {
                entry.RuleFailed = true;
                // A created AppLocker rule is recorded so that removing the entry lifts it.
                entry.AppLockerRuleName = alOk ? ruleName : "";
                entry.Notes = "Execution block FAILED: " + acl.reason;
                entry.RefreshStatus();
                Log("Execution block FAILED (ACL): " + acl.reason);
                if (alOk) Log(enforceable
                    ? "An AppLocker rule was created and is enforced, so AppLocker alone blocks the file; removing the entry removes the rule."
                    : "An AppLocker rule was created, but it is not enforced on this edition, so the file is NOT blocked.");
            }
            // Saved and synced on both outcomes, so the failure state and any AppLocker rule name
            // are kept on disk.
            SaveTrustLists(); RaiseTrustStats();
            SyncRecordsWithEntry(entry);
        }


    }
}
