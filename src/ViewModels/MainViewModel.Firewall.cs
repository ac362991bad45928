/*
 * Runs the firewall section of the main view model: it loads a snapshot of Windows Firewall rules
 * off the UI thread, scores each rule for risk, and shows them through a filtered collection view.
 * Tab, direction, action, profile, risk and search values all feed one filter predicate, and each
 * setter re-runs it. Row and toolbar commands go through elevation and confirmation dialogs before
 * calling the firewall service. Each successful change starts a new, un-awaited load so the list
 * reflects the real system state. After every load, the programs named by rules get their
 * signatures checked in the background, up to six at a time, and results are written onto the rule
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using SysSignInspectorPro.Views;

namespace SysSignInspectorPro.ViewModels
{
    public sealed partial class MainViewModel
    {
        // ---------------------------------------------------------
        // Commands
        // ---------------------------------------------------------
        private void InitializeFirewall()
        {
            // The default view wraps the same FirewallRules instance, so later Clear/Add calls on
            // that collection show up here without rebinding.
            FirewallRulesView = CollectionViewSource.GetDefaultView(FirewallRules);
            FirewallRulesView.Filter = FirewallFilter;
            // Adding or removing items changes how many rows pass the filter, so the derived count
            // and the "Showing X of Y" text are raised whenever the view reports a change.
            FirewallRulesView.CollectionChanged += (_, __) =>
            {
                OnPropertyChanged(nameof(FilteredFwCount));
                OnPropertyChanged(nameof(FwResultText));
            };

            // Refresh and toggle are disabled while FwLoading is true; only a manual refresh
            // passes record: true, which writes a history entry when the load finishes.
            RefreshFirewallCommand = new RelayCommand(_ => _ = LoadFirewallAsync(record: true), _ => !FwLoading);
            ToggleFirewallCommand = new RelayCommand(_ => _ = ToggleFirewallFlowAsync(), _ => !FwLoading);
            // A null parameter falls back to "Rules", a tab name with no case in FirewallFilter,
            // so no tab restriction applies.
            SelectFwTabCommand = new RelayCommand(p => FwTab = p?.ToString() ?? "Rules");
            FilterFwCardCommand = new RelayCommand(p => ApplyFwCardFilter(p?.ToString()));
            // Only rules that name a program can be looked up, because the lookup hashes that
            // program file.
            CheckFwVirusTotalCommand = new RelayCommand(_ => _ = CheckFwVirusTotalAsync(),
                _ => SelectedFirewallRule?.HasProgram == true);
            ToggleFwStatsCommand = new RelayCommand(_ => FwStatsByType = !FwStatsByType);

            FwBlockIpCommand = new RelayCommand(_ => BlockIpFlow());
            AllowIpCommand = new RelayCommand(_ => AllowIpFlow());
            // These row actions need a selected rule; the CanExecute lambdas read
            // HasFirewallSelection, which SelectedFirewallRule's setter raises on change.
            FwBlockNetworkCommand = new RelayCommand(_ => NetworkFlow(block: true), _ => HasFirewallSelection);
            AllowNetworkCommand = new RelayCommand(_ => NetworkFlow(block: false), _ => HasFirewallSelection);
            DisableRuleCommand = new RelayCommand(_ => DisableRuleFlow(), _ => HasFirewallSelection);
            DeleteRuleCommand = new RelayCommand(_ => DeleteRuleFlow(), _ => HasFirewallSelection);
            BackupRulesCommand = new RelayCommand(_ => BackupRulesFlow());
            ExportSelectedFwCommand = new RelayCommand(_ => ExportSelectedFwRule(), _ => HasFirewallSelection);
            // Export needs at least one loaded rule; it writes every loaded rule, not just the
            // filtered ones.
            ExportFirewallRulesCommand = new RelayCommand(_ => ExportFirewallRulesCsv(), _ => FirewallRules.Count > 0);
            OpenWindowsFirewallCommand = new RelayCommand(_ => OpenWindowsFirewall());
            ClearFwLogCommand = new RelayCommand(_ => FwLog.Clear(), _ => FwLog.Count > 0);

            // The first load starts when this method runs and is not awaited, so the method
            // returns while rules are still loading.
            _ = LoadFirewallAsync();
        }

        // ---------------------------------------------------------
        // Loading
        // ---------------------------------------------------------
        private async Task LoadFirewallAsync(bool record = false)
        {
            // The list is emptied and counts raised before the snapshot is read, so the UI shows
            // zero counts while loading.
            FwLoading = true;
            var sw = Stopwatch.StartNew();
            FirewallRules.Clear();
            RaiseFwCounts();

            FirewallService.FirewallSnapshot snap;
            try
            {
                // Reading the snapshot runs on the thread pool; the Clear and Add calls before and
                // after the await run on the calling context.
                snap = await Task.Run(() => _fw.GetSnapshot());
            }
            catch (Exception ex)
            {
                // On failure the list stays empty and no summary is written; only the error line
                // and the reset of FwLoading happen.
                FwLog_Add("Error reading firewall: " + ex.Message);
                FwLoading = false;
                return;
            }

            // Cleared again: a load that overlapped this one (e.g. a reload after a block action)
            // may have filled the list while this one awaited its snapshot.
            FirewallRules.Clear();
            foreach (var r in snap.Rules)
            {
                // Risk must be set before RecommendationFor runs, because the recommendation
                // switches on r.Risk.
                var (risk, reason) = ClassifyFirewallRisk(r);
                r.Risk = risk;
                r.RiskReason = reason;
                r.Recommendation = RecommendationFor(r);
                FirewallRules.Add(r);
            }

            FwOn = snap.On;
            var profiles = new List<string>();
            if (snap.DomainOn) profiles.Add("Domain");
            if (snap.PrivateOn) profiles.Add("Private");
            if (snap.PublicOn) profiles.Add("Public");
            // For example, Domain off with Private and Public on gives "Private, Public"; all
            // three off gives "None".
            FwActiveProfiles = profiles.Count == 0 ? "None" : string.Join(", ", profiles);

            // The counts and the filter are derived from the list, so they are raised and re-run
            // only after every rule has been added.
            RaiseFwCounts();
            FirewallRulesView.Refresh();
            FwLog_Add("Firewall status: " + (snap.On ? "ON" : "OFF") + " (Windows Defender Firewall)");
            FwLog_Add("Active profiles: " + FwActiveProfiles);
            FwLog_Add($"Loaded {FirewallRules.Count} firewall rules successfully.");
            FwLog_Add($"Blocked IP rules: {FwBlockedIpCount}");
            FwLog_Add($"Allowed application rules: {FwAllowedAppCount}");
            FwLog_Add($"Suspicious rules detected: {FwSuspiciousCount}");

            // The service may return a warning with an otherwise successful snapshot; it is logged
            // but does not stop the load.
            if (snap.Warning != null) FwLog_Add("⚠ " + snap.Warning);

            FwSummary = $"{FirewallRules.Count} rules · {FwInboundCount} inbound · {FwOutboundCount} outbound · {FwSuspiciousCount} suspicious.";
            FwLoading = false;
            sw.Stop();
            if (record)
                RecordHistory("Firewall Manager", "Refresh", FirewallRules.Count, FwSuspiciousCount,
                    $"Firewall {(snap.On ? "ON" : "OFF")} · {FwBlockedIpCount} blocked IPs · {FwAllowedAppCount} allowed apps · {FwSuspiciousCount} suspicious", sw.Elapsed.TotalSeconds);
            // Command CanExecute results depend on FwLoading and on the rule count, which WPF does
            // not watch on its own, so a requery is requested.
            CommandManager.InvalidateRequerySuggested();

            // A copy of the list is passed, so later Clear/Add calls on FirewallRules do not
            // change the set of rules being checked.
            _ = EnrichFirewallSignaturesAsync(FirewallRules.ToList()); // fire-and-forget
        }

        private async Task EnrichFirewallSignaturesAsync(List<FirewallRuleItem> rules)
        {
            // Rules without a program have nothing to verify and keep their default signature
            // state.
            var targets = rules.Where(r => r.HasProgram).ToList();
            if (targets.Count == 0) return;
            // Parallel.ForEach blocks its thread, so it is wrapped in Task.Run to keep the UI
            // thread free; up to six files are verified at once.
            await Task.Run(() =>
                Parallel.ForEach(targets, new ParallelOptions { MaxDegreeOfParallelism = 6 }, r =>
                {
                    // The counter is shared by all workers, so it is raised with Interlocked, and
                    // before Apply, so failed checks are counted as attempts too.
                    Interlocked.Increment(ref _firewallSignatureChecks);
                    try { SigninspectorPerformanceAccessor.Apply(r); }
                    catch { /* rule keeps its default "Not checked" badge */ }
                }));
        }

        /// <summary>
        /// All the counts are computed properties with no stored value, so each change to the rule
        /// list has to raise them by name for bindings to read them again.
        /// </summary>
        private void RaiseFwCounts()
        {
            foreach (var p in new[]
            {
                nameof(FwInboundCount), nameof(FwOutboundCount), nameof(FwBlockedIpCount), nameof(FwBlockedRulesCount),
                nameof(FwAllowNoProgramCount), nameof(FwBlockedPlusAllowedApps), nameof(FwAllowedAppCount), nameof(FwSuspiciousCount),
                nameof(FwTotalRules), nameof(FwInboundAllow), nameof(FwInboundBlock),
                nameof(FwOutboundAllow), nameof(FwOutboundBlock), nameof(FilteredFwCount), nameof(FwResultText)
            })
                OnPropertyChanged(p);
        }

        // ---------------------------------------------------------
        // Filtering
        // ---------------------------------------------------------
        private bool FirewallFilter(object obj)
        {
            // Items of any other type are hidden.
            if (obj is not FirewallRuleItem r) return false;

            // The tab is the first stage of the filter; tab names that match no case, such as
            // "Rules", let every rule through to the filters below.
            switch (FwTab)
            {
                case "Blocked IPs":
                    // Every block rule that targets a specific remote IP - not just ones this app created.
                    if (!(r.IsBlock && r.HasSpecificRemoteIp)) return false;
                    break;
                case "Allowed Apps":
                    // An allow rule scoped to a program - i.e. an app that's being let through the firewall.
                    if (!(!r.IsBlock && r.HasProgram)) return false;
                    break;
                case "AllowNoProgram":
                    // Allow rules with no program (port/protocol only).
                    if (!(!r.IsBlock && !r.HasProgram)) return false;
                    break;
                case "Open Ports":
                    // A rule whose local port is "Any" in any casing is left out, so this tab
                    // lists inbound allow rules that name particular ports.
                    if (!(r.IsInbound && !r.IsBlock && !r.LocalPort.Equals("Any", StringComparison.OrdinalIgnoreCase))) return false;
                    break;
                case "Recent Changes":
                    // Only rules whose CreatedBy equals the service's own creator marker count as
                    // recent changes.
                    if (r.CreatedBy != FirewallService.OwnCreator) return false;
                    break;
            }

            // Each of the four dropdown filters is skipped when set to "All"; otherwise the rule
            // value must equal it, ignoring case.
            if (FwDirectionFilter != "All" && !r.Direction.Equals(FwDirectionFilter, StringComparison.OrdinalIgnoreCase)) return false;
            if (FwActionFilter != "All" && !r.Action.Equals(FwActionFilter, StringComparison.OrdinalIgnoreCase)) return false;
            // A rule whose profile is "All" passes any profile filter; otherwise a substring match
            // is enough, so "Private" matches a profile of "Domain, Private".
            if (FwProfileFilter != "All" && !r.Profile.Equals("All", StringComparison.OrdinalIgnoreCase) &&
                !r.Profile.Contains(FwProfileFilter, StringComparison.OrdinalIgnoreCase)) return false;
            if (FwRiskFilter != "All" && !r.RiskDisplay.Equals(FwRiskFilter, StringComparison.OrdinalIgnoreCase)) return false;

            // A blank or whitespace search does not filter; otherwise the trimmed text must occur,
            // ignoring case, in the name, program, remote IP or either port.
            if (!string.IsNullOrWhiteSpace(FwSearch))
            {
                var q = FwSearch.Trim();
                if (!r.RuleName.Contains(q, StringComparison.OrdinalIgnoreCase) &&
                    !r.Program.Contains(q, StringComparison.OrdinalIgnoreCase) &&
                    !r.RemoteIp.Contains(q, StringComparison.OrdinalIgnoreCase) &&
                    !r.LocalPort.Contains(q, StringComparison.OrdinalIgnoreCase) &&
                    !r.RemotePort.Contains(q, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        // ---------------------------------------------------------
        // Risk classification & recommendation
        // ---------------------------------------------------------
        private static (FirewallRisk Risk, string Reason) ClassifyFirewallRisk(FirewallRuleItem r)
        {
            // Checks run in order and the first match wins, so a block rule on a specific remote
            // IP is High no matter its direction, ports or enabled state.
            if (r.IsBlock && r.HasSpecificRemoteIp)
                return (FirewallRisk.High, "Blocks a specific external IP address - verify it is malicious before removing.");

            if (r.IsInbound && !r.IsBlock)
            {
                // Every local port token is looked up in RiskyPorts, and the first hit sets both
                // the risk and the port named in the reason; a range such as "135-139" is looked
                // up as one whole string.
                foreach (var port in SplitPorts(r.LocalPort))
                {
                    if (RiskyPorts.TryGetValue(port, out var risk))
                        return (risk, $"Inbound rule allows traffic on a sensitive port ({port}).");
                }

                // An enabled inbound allow rule with no program, any remote address and any local
                // port is High; the same rule disabled drops to Medium below.
                if (!r.HasProgram && r.RemoteIp.Equals("Any", StringComparison.OrdinalIgnoreCase) &&
                    r.LocalPort.Equals("Any", StringComparison.OrdinalIgnoreCase) && r.Enabled)
                    return (FirewallRisk.High, "Inbound rule allows any program from any remote address.");

                // Every other inbound allow rule is at least Medium, even when it names a program.
                return (FirewallRisk.Medium, "Inbound allow rule - review the exposed program/port.");
            }

            // Reached only by block rules without a specific remote IP and by outbound allow
            // rules; disabled blocks are Medium, everything else is Low.
            if (r.IsBlock && !r.Enabled)
                return (FirewallRisk.Medium, "Block rule is disabled - it is not protecting anything right now.");

            return (FirewallRisk.Low, "Standard rule.");
        }

        /// <summary>
        /// The High and Medium branches repeat the conditions used in ClassifyFirewallRisk, so the
        /// text matches the reason that set the risk level.
        /// </summary>
        private static string RecommendationFor(FirewallRuleItem r) => r.Risk switch
        {
            FirewallRisk.High => r.IsBlock && r.HasSpecificRemoteIp
                ? "This rule blocks a specific external IP address. Verify that this IP is malicious before removing."
                : "This rule exposes the system on the network. Confirm the program/port is trusted, otherwise disable it.",
            FirewallRisk.Medium => r.IsBlock && !r.Enabled
                ? "This block rule is disabled. Re-enable it if the block is still required."
                : "Review which program and remote addresses this inbound rule allows.",
            _ => "No action required. This appears to be a standard firewall rule.",
        };

        /// <summary>
        /// Commas and spaces both separate ports, and empty parts are dropped, so "80, 443" gives
        /// "80" and "443"; null or blank input gives no ports.
        /// </summary>
        private static IEnumerable<string> SplitPorts(string ports)
        {
            if (string.IsNullOrWhiteSpace(ports)) yield break;
            foreach (var p in ports.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                yield return p.Trim();
        }

        // ---------------------------------------------------------
        // Firewall enable / disable
        // ---------------------------------------------------------
        private async Task ToggleFirewallFlowAsync()
        {
            // The target state is the opposite of FwOn as shown from the last load, not a fresh
            // reading.
            var turnOn = !FwOn;
            if (!EnsureElevated((turnOn ? "Enabling" : "Disabling") + " Windows Firewall")) return;

            if (!ConfirmDialog.Ask(turnOn ? "Enable Windows Firewall" : "Disable Windows Firewall",
                turnOn
                    ? "Do you want to turn ON Windows Firewall for all profiles (Domain, Private and Public)?"
                    : "Do you want to turn OFF Windows Firewall for all profiles (Domain, Private and Public)?\n\n" +
                      "WARNING: Disabling the firewall leaves this computer exposed to network-based attacks. " +
                      "Only do this temporarily and turn it back on as soon as possible.",
                turnOn ? "Turn Firewall On" : "Turn Firewall Off")) return;

            // A failure reported by the service stops the flow before any reload, so the displayed
            // state is left as it was.
            var (ok, reason) = await Task.Run(() => _fw.SetAllProfilesState(turnOn));
            if (!ok)
            {
                FwLog_Add("Could not change firewall state: " + reason);
                MessageBox.Show("Windows could not change the firewall state:\n\n" + reason,
                    "Firewall not changed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Verify the actual state rather than trusting the reported result - another security product
            // or Group Policy may override the change.
            var actual = await Task.Run(() => _fw.IsAnyProfileEnabled());
            // The reload is awaited before the outcome is logged so the status shown matches what
            // was just read.
            await LoadFirewallAsync();

            if (actual == turnOn)
            {
                FwLog_Add("Windows Firewall turned " + (turnOn ? "ON" : "OFF") + " for all profiles.");
                return;
            }

            // Only when the state did not change are other firewall products looked up, to explain
            // where the setting is controlled.
            var thirdParty = await Task.Run(() => _fw.GetThirdPartyFirewalls());
            var thirdPartyNames = thirdParty.Count > 0 ? string.Join(", ", thirdParty) : null;
            var explanation = thirdPartyNames != null
                ? $"Windows Defender Firewall is being managed by another security product: {thirdPartyNames}.\n\n" +
                  $"To {(turnOn ? "enable" : "disable")} the firewall you must do it from {thirdPartyNames} " +
                  $"(or uninstall/turn it off so Windows Defender Firewall takes over)."
                : "The firewall state was not changed. It may be enforced by Group Policy or another security product. " +
                  "Try changing it from Windows Security.";
            FwLog_Add("Windows Firewall did not turn " + (turnOn ? "ON" : "OFF") + ". " +
                (thirdPartyNames != null ? "Managed by: " + thirdPartyNames + "." : "Possibly enforced by Group Policy."));
            MessageBox.Show(explanation, "Firewall is managed elsewhere", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // ---------------------------------------------------------
        // Summary-card drill-down
        // ---------------------------------------------------------
        private void ApplyFwCardFilter(string? key)
        {
            // The profile filter and search text are not reset, so a card click still respects
            // them.
            FwDirectionFilter = "All"; FwActionFilter = "All"; FwRiskFilter = "All";
            // Each assignment that changes a value refreshes the view, so one click can run the
            // filter several times.
            switch (key)
            {
                case "Inbound": FwTab = "Rules"; FwDirectionFilter = "Inbound"; break;
                case "Outbound": FwTab = "Rules"; FwDirectionFilter = "Outbound"; break;
                case "BlockedRules": FwTab = "Rules"; FwActionFilter = "Block"; break;
                case "AllowedApps": FwTab = "Allowed Apps"; break;
                case "AllowNoProgram": FwTab = "AllowNoProgram"; break;
                // The Suspicious card shows High risk rules, the same rules that FwSuspiciousCount
                // counts.
                case "Suspicious": FwTab = "Rules"; FwRiskFilter = "High"; break;
                default: FwTab = "Rules"; break;
            }
        }

        // ---------------------------------------------------------
        // Row actions
        // ---------------------------------------------------------
        private async Task CheckFwVirusTotalAsync()
        {
            var r = SelectedFirewallRule;
            if (r == null || !r.HasProgram) return;
            // The file must exist both to hash it and to look it up by content.
            if (!File.Exists(r.Program))
            {
                FwLog_Add("Cannot check '" + r.RuleName + "' on VirusTotal: the program file was not found.");
                return;
            }

            // A hash cached on the rule is reused; a new one is stored on the rule so the next
            // lookup skips the hashing.
            var sha = r.Sha256;
            if (string.IsNullOrEmpty(sha))
            {
                FwLog_Add("Computing SHA256 for the VirusTotal lookup...");
                // A null hash becomes an empty string, and any exception leaves sha empty, so both
                // fall through to the message below.
                try { sha = await _hash.ComputeSha256Async(r.Program) ?? ""; r.Sha256 = sha; } catch { /* best effort */ }
            }
            if (string.IsNullOrEmpty(sha))
            {
                FwLog_Add("Could not compute the file hash for this program.");
                return;
            }

            try
            {
                // The lookup page is keyed by the lowercase hex SHA256 and opened through the
                // shell in the default browser.
                Process.Start(new ProcessStartInfo("https://www.virustotal.com/gui/file/" + sha.ToLowerInvariant()) { UseShellExecute = true });
                FwLog_Add("Opened VirusTotal lookup for " + Path.GetFileName(r.Program) + ".");
            }
            catch (Exception ex) { FwLog_Add("Could not open browser: " + ex.Message); }
        }

        private void BlockIpFlow() => IpFlow(block: true);
        private void AllowIpFlow() => IpFlow(block: false);

        private void IpFlow(bool block)
        {
            var action = block ? "Block" : "Allow";
            // When the selected rule targets a specific remote IP, that IP is offered as the
            // starting text in the dialog.
            var current = SelectedFirewallRule?.HasSpecificRemoteIp == true ? SelectedFirewallRule!.RemoteIp : "";
            var ip = TextInputDialog.Ask(action + " IP address",
                "Enter the remote IP address to " + action.ToLower() + " (inbound and outbound):", current);
            // A cancelled or blank entry ends the flow before elevation or confirmation.
            if (string.IsNullOrWhiteSpace(ip)) return;
            ip = ip.Trim();
            if (!EnsureElevated("Creating a Windows Firewall rule to " + action.ToLower() + " " + ip)) return;
            if (!ConfirmDialog.Ask(action + " IP " + ip,
                $"This will create Windows Firewall rules to {action.ToLower()} all traffic to/from {ip}.\n\nContinue?",
                action + " IP")) return;

            // The IP text is passed to the service after trimming only; this method does no format
            // check.
            var (ok, message) = block ? _fw.BlockIp(ip) : _fw.AllowIp(ip);
            FwLog_Add(ok ? $"{action} IP {ip}: {message}" : $"Failed to {action.ToLower()} {ip}: {message}");
            // The reload is started without waiting, so the log line appears before the refreshed
            // list.
            if (ok) _ = LoadFirewallAsync();
        }

        private void NetworkFlow(bool block)
        {
            var sel = SelectedFirewallRule;
            var action = block ? "Block" : "Allow";
            // The selected rule's program is reused when it has one; otherwise the user picks an
            // executable, and cancelling ends the flow.
            var program = sel?.HasProgram == true ? sel.Program : "";
            if (string.IsNullOrWhiteSpace(program))
            {
                var dlg = new OpenFileDialog { Title = "Choose a program to " + action.ToLower() + " network access", Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*" };
                if (dlg.ShowDialog() != true) return;
                program = dlg.FileName;
            }

            if (!EnsureElevated("Creating a Windows Firewall rule to " + action.ToLower() + " network access for a program")) return;
            if (!ConfirmDialog.Ask(action + " Network",
                $"This will create Windows Firewall rules to {action.ToLower()} network access (inbound and outbound) for:\n\n{program}\n\nContinue?",
                action + " Network")) return;

            // The new rules are named after the file without its extension, for example "app.exe"
            // gives "app".
            var name = Path.GetFileNameWithoutExtension(program);
            var (ok, message) = block ? _fw.BlockNetwork(name, program) : _fw.AllowNetwork(name, program);
            FwLog_Add(ok ? $"{action} Network for {name}: {message}" : $"Failed to {action.ToLower()} network for {name}: {message}");
            if (ok) _ = LoadFirewallAsync();
        }

        private void DisableRuleFlow()
        {
            var r = SelectedFirewallRule;
            if (r == null) return;
            if (!EnsureElevated("Disabling the firewall rule '" + r.RuleName + "'")) return;

            // This flow toggles: an enabled rule is disabled and a disabled one is enabled, and
            // the verb in the dialog and log follows that choice.
            var enable = !r.Enabled;
            var verb = enable ? "Enable" : "Disable";
            if (!ConfirmDialog.Ask(verb + " rule", verb + " the firewall rule:\n\n" + r.RuleName + "\n\nContinue?", verb)) return;

            // Rules are addressed by RuleId rather than by name.
            var (ok, message) = _fw.SetRuleEnabled(r.RuleId, enable);
            FwLog_Add(ok ? (verb + "d rule '" + r.RuleName + "'.") : ("Could not " + verb.ToLower() + " rule: " + message));
            if (ok) _ = LoadFirewallAsync();
        }

        private void DeleteRuleFlow()
        {
            var r = SelectedFirewallRule;
            if (r == null) return;

            // Rules marked "System" need an extra confirmation, asked before elevation, in
            // addition to the general delete confirmation below.
            if (r.CreatedBy == "System" && !ConfirmDialog.Ask("Delete a SYSTEM firewall rule",
                "'" + r.RuleName + "' appears to be a built-in Windows rule.\n\nDeleting system firewall rules can break Windows networking features. Are you absolutely sure you want to delete it?",
                "I understand, delete it")) return;

            if (!EnsureElevated("Deleting the firewall rule '" + r.RuleName + "'")) return;
            if (!ConfirmDialog.Ask("Delete firewall rule",
                "This will permanently delete the firewall rule:\n\n" + r.RuleName + "\n\nThis cannot be undone. Continue?",
                "Delete Rule")) return;

            // After a successful delete the reload rebuilds the list, so the deleted rule is gone
            // from the view only once that load completes.
            var (ok, message) = _fw.DeleteRule(r.RuleId);
            FwLog_Add(ok ? ("Deleted rule '" + r.RuleName + "'.") : ("Could not delete rule: " + message));
            if (ok) _ = LoadFirewallAsync();
        }

        private void BackupRulesFlow()
        {
            if (!EnsureElevated("Exporting the Windows Firewall configuration")) return;
            // The default file name stamps the local date, hour and minute, so backups taken in
            // different minutes get different names.
            var dlg = new SaveFileDialog
            {
                Title = "Backup firewall rules",
                Filter = "Windows Firewall policy (*.wfw)|*.wfw",
                FileName = $"firewall_backup_{DateTime.Now:yyyy-MM-dd_HHmm}.wfw"
            };
            if (dlg.ShowDialog() != true) return;
            // The backup is written by the service in Windows Firewall policy format; only the
            // outcome is logged and shown.
            var (ok, message) = _fw.BackupRules(dlg.FileName);
            FwLog_Add(ok ? ("Firewall rules backed up to " + dlg.FileName + ".") : ("Backup failed: " + message));
            if (ok)
                MessageBox.Show("Firewall rules backed up to:\n" + dlg.FileName, "Backup complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ExportSelectedFwRule()
        {
            var r = SelectedFirewallRule;
            if (r == null) return;
            var dlg = new SaveFileDialog
            {
                Title = "Export selected rule",
                Filter = "Text file (*.txt)|*.txt",
                FileName = SafeFileName(r.RuleName) + ".txt"
            };
            if (dlg.ShowDialog() != true) return;
            // Write errors are logged rather than thrown, so a failed export leaves the UI
            // running.
            try { File.WriteAllText(dlg.FileName, BuildRuleReport(r)); FwLog_Add("Exported rule '" + r.RuleName + "'."); }
            catch (Exception ex) { FwLog_Add("Export failed: " + ex.Message); }
        }

        private void ExportFirewallRulesCsv()
        {
            var dlg = new SaveFileDialog
            {
                Title = "Export firewall rules",
                Filter = "CSV file (*.csv)|*.csv",
                FileName = $"firewall_rules_{DateTime.Now:yyyy-MM-dd}.csv"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Name,Direction,Action,Program,Protocol,LocalPort,RemotePort,RemoteIP,Profile,Enabled,CreatedBy,Risk");
                // All loaded rules are written, whatever the current tab or filters.
                foreach (var r in FirewallRules)
                    sb.AppendLine(string.Join(",", Csv(r.RuleName), Csv(r.Direction), Csv(r.Action), Csv(r.Program),
                        Csv(r.Protocol), Csv(r.LocalPort), Csv(r.RemotePort), Csv(r.RemoteIp), Csv(r.Profile),
                        r.EnabledDisplay, Csv(r.CreatedBy), r.RiskDisplay));
                File.WriteAllText(dlg.FileName, sb.ToString());
                FwLog_Add($"Exported {FirewallRules.Count} firewall rules to {dlg.FileName}.");
            }
            catch (Exception ex) { FwLog_Add("Export failed: " + ex.Message); }
        }

        // ---------------------------------------------------------
        // Section state
        // ---------------------------------------------------------
        public ICollectionView FirewallRulesView { get; private set; } = null!;

        public FirewallRuleItem? SelectedFirewallRule
        {
            get => _selectedFirewallRule;
            // HasFirewallSelection is derived from this property, so it is raised only when the
            // selection actually changes.
            set { if (Set(ref _selectedFirewallRule, value)) OnPropertyChanged(nameof(HasFirewallSelection)); }
        }

        public bool HasFirewallSelection => SelectedFirewallRule != null;

        // The filter reads the tab, the four filters and the search, so each change re-runs it.
        public string FwTab { get => _fwTab; set { if (Set(ref _fwTab, value)) FirewallRulesView?.Refresh(); } }
        public string FwDirectionFilter { get => _fwDirectionFilter; set { if (Set(ref _fwDirectionFilter, value)) FirewallRulesView?.Refresh(); } }
        public string FwActionFilter { get => _fwActionFilter; set { if (Set(ref _fwActionFilter, value)) FirewallRulesView?.Refresh(); } }
        public string FwProfileFilter { get => _fwProfileFilter; set { if (Set(ref _fwProfileFilter, value)) FirewallRulesView?.Refresh(); } }
        public string FwRiskFilter { get => _fwRiskFilter; set { if (Set(ref _fwRiskFilter, value)) FirewallRulesView?.Refresh(); } }
        public string FwSearch { get => _fwSearch; set { if (Set(ref _fwSearch, value)) FirewallRulesView?.Refresh(); } }

        /// <summary>
        /// Refresh and toggle commands read this through CanExecute, which is re-queried at the end
        /// of each load.
        /// </summary>
        public bool FwLoading { get => _fwLoading; set => Set(ref _fwLoading, value); }
        public bool FwOn { get => _fwOn; set => Set(ref _fwOn, value); }
        /// <summary>
        /// Set through ToggleFwStatsCommand, which flips it on each call.
        /// </summary>
        public bool FwStatsByType { get => _fwStatsByType; set => Set(ref _fwStatsByType, value); }
        public string FwActiveProfiles { get => _fwActiveProfiles; set => Set(ref _fwActiveProfiles, value); }
        public string FwSummary { get => _fwSummary; set => Set(ref _fwSummary, value); }

        /// <summary>
        /// The counts are recomputed by scanning the list on every read and are not cached;
        /// RaiseFwCounts tells bindings when to read them again.
        /// </summary>
        public int FwTotalRules => FirewallRules.Count;
        public int FwInboundCount => FirewallRules.Count(r => r.IsInbound);
        public int FwOutboundCount => FirewallRules.Count(r => !r.IsInbound);
        public int FwInboundAllow => FirewallRules.Count(r => r.IsInbound && !r.IsBlock);
        public int FwInboundBlock => FirewallRules.Count(r => r.IsInbound && r.IsBlock);
        public int FwOutboundAllow => FirewallRules.Count(r => !r.IsInbound && !r.IsBlock);
        public int FwOutboundBlock => FirewallRules.Count(r => !r.IsInbound && r.IsBlock);
        public int FwBlockedRulesCount => FirewallRules.Count(r => r.IsBlock);
        /// <summary>
        /// Matches the "Blocked IPs" tab filter and the first High risk rule, so the tab, this
        /// count and part of the suspicious count all cover the same rules.
        /// </summary>
        public int FwBlockedIpCount => FirewallRules.Count(r => r.IsBlock && r.HasSpecificRemoteIp);
        public int FwAllowedAppCount => FirewallRules.Count(r => !r.IsBlock && r.HasProgram);
        public int FwAllowNoProgramCount => FirewallRules.Count(r => !r.IsBlock && !r.HasProgram);
        public int FwSuspiciousCount => FirewallRules.Count(r => r.Risk == FirewallRisk.High);
        /// <summary>
        /// Block rules and allow-app rules cannot overlap, so the sum counts each rule at most
        /// once.
        /// </summary>
        public int FwBlockedPlusAllowedApps => FwBlockedRulesCount + FwAllowedAppCount;
        /// <summary>
        /// The filtered view is enumerated to count the visible rows; before the view exists this
        /// returns 0.
        /// </summary>
        public int FilteredFwCount => FirewallRulesView?.Cast<object>().Count() ?? 0;
        public string FwResultText => $"Showing {FilteredFwCount} of {FwTotalRules} rules";

        public ICommand RefreshFirewallCommand { get; private set; } = null!;
        public ICommand ToggleFirewallCommand { get; private set; } = null!;
        public ICommand SelectFwTabCommand { get; private set; } = null!;
        public ICommand FilterFwCardCommand { get; private set; } = null!;
        public ICommand CheckFwVirusTotalCommand { get; private set; } = null!;
        public ICommand ToggleFwStatsCommand { get; private set; } = null!;
        public ICommand FwBlockIpCommand { get; private set; } = null!;
        public ICommand AllowIpCommand { get; private set; } = null!;
        public ICommand FwBlockNetworkCommand { get; private set; } = null!;
        public ICommand AllowNetworkCommand { get; private set; } = null!;
        public ICommand DisableRuleCommand { get; private set; } = null!;
        public ICommand DeleteRuleCommand { get; private set; } = null!;
        public ICommand BackupRulesCommand { get; private set; } = null!;
        public ICommand ExportSelectedFwCommand { get; private set; } = null!;
        public ICommand ExportFirewallRulesCommand { get; private set; } = null!;
        public ICommand OpenWindowsFirewallCommand { get; private set; } = null!;
        public ICommand ClearFwLogCommand { get; private set; } = null!;

        /// <summary>Signature checks started for firewall rule programs (attempts, incremented by the workers).</summary>
        private int _firewallSignatureChecks;

        /// <summary>
        /// Verifies a rule's program the way connections are verified (embedded signature, then the
        /// catalogs). Runs on the parallel workers, so it only sets the rule's own properties and
        /// always leaves a final status.
        /// </summary>
        private static class SigninspectorPerformanceAccessor
        {
            /// <summary>
            /// One SignatureService is shared by all parallel workers.
            /// </summary>
            private static readonly SignatureService Signatures = new();

            /// <summary>
            /// Called only from the parallel workers in EnrichFirewallSignaturesAsync.
            /// </summary>
            public static void Apply(FirewallRuleItem r)
            {
                try
                {
                    // Publisher and Signature are set from the result; on any exception Publisher
                    // is left untouched and the status becomes Error.
                    var sig = Signatures.VerifyIncludingCatalog(r.Program);
                    r.Publisher = sig.Publisher;
                    r.Signature = sig.Status;
                }
                catch
                {
                    r.Signature = SignatureStatus.Error;
                }
            }
        }
    }
}
