/*
 * Loads the Startup folder entries on a background task, gives each one a location, signature,
 * publisher, hash and risk verdict, and shows them in StartupFolderItems. Commands let the user
 * enable or disable an entry, reveal it in Explorer, copy its path or hash, or add it to the
 * whitelist or blocklist by hash. The trust-list part exposes counters over Whitelist and
 * Blocklist and an Audit/Enforce switch for hash blocking. InitializeStartupFolders must run
 * before the view binds, because every command property stays null until it is assigned.
 * StartupFoldersLoading is set for the whole load and disables the refresh command meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// True from the start of LoadStartupFoldersAsync until the results are in the collection; it
    /// is also the CanExecute condition of RefreshStartupFoldersCommand.
    /// </summary>
    public bool StartupFoldersLoading
    {
        get => _startupFoldersLoading;
        set => Set(ref _startupFoldersLoading, value);
    }

    public ICommand RefreshStartupFoldersCommand { get; private set; } = null!;
    public ICommand ToggleStartupFolderCommand { get; private set; } = null!;
    public ICommand OpenStartupFolderLocationCommand { get; private set; } = null!;
    public ICommand CopyStartupFolderPathCommand { get; private set; } = null!;
    public ICommand CopyStartupFolderHashCommand { get; private set; } = null!;
    public ICommand WhitelistStartupFolderCommand { get; private set; } = null!;
    public ICommand BlocklistStartupFolderCommand { get; private set; } = null!;

    private void InitializeStartupFolders()
    {
        // A user refresh passes true so the run is written to history. The task is not awaited,
        // and the CanExecute check blocks a second refresh while one is running.
        RefreshStartupFoldersCommand = new RelayCommand(_ => _ = LoadStartupFoldersAsync(true), _ => !StartupFoldersLoading);
        // Item commands use the command parameter when it is a StartupFolderItem (for example from
        // a row button) and otherwise fall back to the selected item, which may be null.
        ToggleStartupFolderCommand = new RelayCommand(p => ToggleStartupFolder(p as StartupFolderItem ?? SelectedStartupFolderItem));
        OpenStartupFolderLocationCommand = new RelayCommand(p => OpenStartupFolderLocation(p as StartupFolderItem ?? SelectedStartupFolderItem));
        CopyStartupFolderPathCommand = new RelayCommand(p => CopyToClipboard((p as StartupFolderItem ?? SelectedStartupFolderItem)?.DiskPath, "path"));
        CopyStartupFolderHashCommand = new RelayCommand(p => CopyToClipboard((p as StartupFolderItem ?? SelectedStartupFolderItem)?.Sha256, "hash"));
        WhitelistStartupFolderCommand = new RelayCommand(p => TrustStartupFolderItem(p as StartupFolderItem ?? SelectedStartupFolderItem, true));
        BlocklistStartupFolderCommand = new RelayCommand(p => TrustStartupFolderItem(p as StartupFolderItem ?? SelectedStartupFolderItem, false));
        // The first load runs without a history record.
        _ = LoadStartupFoldersAsync(false);
    }

    /// <summary>
    /// Enumerates the Startup folder contents and classifies each entry's location, signature,
    /// hash and risk off the UI thread.
    /// </summary>
    private async Task LoadStartupFoldersAsync(bool record = false)
    {
        // Clearing the list and raising the counts first makes the totals show zero while loading,
        // not stale numbers.
        StartupFoldersLoading = true;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        StartupFolderItems.Clear();
        RaiseStartupFoldersCounts();

        List<StartupFolderItem> items;
        try
        {
            // Enumeration and enrichment both run on the thread pool. Items are only mutated there
            // and are added to the bound collection after the await, back on the calling context.
            items = await Task.Run(() =>
            {
                var list = _startupFolders.Enumerate();
                // Run the signature check off the UI thread; it's the expensive part.
                foreach (var item in list) EnrichStartupFolderItem(item);
                return list;
            });
        }
        catch (Exception ex)
        {
            // Any failure leaves an empty list, so the view shows no items and the summary reads
            // 0.
            Log("Could not read Startup folders: " + ex.Message);
            items = new List<StartupFolderItem>();
        }

        foreach (var it in items) StartupFolderItems.Add(it);
        RaiseStartupFoldersCounts();
        StartupFoldersSummary = $"{StartupFoldersTotal} startup folder item(s) - {StartupFoldersEnabled} enabled, {StartupFoldersDisabled} disabled.";
        StartupFoldersLoading = false;
        sw.Stop();

        if (record)
        {
            // Only a user refresh records history, with the flagged count taken from items whose
            // HasRisk is set.
            var flagged = StartupFolderItems.Count(i => i.HasRisk);
            RecordHistory("Startup Folders", "Refresh", StartupFoldersTotal, flagged,
                $"{StartupFoldersEnabled} enabled · {StartupFoldersDisabled} disabled · {flagged} suspicious",
                sw.Elapsed.TotalSeconds);
        }
        // Forces WPF to re-query CanExecute so the refresh button becomes enabled again once
        // loading is false.
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseStartupFoldersCounts()
    {
        OnPropertyChanged(nameof(StartupFoldersTotal));
        OnPropertyChanged(nameof(StartupFoldersEnabled));
        OnPropertyChanged(nameof(StartupFoldersDisabled));
    }

    /// <summary>
    /// Runs on a background thread. The risk checks are ordered: a hidden interpreter beats
    /// everything, then a missing target, then an invalid signature combined with a placeholder
    /// publisher or suspicious location, and anything else is Normal. For example, a validly signed
    /// target in AppData is Normal because good is true.
    /// </summary>
    private void EnrichStartupFolderItem(StartupFolderItem item)
    {
        // Location, signature and hash are only computed when a target path exists on disk.
        if (item.TargetPath != null && item.TargetExists)
        {
            item.Location = _location.Classify(item.TargetPath);
            var sig = _signature.VerifyIncludingCatalog(item.TargetPath);
            item.Signature = sig.Status;
            // The signer's publisher only replaces placeholder values ("Unknown", "-" or empty),
            // and only when the signature result has a real name.
            if (item.Publisher is "Unknown" or "-" or "" && sig.Publisher is not ("-" or "" or null)) item.Publisher = sig.Publisher;
            // Blocks on the async hash because this already runs off the UI thread. A null result
            // or any exception leaves Sha256 empty, and TrustStartupFolderItem relies on that to
            // refuse trust-listing.
            try { item.Sha256 = _hash.ComputeSha256Async(item.TargetPath).GetAwaiter().GetResult() ?? ""; }
            catch { /* unreadable - leave empty */ }
        }
        else
        {
            // Covers both a null target path and a path whose file is missing.
            item.Location = LocationStatus.NoPath;
            item.Signature = SignatureStatus.Unknown;
        }

        bool good = item.Signature == SignatureStatus.Valid;
        // Checked before TargetExists, so an entry with hidden interpreter arguments is HighRisk
        // even if its target is missing.
        if (item.UsesHiddenInterpreter)
        {
            item.Risk = StartupRisk.HighRisk;
            item.RiskReason = "Runs an interpreter (PowerShell/cmd/script host) with hidden or encoded arguments.";
            return;
        }

        // Reached for a missing target only when no hidden interpreter is involved.
        if (!item.TargetExists)
        {
            item.Risk = StartupRisk.Suspicious;
            item.RiskReason = "Broken entry - the target file does not exist.";
            return;
        }

        // A valid signature alone is enough to skip this branch. An unsigned file with a known
        // publisher outside a suspicious location also ends up Normal.
        if (!good && (item.Publisher is "Unknown" or "-" or "" || item.Location == LocationStatus.Suspicious))
        {
            item.Risk = StartupRisk.Suspicious;
            // The placeholder-publisher reason takes precedence when both conditions hold.
            item.RiskReason = item.Publisher is "Unknown" or "-" or ""
                ? "Unknown publisher and not validly signed."
                : "Runs from a suspicious location (AppData/Temp/Downloads/ProgramData) and not validly signed.";
            return;
        }

        item.Risk = StartupRisk.Normal;
        item.RiskReason = "";
    }

    private void ToggleStartupFolder(StartupFolderItem? item)
    {
        if (item is null) return;
        // Items that need admin rights are not changed in a non-elevated session. The elevation
        // prompt is shown instead, and the toggle stops.
        if (item.RequiresAdmin && !IsElevatedMode)
        {
            EnsureElevated($"Changing the all-users startup item '{item.Name}'");
            return;
        }
        // The current Enabled state sets the direction: an enabled item is disabled, and a
        // disabled one is enabled.
        bool turningOff = item.Enabled;
        string verb = turningOff ? "Disable" : "Enable";
        if (!ConfirmDialog.Ask($"{verb} startup item",
                $"{verb} '{item.Name}'?\n\n" +
                (turningOff
                    ? "The file will be MOVED into a 'Disabled' subfolder inside the Startup folder. It is not deleted and can be re-enabled at any time."
                    : "The file will be moved back into the Startup folder and will run at the next logon."),
                verb))
            return;

        // The startup-folder service does the file move and returns success plus a message used on
        // failure.
        var (ok, msg) = turningOff ? _startupFolders.Disable(item) : _startupFolders.Enable(item);
        if (ok)
        {
            Log($"Startup folder item '{item.Name}' {(turningOff ? "disabled" : "enabled")}.");
            // Only the counts and the summary are refreshed; the list is not re-enumerated.
            RaiseStartupFoldersCounts();
            StartupFoldersSummary = $"{StartupFoldersTotal} startup folder item(s) - {StartupFoldersEnabled} enabled, {StartupFoldersDisabled} disabled.";
        }
        else
        {
            Log("Could not change '" + item.Name + "': " + msg);
            MessageBox.Show(msg, "Startup Folders", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenStartupFolderLocation(StartupFolderItem? item)
    {
        if (item is null) return;
        try
        {
            // Prefers selecting the file in Explorer. If it is gone, it opens the Startup folder
            // itself, and if neither exists nothing happens.
            if (System.IO.File.Exists(item.DiskPath))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{item.DiskPath}\"") { UseShellExecute = true });
            else if (System.IO.Directory.Exists(item.StartupFolderPath))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.StartupFolderPath) { UseShellExecute = true });
        }
        catch (Exception ex) { Log("Could not open location: " + ex.Message); }
    }

    private void CopyToClipboard(string? text, string what)
    {
        // "-" is treated as a placeholder, like null or empty, so it is never copied.
        if (string.IsNullOrEmpty(text) || text == "-") { Log("No " + what + " to copy."); return; }
        try { Clipboard.SetText(text); Log("Copied " + what + " to clipboard."); }
        catch (Exception ex) { Log("Could not copy " + what + ": " + ex.Message); }
    }

    private void TrustStartupFolderItem(StartupFolderItem? item, bool toWhitelist)
    {
        if (item is null) return;
        // Entries whose hash could not be computed (see EnrichStartupFolderItem) cannot be
        // trust-listed.
        if (string.IsNullOrEmpty(item.Sha256))
        {
            MessageBox.Show("This item has no SHA256 hash (the target could not be read, e.g. a script or a broken shortcut), so it cannot be added by hash.",
                toWhitelist ? "Add to Whitelist" : "Add to Blocklist", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Maps the item into a ProcessRecord so the same AddToWhitelist and AddToBlocklist paths
        // used elsewhere handle it.
        var rec = new ProcessRecord { Name = item.Name, Path = item.TargetPath, Sha256 = item.Sha256, Publisher = item.Publisher, Signature = item.Signature, Location = item.Location };
        if (toWhitelist) AddToWhitelist(rec); else AddToBlocklist(rec);
    }

    // ---- trust lists (Whitelist / Blocklist tabs) ----

    public WhitelistEntry? SelectedWhitelistEntry { get => _selectedWhitelistEntry; set => Set(ref _selectedWhitelistEntry, value); }

    public BlocklistEntry? SelectedBlocklistEntry { get => _selectedBlocklistEntry; set => Set(ref _selectedBlocklistEntry, value); }

    /// <summary>
    /// Entries marked Removed stay in the collection but are not counted.
    /// </summary>
    public int WhitelistCount => Whitelist.Count(e => e.TrustStatus != TrustStatus.Removed);
    /// <summary>
    /// Counts distinct publishers among Trusted entries, case-insensitively, ignoring placeholder
    /// values.
    /// </summary>
    public int TrustedPublishersCount => Whitelist.Where(e => e.TrustStatus == TrustStatus.Trusted && e.Publisher is not ("" or "-" or "Unknown")).Select(e => e.Publisher!).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    /// <summary>
    /// Uses local time with a seven-day inclusive window, across every trust status including
    /// Removed.
    /// </summary>
    public int RecentlySeenCount => Whitelist.Count(e => (DateTime.Now - e.LastSeenDate).TotalDays <= 7);
    public int WhitelistHashChangedCount => Whitelist.Count(e => e.TrustStatus == TrustStatus.HashChanged);
    public int NeedsReverifyCount => Whitelist.Count(e => e.TrustStatus == TrustStatus.NeedsReverification);

    /// <summary>
    /// Entries marked Removed are excluded, the same way as in WhitelistCount.
    /// </summary>
    public int BlocklistCount => Blocklist.Count(e => e.BlockStatus != BlockStatus.Removed);
    public int NetworkBlockedCount => Blocklist.Count(e => e.NetworkBlocked);
    public int ExecutionBlockedCount => Blocklist.Count(e => e.ExecutionBlocked);
    /// <summary>
    /// Pending means neither network nor execution blocked and no failed rule. HashBlocked is not
    /// considered, so an entry blocked only by hash counts as pending.
    /// </summary>
    public int PendingRulesCount => Blocklist.Count(e => !e.NetworkBlocked && !e.ExecutionBlocked && !e.RuleFailed);
    public int FailedRulesCount => Blocklist.Count(e => e.RuleFailed);
    public int HashBlockedCount => Blocklist.Count(e => e.HashBlocked);

    /// <summary>Audit vs Enforce toggle for the hash blocking. Flipping it re-applies the policy right away if there are hash blocks to re-apply.</summary>
    public bool WdacEnforce
    {
        // Backing field for the Audit/Enforce choice.
        get => _wdacEnforce;
        set
        {
            // The mode text and re-apply run only when Set reports a change.
            if (Set(ref _wdacEnforce, value))
            {
                OnPropertyChanged(nameof(WdacModeText));
                // The re-apply is not awaited, and it is skipped when no entry is hash-blocked.
                if (Blocklist.Any(e => e.HashBlocked)) ReapplyWdacAsync();
            }
        }
    }
    public string WdacModeText => WdacEnforce
        ? "ENFORCE - files are blocked by hash before they run."
        : "AUDIT - nothing is blocked yet; events are only logged. Switch to Enforce to block.";
    /// <summary>
    /// Each read asks the WDAC service again; nothing is cached.
    /// </summary>
    public bool IsWdacSupported => _wdac.IsSupported(out _);
    /// <summary>
    /// Returns the reason text that IsSupported reports through its out parameter.
    /// </summary>
    public string WdacStatusText { get { _wdac.IsSupported(out var why); return why; } }

    public string BlocklistHelpText => BlocklistHelp;

    // ---- commands ----
    public ICommand BulkWhitelistCommand { get; private set; } = null!;
    /// <summary>
    /// Like the startup commands, these remain null until assigned.
    /// </summary>
    public ICommand BulkBlocklistCommand { get; private set; } = null!;
    public ICommand SaveWhitelistTxtCommand { get; private set; } = null!;
    public ICommand LoadWhitelistTxtCommand { get; private set; } = null!;
    public ICommand SaveBlocklistTxtCommand { get; private set; } = null!;
    public ICommand LoadBlocklistTxtCommand { get; private set; } = null!;
    public ICommand AddToWhitelistCommand { get; private set; } = null!;
    public ICommand PickAndWhitelistCommand { get; private set; } = null!;
    public ICommand RemoveCheckedWhitelistCommand { get; private set; } = null!;
    public ICommand RemoveFromWhitelistCommand { get; private set; } = null!;
    public ICommand ReverifyWhitelistEntryCommand { get; private set; } = null!;
    public ICommand ReverifyAllWhitelistCommand { get; private set; } = null!;
    public ICommand ExportWhitelistCommand { get; private set; } = null!;
    public ICommand ImportWhitelistCommand { get; private set; } = null!;
    public ICommand ClearWhitelistCommand { get; private set; } = null!;
    public ICommand AddToBlocklistCommand { get; private set; } = null!;
    public ICommand PickAndBlocklistCommand { get; private set; } = null!;
    public ICommand RemoveCheckedBlocklistCommand { get; private set; } = null!;
    public ICommand RemoveFromBlocklistCommand { get; private set; } = null!;
    public ICommand BlockNetworkCommand { get; private set; } = null!;
    public ICommand UnblockNetworkCommand { get; private set; } = null!;
    public ICommand BlockExecutionCommand { get; private set; } = null!;
    public ICommand UnblockExecutionCommand { get; private set; } = null!;
    public ICommand BlockExecutionHashCommand { get; private set; } = null!;
    public ICommand UnblockExecutionHashCommand { get; private set; } = null!;
    public ICommand ExportBlocklistCommand { get; private set; } = null!;
    public ICommand ImportBlocklistCommand { get; private set; } = null!;
    public ICommand RecheckBlocklistCommand { get; private set; } = null!;
}
