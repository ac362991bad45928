/*
 * Keeps a hash-keyed whitelist and blocklist for the process table. Entries are loaded from
 * _trustService, indexed into lookup dictionaries, matched against each ProcessRecord and saved
 * back after changes. InitializeTrustFeatures fills both collections, builds the indexes and wires
 * the commands, whose parameters resolve to a process row, a list entry or the current grid
 * selection. Whitelist additions follow a fixed order: change the collection, call
 * RebuildTrustIndex, save, raise the statistic properties, then reapply trust info to all rows,
 * because ApplyTrustInfo reads only the indexes. After blocklisting, running copies of the listed
 * files can be found by image path and terminated on request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using SysSignInspectorPro.Views;

namespace SysSignInspectorPro.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        private void InitializeTrustFeatures()
        {
            // Both lists are filled before RebuildTrustIndex runs, because the indexes are built
            // only from these collections. Commands created below read the indexes in their
            // enabling checks, for example UnblockNetworkCommand through ResolveEntry.
            foreach (var e in _trustService.LoadWhitelist()) Whitelist.Add(e);
            foreach (var e in _trustService.LoadBlocklist()) Blocklist.Add(e);
            RebuildTrustIndex();

            // ---- Whitelist commands ----
            BulkWhitelistCommand = new RelayCommand(_ => BulkWhitelist(), _ => Processes.Count > 0);
            // The second argument is the enabling check; the bulk actions need at least one
            // process row.
            BulkBlocklistCommand = new RelayCommand(_ => BulkBlocklist(), _ => Processes.Count > 0);
            SaveWhitelistTxtCommand = new RelayCommand(_ => SaveListTxt("whitelist", Whitelist.ToList()), _ => Whitelist.Count > 0);
            LoadWhitelistTxtCommand = new RelayCommand(_ => LoadWhitelistTxt(), null);
            SaveBlocklistTxtCommand = new RelayCommand(_ => SaveListTxt("blocklist", Blocklist.ToList()), _ => Blocklist.Count > 0);
            LoadBlocklistTxtCommand = new RelayCommand(_ => LoadBlocklistTxt(), null);
            // The clicked row is used when the parameter is a ProcessRecord, otherwise
            // SelectedProcess, which may be null; ValidateTrustSelection handles that case.
            AddToWhitelistCommand = new RelayCommand(p => AddToWhitelist(ResolveRecord(p)), null);
            PickAndWhitelistCommand = new RelayCommand(_ => PickAndAddToWhitelist(), null);
            RemoveCheckedWhitelistCommand = new RelayCommand(_ => RemoveCheckedFromWhitelist(), null);
            RemoveFromWhitelistCommand = new RelayCommand(RemoveFromWhitelist, null);
            // The entry is the clicked WhitelistEntry or, for any other parameter,
            // SelectedWhitelistEntry. The same expression in the enabling check keeps the command
            // disabled when both are null.
            ReverifyWhitelistEntryCommand = new AsyncRelayCommand(
                p => ReverifyEntryAsync(p as WhitelistEntry ?? SelectedWhitelistEntry),
                p => (p as WhitelistEntry ?? SelectedWhitelistEntry) != null,
                OnCommandError);
            ReverifyAllWhitelistCommand = new AsyncRelayCommand(_ => ReverifyAllAsync(),
                _ => Whitelist.Count > 0, OnCommandError);
            ExportWhitelistCommand = new RelayCommand(_ => ExportList("whitelist", Whitelist.ToList()), _ => Whitelist.Count > 0);
            ImportWhitelistCommand = new RelayCommand(_ => ImportWhitelist(), null);
            ClearWhitelistCommand = new RelayCommand(_ => ClearWhitelist(), _ => Whitelist.Count > 0);

            // ---- Blocklist commands ----
            AddToBlocklistCommand = new RelayCommand(p => AddToBlocklist(ResolveRecord(p)), null);
            PickAndBlocklistCommand = new RelayCommand(_ => PickAndAddToBlocklist(), null);
            RemoveCheckedBlocklistCommand = new AsyncRelayCommand(
                _ => RemoveCheckedFromBlocklistAsync(), null, OnCommandError);
            RemoveFromBlocklistCommand = new AsyncRelayCommand(RemoveFromBlocklistAsync, null, OnCommandError);
            // Network blocking needs a non-empty path; a process row without a path resolves to ""
            // and disables the command.
            BlockNetworkCommand = new AsyncRelayCommand(p => BlockNetworkAsync(p), p => !String.IsNullOrEmpty(ResolveBlockPath(p)), OnCommandError);
            // Each unblock command is enabled only for an entry whose matching flag is true, and a
            // process row reaches an entry only through a blocklisted hash.
            UnblockNetworkCommand = new AsyncRelayCommand(p => UnblockNetworkAsync(ResolveEntry(p)), p => ResolveEntry(p)?.NetworkBlocked == true, OnCommandError);
            // Names in BlockProtectedNames are compared without extension, so "name.exe" and
            // "name" are treated alike.
            BlockExecutionCommand = new AsyncRelayCommand(p => BlockExecutionAsync(p), p => !IsBlockProtected(ResolveBlockName(p)), OnCommandError);
            UnblockExecutionCommand = new AsyncRelayCommand(p => UnblockExecutionAsync(ResolveEntry(p)), p => ResolveEntry(p)?.ExecutionBlocked == true, OnCommandError);
            BlockExecutionHashCommand = new AsyncRelayCommand(p => BlockExecutionHashAsync(p), p => !IsBlockProtected(ResolveBlockName(p)), OnCommandError);
            UnblockExecutionHashCommand = new AsyncRelayCommand(p => UnblockExecutionHashAsync(ResolveEntry(p)), p => ResolveEntry(p)?.HashBlocked == true, OnCommandError);
            ExportBlocklistCommand = new RelayCommand(_ => ExportList("blocklist", Blocklist.ToList()), _ => Blocklist.Count > 0);
            ImportBlocklistCommand = new RelayCommand(_ => ImportBlocklist(), null);
            RecheckBlocklistCommand = new AsyncRelayCommand(_ => RecheckBlocklistAsync(),
                _ => Blocklist.Count > 0, OnCommandError);
        }

        // ====================================================================
        //  Helpers
        // ====================================================================

        private ProcessRecord ResolveRecord(object? param) =>
            param as ProcessRecord ?? SelectedProcess;

        /// <summary>Ensures there is a process with a known SHA256 to add to a list. Because trust is
        /// hash-based, a file without a hash cannot be trusted.</summary>
        private bool ValidateTrustSelection(ProcessRecord? record, string listName)
        {
            // A null record means neither the parameter nor SelectedProcess supplied a row, so the
            // add is abandoned with a message.
            if (record == null)
            {
                Log($"Cannot add to {listName}: no process selected.");
                MessageBox.Show("No process is selected.\n\nSelect a process in the table (Dashboard or Process Verification page) and try again.",
                    "SysSign Inspector Pro", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            // HasHash treats null and empty hashes alike. Without a hash there is no key for the
            // hash-keyed indexes, so the entry could never be matched later.
            if (!HasHash(record))
            {
                Log($"Cannot add {record.Name} to {listName}: no SHA256 hash available.");
                MessageBox.Show(
                    $"{record.Name} has no SHA256 hash yet.\n\n" +
                    "The hash is the primary identifier of the whitelist and blocklist. Enable " +
                    "\"Check file hash (SHA256)\" in Scan Options and run a scan, then try again. " +
                    "Protected processes without a readable path cannot be hashed.",
                    "SysSign Inspector Pro", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            return true;
        }

        /// <summary>The clicked / selected blocklist entry. A ProcessRecord is resolved to its
        /// blocklist entry by hash.</summary>
        private BlocklistEntry? ResolveEntry(object? param)
        {
            // A BlocklistEntry is returned as is and a ProcessRecord only through a hash lookup.
            // Only parameters of other types, including null, fall back to SelectedBlocklistEntry.
            switch (param)
            {
                case BlocklistEntry e:
                    return e;
                // A process row maps to its blocklist entry only through an exact hash match. Rows
                // without a hash, or whose hash is not blocklisted, have none: they never act on
                // the selected blocklist entry.
                case ProcessRecord r when !string.IsNullOrEmpty(r.Sha256) &&
                                          _blByHash.TryGetValue(r.Sha256, out var byHash):
                    return byHash;
                case ProcessRecord:
                    return null;
                default:
                    return SelectedBlocklistEntry;
            }
        }

        /// <summary>Best-guess full path for the network-block command - from a blocklist entry,
        /// a process row, or the last selection of either grid.</summary>
        private string? ResolveBlockPath(object? param) => param switch
        {
            BlocklistEntry e => e.FullPath,
            ProcessRecord r => r.Path ?? "",
            _ => SelectedBlocklistEntry?.FullPath ?? SelectedProcess?.Path ?? ""
        };

        /// <summary>
        /// Uses the same fallback order as ResolveBlockPath: blocklist selection first, then the
        /// process selection, then an empty string.
        /// </summary>
        private string ResolveBlockName(object? param) => param switch
        {
            BlocklistEntry e => e.FileName,
            ProcessRecord r => r.Name,
            _ => SelectedBlocklistEntry?.FileName ?? SelectedProcess?.Name ?? ""
        };

        // ====================================================================
        //  Indexes & persistence
        // ====================================================================

        private static bool HasHash(ProcessRecord? record) =>
            record?.Sha256 is { Length: > 0 };

        /// <summary>
        /// Path.GetFileNameWithoutExtension also drops any directory, so "C:\Tools\app.exe" is
        /// looked up as "app"; a null name becomes "".
        /// </summary>
        private static bool IsBlockProtected(string? fileName) =>
            BlockProtectedNames.Contains(Path.GetFileNameWithoutExtension(fileName ?? ""));

        /// <summary>
        /// Builds fresh dictionaries and assigns them at the end, so each field switches from the
        /// old index to the complete new one instead of being edited in place. Entries marked
        /// Removed stay in the collections but are left out of every index.
        /// </summary>
        private void RebuildTrustIndex()
        {
            var wl = new Dictionary<string, WhitelistEntry>(StringComparer.OrdinalIgnoreCase);
            var wlPath = new Dictionary<string, WhitelistEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in Whitelist.Where(e => e.TrustStatus != TrustStatus.Removed))
            {
                // Keys compare ignoring case, so upper- and lower-case hex of one hash share a
                // slot. If two live entries share a hash or path, the later one in the collection
                // wins.
                if (!String.IsNullOrEmpty(e.Sha256)) wl[e.Sha256] = e;
                if (!String.IsNullOrEmpty(e.FullPath)) wlPath[e.FullPath] = e;
            }

            // The blocklist gets only a hash index here; there is no path index for it.
            var bl = new Dictionary<string, BlocklistEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in Blocklist.Where(e => e.BlockStatus != BlockStatus.Removed))
            {
                if (!String.IsNullOrEmpty(e.Sha256)) bl[e.Sha256] = e;
            }

            _wlByHash = wl;
            _wlByPath = wlPath;
            _blByHash = bl;
        }

        private void SaveTrustLists()
        {
            // Both saves run even if the first fails, and null means success. When both fail, the
            // blocklist error is the one logged; a whitelist-only failure is kept because ?? falls
            // back to it.
            var error = _trustService.SaveWhitelist(Whitelist);
            error = _trustService.SaveBlocklist(Blocklist) ?? error;
            if (error != null) Log("Could not save the trust lists - changes will be lost on restart: " + error);
        }

        // ====================================================================
        //  Applying trust info to process records
        // ====================================================================

        private void RefreshDashboardTrust()
        {
            // ApplyTrustInfo runs on every row before the counters and view refresh, since those
            // read the flags and statuses it writes.
            foreach (var record in Processes) ApplyTrustInfo(record);
            UpdateCounters();
            ProcessesView.Refresh();
            UpdateShowingText();
            UpdateSelectedRow();
            RecomputeCheckedCount();
        }

        private void RaiseTrustStats()
        {
            // Counters are recomputed only when there are rows. The notifications that follow make
            // bound statistics re-read their values.
            if (Processes.Count > 0) UpdateCounters();
            OnPropertyChanged(nameof(WhitelistCount));
            OnPropertyChanged(nameof(TrustedPublishersCount));
            OnPropertyChanged(nameof(RecentlySeenCount));
            OnPropertyChanged(nameof(WhitelistHashChangedCount));
            OnPropertyChanged(nameof(NeedsReverifyCount));
            OnPropertyChanged(nameof(BlocklistCount));
            OnPropertyChanged(nameof(NetworkBlockedCount));
            OnPropertyChanged(nameof(ExecutionBlockedCount));
            OnPropertyChanged(nameof(PendingRulesCount));
            OnPropertyChanged(nameof(FailedRulesCount));
            OnPropertyChanged(nameof(HashBlockedCount));
        }

        /// <summary>
        /// Blocklist flags are set on an exact SHA256 match. Then SHA256 whitelist match,
        /// then same path with a different hash -&gt; Hash Changed.
        /// </summary>
        private void ApplyTrustInfo(ProcessRecord record)
        {
            // The lock covers the whole match, so the blocklist flags, the whitelist stamp and the
            // entries' LastSeenDate updates happen in one pass with respect to other code that
            // takes _trustLock.
            lock (_trustLock)
            {
                // The blocklist check is independent of the whitelist: a hash present in both
                // lists gets blocklist flags and a whitelist status. Seeing a blocked hash also
                // stamps the entry's LastSeenDate.
                if (!String.IsNullOrEmpty(record.Sha256) && _blByHash.TryGetValue(record.Sha256, out var block))
                {
                    record.IsBlocklisted = true;
                    record.NetworkBlockActive = block.NetworkBlocked;
                    record.ExecutionBlockActive = block.ExecutionBlocked;
                    block.LastSeenDate = DateTime.Now;
                }
                else
                {
                    // Resetting all three flags clears marks left by an earlier pass, for example
                    // after the entry left the index.
                    record.IsBlocklisted = false;
                    record.NetworkBlockActive = false;
                    record.ExecutionBlockActive = false;
                }

                if (!String.IsNullOrEmpty(record.Sha256) && _wlByHash.TryGetValue(record.Sha256, out var entry))
                {
                    entry.LastSeenDate = DateTime.Now;
                    // The entry follows the file to its current path, but _wlByPath keeps the old
                    // key until the next RebuildTrustIndex.
                    if (record.HasPath) entry.FullPath = record.Path;

                    // Any other TrustStatus maps to NotListed, yet StampWhitelistInfo still copies
                    // the entry's hash, dates and notes onto the record.
                    var status = entry.TrustStatus switch
                    {
                        TrustStatus.Trusted => WhitelistMatch.Whitelisted,
                        TrustStatus.HashChanged => WhitelistMatch.HashChanged,
                        TrustStatus.NeedsReverification => WhitelistMatch.NeedsReverification,
                        _ => WhitelistMatch.NotListed
                    };
                    StampWhitelistInfo(record, entry, status);
                    return;
                }

                // This is reached only when the hash is not whitelisted, so the same path under a
                // different hash means the file changed. Example: an entry with hash A is at
                // C:\App\x.exe and the running file there hashes to B. The entry turns
                // HashChanged, and the record shows TrustedSha256 = A beside its own B. Rows
                // without a hash skip this, so an unscanned file is not flagged.
                if (record.HasPath && !String.IsNullOrEmpty(record.Sha256) && _wlByPath.TryGetValue(record.Path!, out var pathEntry))
                {
                    // This changes the stored entry's status, not just the row. It is persisted
                    // only when SaveTrustLists runs later.
                    pathEntry.TrustStatus = TrustStatus.HashChanged;
                    pathEntry.LastSeenDate = DateTime.Now;
                    StampWhitelistInfo(record, pathEntry, WhitelistMatch.HashChanged);
                    return;
                }

                // Clearing every whitelist field keeps a row from showing data of an entry that is
                // no longer in the index.
                record.WhitelistStatus = WhitelistMatch.NotListed;
                record.TrustedSha256 = "";
                record.WhitelistFirstAdded = null;
                record.WhitelistLastSeen = null;
                record.WhitelistNotes = "";
            }
        }

        /// <summary>
        /// The entry's hash is copied, not the record's, which lets a HashChanged row show the
        /// trusted hash next to the current one.
        /// </summary>
        private static void StampWhitelistInfo(ProcessRecord record, WhitelistEntry entry, WhitelistMatch status)
        {
            record.WhitelistStatus = status;
            record.TrustedSha256 = entry.Sha256;
            record.WhitelistFirstAdded = entry.FirstAddedDate;
            record.WhitelistLastSeen = entry.LastSeenDate;
            record.WhitelistNotes = entry.Notes;
        }

        // ====================================================================
        //  Whitelist actions
        // ====================================================================

        private void AddToWhitelist(ProcessRecord? record)
        {
            // Past this check the record is non-null and has a hash, which the null-forgiving
            // access relies on.
            if (!ValidateTrustSelection(record, "whitelist")) return;
            // Duplicates are found through the index, so an entry marked Removed does not prevent
            // re-adding the same hash.
            if (_wlByHash.ContainsKey(record!.Sha256))
            {
                Log($"{record.Name} is already in the whitelist.");
                MessageBox.Show($"{record.Name} is already in the whitelist.",
                    "Add to Whitelist", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // An empty warning means a valid signature and no suspicious location. Its length
            // picks the message icon and whether the entry's note records the warnings.
            var warning = WhitelistWarningFor(record);
            var msg = $"Add this file to the whitelist?\n\nFile: {record.Name}\nPath: {record.PathDisplay}\nSHA256: {record.Sha256}{warning}";
            if (MessageBox.Show(msg, "Add to Whitelist",
                    MessageBoxButton.YesNo,
                    warning.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            AddWhitelistEntryFor(record, warning.Length > 0);
            // The index must be rebuilt before RefreshDashboardTrust. ApplyTrustInfo reads only
            // the index, and without the new key it would reset the row to NotListed right after
            // AddWhitelistEntryFor stamped it.
            RebuildTrustIndex();
            SaveTrustLists();
            RaiseTrustStats();
            RefreshDashboardTrust();
            Log("File added to whitelist.");
            // Substring(0, 16) needs at least 16 characters; a hex SHA256 string has 64.
            Log($"Whitelisted: {record.Name} ({record.Sha256.Substring(0, 16)}...)");
            StatusText = record.Name + " added to whitelist";
        }

        /// <summary>Extra warnings shown when whitelisting a file that should not usually be trusted.</summary>
        private static string WhitelistWarningFor(ProcessRecord record)
        {
            // Both checks append, so a file can carry two warnings; callers use a non-empty result
            // as the flag.
            var warning = "";
            // Every SignatureStatus except Valid produces this warning.
            if (record.Signature != SignatureStatus.Valid)
                warning += "\n\nWARNING: this file does NOT have a valid digital signature.";
            if (record.Location == LocationStatus.Suspicious)
                warning += "\n\nWARNING: this file runs from a suspicious location (AppData/Temp/Downloads/Desktop/Public).";
            return warning;
        }

        /// <summary>
        /// Adds to the collection and stamps the row, but leaves indexing, saving and statistics to
        /// the caller, so batch adds rebuild and save once.
        /// </summary>
        private void AddWhitelistEntryFor(ProcessRecord record, bool withWarnings)
        {
            var entry = new WhitelistEntry
            {
                Sha256 = record.Sha256,
                FileName = record.Name,
                FullPath = record.Path ?? "",
                Publisher = record.Publisher,
                SignatureStatus = record.SignatureDisplay,
                FileVersion = record.FileVersion,
                ProductName = record.Product,
                TrustStatus = TrustStatus.Trusted,
                Notes = withWarnings ? "Added with warnings (signature/location)." : ""
            };
            Whitelist.Add(entry);
            StampWhitelistInfo(record, entry, WhitelistMatch.Whitelisted);
        }

        private void PickAndAddToWhitelist()
        {
            // Offers only rows that can be whitelisted: hashed and not already in the index.
            var candidates = Processes
                .Where(r => HasHash(r) && !_wlByHash.ContainsKey(r.Sha256!))
                .ToList();
            if (!RequireCandidates(candidates, "whitelist")) return;

            var dialog = new ProcessPickerDialog("Add processes to Whitelist",
                "Tick the processes you want to trust. Trust is stored by SHA256 hash. " +
                "Unsigned files or files from suspicious locations are flagged before they are added.",
                "Add to Whitelist", candidates)
            { Owner = Application.Current?.MainWindow };
            // A cancelled or closed dialog yields false or null and adds nothing.
            if (dialog.ShowDialog() != true) return;
            AddRecordsToWhitelist(dialog.SelectedProcesses);
        }

        private void AddRecordsToWhitelist(IReadOnlyCollection<ProcessRecord> records)
        {
            // The list is filtered again because the picker or checked rows may include items that
            // were added or hashed differently since the candidates were built. A listed hash, or
            // a second row with the same hash, would otherwise create a second entry.
            var toAdd = records.Where(r => HasHash(r) && !_wlByHash.ContainsKey(r.Sha256!)).ToList();
            if (toAdd.Count == 0)
            {
                MessageBox.Show("Nothing to add: the selected processes have no SHA256 hash or are already in the whitelist.",
                    "Add to Whitelist", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Unlike the single add, flagged files are counted in one warning instead of being
            // named.
            var flagged = toAdd.Where(r => WhitelistWarningFor(r).Length > 0).ToList();
            var extra = flagged.Count > 0
                ? $"\n\nWARNING: {flagged.Count} of them are UNSIGNED or run from a SUSPICIOUS location. " +
                  "Whitelisting a malicious file makes the app trust it - only continue if you are sure."
                : "";
            if (MessageBox.Show($"Add {toAdd.Count} file(s) to the whitelist (trusted by SHA256)?{extra}",
                    "Add to Whitelist", MessageBoxButton.YesNo,
                    flagged.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // DistinctBy keeps the first row per hash, ignoring case, so two copies of one file
            // make a single entry. The counts shown and logged are rows taken before this step.
            foreach (var record in toAdd.DistinctBy(r => r.Sha256, StringComparer.OrdinalIgnoreCase))
                AddWhitelistEntryFor(record, WhitelistWarningFor(record).Length > 0);

            RebuildTrustIndex();
            SaveTrustLists();
            RaiseTrustStats();
            Log($"File added to whitelist. ({toAdd.Count} item(s))");
            StatusText = $"{toAdd.Count} file(s) added to whitelist";
            // Checks are cleared before the refresh so the checked count it recomputes starts from
            // the cleared state.
            ClearRowChecks();
            RefreshDashboardTrust();
        }

        private void AddRecordsToBlocklist(IReadOnlyCollection<ProcessRecord> records)
        {
            // Uses the same filter as the whitelist batch, but against _blByHash. No signature or
            // location warning applies when marking files untrusted.
            var toAdd = records.Where(r => HasHash(r) && !_blByHash.ContainsKey(r.Sha256!)).ToList();
            if (toAdd.Count == 0)
            {
                MessageBox.Show("Nothing to add: the selected processes have no SHA256 hash or are already in the blocklist.",
                    "Add to Blocklist", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var msg = $"Mark {toAdd.Count} file(s) as untrusted (blocklist)?\n\n" +
                      "This only marks them inside SysSign Inspector Pro. Windows Firewall / execution blocking can be applied later from the Blocklist page.";
            if (MessageBox.Show(msg, "Add to Blocklist", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // One entry per distinct hash; the first row wins.
            foreach (var record in toAdd.DistinctBy(r => r.Sha256, StringComparer.OrdinalIgnoreCase))
                CreateBlocklistEntry(record);

            Log($"File added to blocklist. ({toAdd.Count} item(s))");
            StatusText = $"{toAdd.Count} file(s) added to blocklist";
            ClearRowChecks();
            RefreshDashboardTrust();
            // Gets the filtered rows, which may contain the same file twice; their paths are
            // merged into a set there.
            OfferToTerminateBlocklisted(toAdd);
        }

        /// <summary>Already-running processes are not stopped by a block. So after blocklisting,
        /// find running copies and let the user terminate them.</summary>
        private void OfferToTerminateBlocklisted(IReadOnlyCollection<ProcessRecord> records)
        {
            // Rows without a path cannot be matched to a running image, and protected names are
            // never offered for termination.
            var paths = records
                .Where(r => r.HasPath && !IsBlockProtected(r.Name))
                .Select(r => r.Path!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (paths.Count == 0) return;

            var running = new List<Process>();
            // A Process handle is kept only if its image path is in the set. Every other handle is
            // disposed here, including when the path lookup throws.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    var img = NativeMethods.GetProcessImagePath(p.Id);
                    // The comparison uses the full image path, ignoring case, so a copy of the
                    // same file in another folder is not matched.
                    if (img != null && paths.Contains(img)) running.Add(p);
                    else p.Dispose();
                }
                catch { p.Dispose(); }
            }
            if (running.Count == 0) return;

            // running.Count counts every PID, and the list shows one line per process.
            var names = string.Join("\n", running.Select(p => $" - {p.ProcessName} (PID {p.Id})").Distinct());
            var msg = $"{running.Count} blocklisted process(es) are running right now:\n\n{names}\n\n" +
                      "Do you want to terminate them now? (Already-running copies are not stopped by the block otherwise.)";
            // On any answer but Yes, every handle kept above is disposed before returning.
            if (MessageBox.Show(msg, "Terminate running processes", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                foreach (var p in running) p.Dispose();
                Log("Running blocklisted process(es) left untouched.");
                return;
            }

            int killed = 0;
            foreach (var p in running)
            {
                // Kill also ends child processes. WaitForExit waits up to 3000 ms and its result
                // is not checked, so killed counts processes for which Kill did not throw; each
                // handle is disposed in finally.
                try { p.Kill(entireProcessTree: true); p.WaitForExit(3000); killed++; }
                catch (Exception ex) { Log($"Could not terminate PID {p.Id}: {ex.Message}"); }
                finally { p.Dispose(); }
            }
            Log($"Terminated {killed} blocklisted process(es).");
        }
    }
}
