/*
 * Loads and acts on two lists in this view model: a remote-access and users audit, and the
 * scheduled tasks. Both loads follow one pattern: set a loading flag and clear the collection,
 * then enumerate and enrich rows on a thread-pool thread. They then refill the collection on the
 * calling thread, refresh the summary text, optionally record a history entry with elapsed
 * seconds, and have WPF re-query command states. Audit rows get a risk level from ClassifyAudit,
 * and task rows get location, signature, hash and a verdict from EnrichScheduledTask. The account
 * and service actions confirm with the user, require elevation, call a service and reload the
 * audit only when that call reports success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;

namespace SysSignInspectorPro.ViewModels;

/// <summary>
/// Remote Access &amp; Users Audit: the event list, counts and actions (info / watchlist / export /
/// whitelist / blocklist / disable / remove-from-admins / stop / open file location).
/// Scheduled Tasks: the task list, loading, risk evaluation and task administration.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds AuditItems from scratch. Only when record is true is a history entry written; the
    /// reloads after the actions below pass nothing, so they add no history.
    /// </summary>
    private async Task LoadAuditAsync(bool record = false)
    {
        // The flag is cleared further down even when enumeration throws, because the catch swaps
        // in an empty result instead of rethrowing.
        AuditLoading = true;
        var sw = Stopwatch.StartNew();
        // Clearing and refilling run outside Task.Run, on the thread that called this method; only
        // enumeration and enrichment run on the worker.
        AuditItems.Clear();

        RemoteAccessAuditService.AuditResult result;
        try
        {
            result = await Task.Run(() =>
            {
                // Signature checks and hashing are done per file here, off the calling thread,
                // because they can be slow.
                var r = _audit.Enumerate();

                // Enrich remote-access-tool rows with publisher + SHA-256 (best effort; can be slow).
                foreach (var it in r.Items)
                {
                    // Only remote-tool rows whose file exists are enriched, but every row is
                    // classified afterwards. Classification must follow enrichment because the
                    // remote-tool branch of ClassifyAudit reads Publisher.
                    if (it.Kind == AuditKind.RemoteTool && it.FilePath != null && File.Exists(it.FilePath))
                    {
                        try
                        {
                            var sig = _signature.VerifyIncludingCatalog(it.FilePath);
                            // A null, empty or "-" publisher becomes "Unknown", which
                            // ClassifyAudit treats as an unknown publisher.
                            it.Publisher = string.IsNullOrEmpty(sig.Publisher) || sig.Publisher == "-" ? "Unknown" : sig.Publisher;
                            // The lambda is synchronous, so the hash task is waited on. A null
                            // hash becomes "", which TrustAudit later rejects as having no hash.
                            it.Sha256 = (_hash.ComputeSha256Async(it.FilePath).GetAwaiter().GetResult()) ?? "";
                        }
                        catch { /* best effort */ }
                    }

                    (it.Risk, it.RiskReason) = ClassifyAudit(it);
                }

                // Newest first; rows with no Time sort as DateTime.MinValue and so end up last.
                return r with { Items = r.Items.OrderByDescending(i => i.Time ?? DateTime.MinValue).ToList() };
            });
        }
        catch (Exception ex)
        {
            Log($"Remote access audit failed: {ex.Message}");
            // An empty item list with the exception message as Warning, so the summary below shows
            // the message after the ⚠ marker.
            result = new RemoteAccessAuditService.AuditResult(new(), ex.Message);
        }

        foreach (var i in result.Items) AuditItems.Add(i);
        // The count properties are not raised by the refill itself, so they are raised here to
        // make bindings read them again.
        RaiseAuditCounts();

        // Only event kinds are counted; LocalUser, Administrator, ActiveSession and RemoteTool
        // rows are left out. Example: 3 local users, 2 logons and 1 failed logon give "3 audit
        // event(s)".
        var totalEv = AuditItems.Count(i => i.Kind is AuditKind.Logon or AuditKind.RemoteDesktop
                                                   or AuditKind.FailedLogon or AuditKind.AccountChange);
        AuditSummary = $"{totalEv} audit event(s) - {AuditRemoteLogons} remote logons, " +
                       $"{AuditFailedLogons} failed logons, {AuditSuspicious} suspicious.";
        if (result.Warning != null) { AuditSummary += "  ⚠ " + result.Warning; Log("Audit: " + result.Warning); }

        AuditView.Refresh();
        AuditLoading = false;
        sw.Stop();
        // History stores the full row count, not totalEv, with the suspicious count as the flagged
        // figure.
        if (record) RecordHistory("Remote Access & Users Audit", "Audit", AuditItems.Count, AuditSuspicious,
            $"{AuditLocalUsers} local users · {AuditAdmins} administrators · {AuditRemoteLogons} remote logons · " +
            $"{AuditFailedLogons} failed · {AuditActiveSessions} sessions · {AuditSuspicious} suspicious",
            sw.Elapsed.TotalSeconds);
        // Makes WPF re-run CanExecute so that commands gated on a loading flag are re-enabled.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Raises a change notification for each audit count property so bound counters update after
    /// AuditItems is rebuilt.
    /// </summary>
    private void RaiseAuditCounts()
    {
        OnPropertyChanged(nameof(AuditLocalUsers));
        OnPropertyChanged(nameof(AuditAdmins));
        OnPropertyChanged(nameof(AuditRemoteLogons));
        OnPropertyChanged(nameof(AuditFailedLogons));
        OnPropertyChanged(nameof(AuditActiveSessions));
        OnPropertyChanged(nameof(AuditSuspicious));
    }

    /// <summary>Risk level + short reason for an audit event.</summary>
    private static (ServiceRisk risk, string reason) ClassifyAudit(RemoteAccessAuditItem i)
    {
        // Computed once for every row, even for kinds that ignore it. isBuiltin compares the
        // account name only, case-insensitively.
        bool publicIp  = RemoteAccessAuditService.IsPublicIp(i.SourceIp);
        bool isBuiltin = i.User.Equals("Administrator", StringComparison.OrdinalIgnoreCase);

        switch (i.Kind)
        {
            case AuditKind.LocalUser:
                // Guest scores Medium only when Status is exactly "Enabled" (case-sensitive);
                // otherwise every local user is Low.
                if (i.User.Equals("Guest", StringComparison.OrdinalIgnoreCase) && i.Status == "Enabled")
                    return (ServiceRisk.Medium, "Guest account is enabled.");
                return (ServiceRisk.Low, "Local user account.");
            case AuditKind.Administrator:
                return isBuiltin ? (ServiceRisk.Medium, "Built-in Administrator is a member of the group.")
                                 : (ServiceRisk.Low, "Member of the Administrators group.");
            case AuditKind.Logon:
                // Logon type is compared as a string. The public-IP test comes first, so type "3"
                // from a public IP is High, type "3" otherwise is Medium, and any other type (for
                // example "2") is Low.
                if (i.LogonTypeDisplay == "3" && publicIp) return (ServiceRisk.High, "Network logon from a public IP.");
                if (i.LogonTypeDisplay == "3")             return (ServiceRisk.Medium, "Network logon from another machine.");
                return (ServiceRisk.Low, "Interactive/unlock logon.");
            case AuditKind.RemoteDesktop:
                // Both checks give High; the public-IP one comes first, so only its reason is
                // shown when both apply.
                if (publicIp) return (ServiceRisk.High, "Remote Desktop logon from a public/unknown IP.");
                if (isBuiltin) return (ServiceRisk.High, "Administrator account used over Remote Desktop.");
                return (ServiceRisk.Medium, "Remote Desktop logon from a local IP.");
            case AuditKind.FailedLogon:
                return publicIp ? (ServiceRisk.High, "Failed logon from a public IP (possible brute force).")
                                : (ServiceRisk.Medium, "Failed authentication attempt.");
            case AuditKind.AccountChange:
                // Any event ID not listed falls to Low.
                return i.EventId switch
                {
                    4720 => (ServiceRisk.High, "A new user account was created."),
                    4732 => (ServiceRisk.High, "A user was added to a privileged local group."),
                    1102 => (ServiceRisk.High, "The Security audit log was cleared."),
                    4726 => (ServiceRisk.Medium, "A user account was deleted."),
                    4672 => (ServiceRisk.Medium, "Special privileges were assigned to a logon."),
                    _    => (ServiceRisk.Low, "Account/group change."),
                };
            case AuditKind.ActiveSession:
                // Type "10" sessions are Medium; every other session is Low.
                if (i.LogonTypeDisplay == "10") return (ServiceRisk.Medium, "Active Remote Desktop session.");
                return (ServiceRisk.Low, "Local console session.");
            // Catches RemoteTool and any kind not listed above.
            default: // remote tool
                bool unknown = i.Publisher is "Unknown" or "-" or "";
                // Case-insensitive substring tests with a backslash on each side, so
                // "C:\Users\x\AppData\Local\t.exe" matches.
                bool fromUser = i.FilePath != null && (i.FilePath.Contains("\\appdata\\", StringComparison.OrdinalIgnoreCase)
                                || i.FilePath.Contains("\\temp\\", StringComparison.OrdinalIgnoreCase)
                                || i.FilePath.Contains("\\downloads\\", StringComparison.OrdinalIgnoreCase));
                // Example: active and signed under Program Files gives Medium, active with
                // publisher "Unknown" gives High, and not active gives Low whatever the publisher
                // or path.
                if (i.Status == "Active" && (unknown || fromUser))
                    return (ServiceRisk.High, "Active remote tool with unknown publisher or from a user path.");
                if (i.Status == "Active") return (ServiceRisk.Medium, "A remote-access tool is currently running.");
                return (ServiceRisk.Low, "Remote-access tool installed but not active.");
        }
    }

    /// <summary>
    /// Click-to-detail text: time, user, logon type, access method, source IP, workstation,
    /// status, risk and reason, followed by the event details.
    /// </summary>
    private static string AuditDetailsText(RemoteAccessAuditItem i) =>
        $"Time: {i.TimeDisplay}\nUser: {i.User}\nLogon Type: {i.LogonTypeDisplay}\nAccess: {i.AccessMethod}\n" +
        $"Source IP: {i.SourceIp}\nWorkstation: {i.Workstation}\nStatus: {i.Status}\nRisk: {i.RiskDisplay} ({i.RiskReason})\n{i.Details}";

    /// <summary>Record a user/IP of interest on the session watchlist (logged for the report).</summary>
    private void Watchlist(string value, string what)
    {
        // Nothing is stored by this method; the watchlist exists only as log lines.
        if (string.IsNullOrEmpty(value) || value == "-") { Log("No " + what + " to add to the watchlist."); return; }
        Log($"Watchlist: added {what} '{value}' for monitoring.");
        MessageBox.Show($"Added {what} '{value}' to the session watchlist (logged).", "Watchlist", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ViewAuditDetails(RemoteAccessAuditItem? i)
    {
        if (i == null) return;
        // File, publisher and hash are appended only for remote-tool rows.
        var filePart = i.Kind == AuditKind.RemoteTool ? $"\nFile: {i.FilePath}\nPublisher: {i.Publisher}\nSHA256: {i.Sha256}" : "";
        MessageBox.Show(AuditDetailsText(i) + filePart, "Audit event - " + i.User, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ExportAudit(RemoteAccessAuditItem? i)
    {
        if (i == null) return;
        // The default name is stamped with local time to the second.
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Export audit event",
            Filter = "JSON file (*.json)|*.json", FileName = $"audit_{DateTime.Now:yyyyMMdd_HHmmss}.json" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The anonymous type's property names become the JSON keys; publisher and hash are not
            // exported.
            var o = new { i.TimeDisplay, i.User, i.LogonTypeDisplay, i.AccessMethod, i.SourceIp,
                          i.Workstation, i.Status, i.RiskDisplay, i.RiskReason, i.EventId, i.Details, i.FilePath };
            // Any write or serialisation failure is shown in an error box and is not logged.
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = true }));
            Log("Exported audit event.");
            MessageBox.Show("Event exported.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void TrustAudit(RemoteAccessAuditItem? i, bool toWhitelist)
    {
        if (i == null) return;
        // Whitelist/Blocklist key off a file HASH. Only a detected remote-tool file has one.
        if (i.Kind != AuditKind.RemoteTool || i.FilePath == null || !File.Exists(i.FilePath) || string.IsNullOrEmpty(i.Sha256))
        {
            MessageBox.Show("Whitelist/Blocklist work on files by hash. Only a detected remote-tool file can be " +
                            "added here.", toWhitelist ? "Add to Whitelist" : "Add to Blocklist",
                            MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The row's User becomes the record's Name. The record is handed to the same whitelist and
        // blocklist helpers the process views use.
        var proc = new ProcessRecord { Name = i.User, Path = i.FilePath, Sha256 = i.Sha256, Publisher = i.Publisher };
        if (toWhitelist) AddToWhitelist(proc); else AddToBlocklist(proc);
    }

    private void DisableUser(RemoteAccessAuditItem? i)
    {
        if (i == null || string.IsNullOrEmpty(i.User)) return;
        // Only account rows can be disabled, because the operation acts on the user name.
        if (i.Kind is not (AuditKind.LocalUser or AuditKind.Administrator))
        { MessageBox.Show("Select a local user or administrator row to disable an account.", "Disable user", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Protected names and the signed-in user are refused before any prompt.
        if (ProtectedAccounts.Contains(i.User) || i.User.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase))
        { MessageBox.Show($"'{i.User}' is a protected/built-in or the current account and cannot be disabled from here.", "Disable user", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The user confirms before elevation is checked, so declining never triggers elevation.
        if (MessageBox.Show($"Disable the local user account '{i.User}'?\n\nThe account will not be able to log on until re-enabled. Continue?",
                            "Disable user", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (!EnsureElevated($"Disabling the user '{i.User}'")) return;

        var (ok, msg) = _audit.DisableUser(i.User);
        Log(ok ? $"User '{i.User}' disabled." : $"Disable user failed: {msg}");
        MessageBox.Show(msg, "Disable user", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        // Fire-and-forget reload without record, so the list reflects the change and no history
        // entry is written.
        if (ok) _ = LoadAuditAsync();
    }

    private void RemoveFromAdmins(RemoteAccessAuditItem? i)
    {
        if (i == null || string.IsNullOrEmpty(i.User)) return;
        // Unlike DisableUser, the row kind is not checked here; only the built-in name and the
        // signed-in user are refused.
        if (i.User.Equals("Administrator", StringComparison.OrdinalIgnoreCase)
            || i.User.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase))
        { MessageBox.Show($"'{i.User}' is the built-in Administrator or your current account - removing it from " +
                          "Administrators is blocked to avoid lockout.", "Remove from Administrators", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (MessageBox.Show($"Remove '{i.User}' from the Administrators group?\n\nThe account keeps existing but loses " +
                            "elevated rights. Continue?", "Remove from Administrators", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (!EnsureElevated($"Removing '{i.User}' from Administrators")) return;

        var (ok, msg) = _audit.RemoveFromAdministrators(i.User);
        Log(ok ? $"Removed '{i.User}' from Administrators." : $"Remove from Administrators failed: {msg}");
        MessageBox.Show(msg, "Remove from Administrators", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        if (ok) _ = LoadAuditAsync();
    }

    private void StopRemoteTool(RemoteAccessAuditItem? i)
    {
        if (i == null) return;
        // Stopping needs a service name, which only some remote-tool rows carry.
        if (i.Kind != AuditKind.RemoteTool || string.IsNullOrEmpty(i.ServiceName))
        { MessageBox.Show("This action stops the Windows SERVICE of a detected remote tool. Select a remote-tool row that has a service.", "Stop remote tool", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (!Views.ConfirmDialog.Ask("Stop remote tool service", $"Stop the service '{i.ServiceName}' for {i.AccessMethod}?\n\nThis stops the remote-access tool until it is started again.", "Stop")) return;
        if (!EnsureElevated($"Stopping the service '{i.ServiceName}'")) return;

        // The ServiceItem carries only Name, which is all this call is given.
        var (ok, msg) = _servicesSvc.Stop(new ServiceItem { Name = i.ServiceName });
        Log(ok ? $"Stopped remote tool service '{i.ServiceName}'." : $"Stop service failed: {msg}");
        MessageBox.Show(msg, "Stop remote tool", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        if (ok) _ = LoadAuditAsync();
    }

    private void OpenAuditFileLocation(RemoteAccessAuditItem? i)
    {
        // A null row, a null path or a missing file all end here with a log line.
        if (i?.FilePath == null || !File.Exists(i.FilePath)) { Log("No file path available for this row."); return; }
        // Explorer's /select opens the folder with the file highlighted; the quotes keep paths
        // with spaces intact.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{i.FilePath}\"") { UseShellExecute = true }); }
        catch (Exception ex) { Log($"Could not open file location: {ex.Message}"); }
    }

    /// <summary>The task selected in the Scheduled Tasks grid (drives the detail pane).</summary>
    public ScheduledTaskItem? SelectedScheduledTask
    {
        get => _selectedScheduledTask;
        set => Set(ref _selectedScheduledTask, value);
    }

    /// <summary>Status-bar style summary of the last Scheduled Tasks scan.</summary>
    public string ScheduledTasksSummary
    {
        get => _scheduledTasksSummary;
        set => Set(ref _scheduledTasksSummary, value);
    }

    /// <summary>True while the task list is being read or enriched.</summary>
    public bool ScheduledTasksLoading
    {
        get => _scheduledTasksLoading;
        set => Set(ref _scheduledTasksLoading, value);
    }

    /// <summary>
    /// These stay null! until InitializeScheduledTasks assigns them.
    /// </summary>
    public ICommand RefreshScheduledTasksCommand      { get; private set; } = null!;
    public ICommand ToggleScheduledTaskCommand        { get; private set; } = null!;
    public ICommand OpenTaskSchedulerCommand          { get; private set; } = null!;
    public ICommand OpenTaskFileLocationCommand       { get; private set; } = null!;
    public ICommand CopyTaskCommandCommand            { get; private set; } = null!;
    public ICommand CopyTaskPathCommand               { get; private set; } = null!;
    public ICommand CopyTaskHashCommand               { get; private set; } = null!;
    public ICommand WhitelistScheduledTaskCommand     { get; private set; } = null!;
    public ICommand BlocklistScheduledTaskCommand     { get; private set; } = null!;

    /// <summary>Register the Scheduled Tasks commands and load the task list at startup.</summary>
    private void InitializeScheduledTasks()
    {
        // Only this command records history. It is disabled while loading, which is why the load
        // ends by invalidating command states.
        RefreshScheduledTasksCommand = new RelayCommand(_ => _ = LoadScheduledTasksAsync(record: true),
            _ => !ScheduledTasksLoading);

        // A row passed as the command parameter wins; otherwise the selected task is used, and
        // null passes through to the handler.
        ToggleScheduledTaskCommand = new RelayCommand(p => ToggleScheduledTask(p as ScheduledTaskItem ?? SelectedScheduledTask));
        OpenTaskSchedulerCommand = new RelayCommand(_ => OpenTaskScheduler());
        OpenTaskFileLocationCommand = new RelayCommand(p => OpenTaskFileLocation(p as ScheduledTaskItem ?? SelectedScheduledTask));
        CopyTaskCommandCommand = new RelayCommand(p => CopyTaskCommand(p as ScheduledTaskItem ?? SelectedScheduledTask));
        CopyTaskPathCommand = new RelayCommand(p => CopyTaskPath(p as ScheduledTaskItem ?? SelectedScheduledTask));
        CopyTaskHashCommand = new RelayCommand(p => CopyTaskHash(p as ScheduledTaskItem ?? SelectedScheduledTask));
        WhitelistScheduledTaskCommand = new RelayCommand(p => TrustScheduledTask(p as ScheduledTaskItem ?? SelectedScheduledTask, toWhitelist: true));
        BlocklistScheduledTaskCommand = new RelayCommand(p => TrustScheduledTask(p as ScheduledTaskItem ?? SelectedScheduledTask, toWhitelist: false));

        // The startup load is not awaited and writes no history entry.
        _ = LoadScheduledTasksAsync();  // populate on startup
    }

    /// <summary>Read the task list and enrich + risk-score each row off the UI thread.</summary>
    private async Task LoadScheduledTasksAsync(bool record = false)
    {
        ScheduledTasksLoading = true;
        var sw = Stopwatch.StartNew();
        ScheduledTaskItems.Clear();

        List<ScheduledTaskItem> items;
        try
        {
            items = await Task.Run(() =>
            {
                // Each task is fully enriched before it is added, so no half-filled rows are ever
                // shown.
                var list = _scheduledTasks.Enumerate();
                foreach (var it in list) EnrichScheduledTask(it);
                return list;
            });
        }
        catch (Exception ex)
        {
            // On failure the list stays empty and only the log holds the error; unlike the audit,
            // the summary does not mention it.
            Log($"Could not read scheduled tasks: {ex.Message}");
            items = new();
        }

        foreach (var it in items) ScheduledTaskItems.Add(it);
        UpdateScheduledTasksSummary();
        ScheduledTasksLoading = false;
        sw.Stop();
        if (record)
        {
            // Example: 40 tasks, 31 enabled and 2 with HasRisk give "31 enabled · 9 disabled · 2
            // suspicious".
            int total = ScheduledTaskItems.Count;
            int enabled = ScheduledTaskItems.Count(i => i.Enabled);
            int susp = ScheduledTaskItems.Count(i => i.HasRisk);
            RecordHistory("Scheduled Tasks", "Refresh", total, susp,
                $"{enabled} enabled · {total - enabled} disabled · {susp} suspicious", sw.Elapsed.TotalSeconds);
        }
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Recompute the tasks summary line (enabled / disabled / suspicious counts).</summary>
    private void UpdateScheduledTasksSummary()
    {
        int total = ScheduledTaskItems.Count;
        int enabled = ScheduledTaskItems.Count(i => i.Enabled);
        // Disabled is derived, so every task counts as exactly one of enabled or disabled.
        int disabled = total - enabled;
        int risky = ScheduledTaskItems.Count(i => i.HasRisk);
        ScheduledTasksSummary = $"{total} scheduled task(s) - {enabled} enabled, {disabled} disabled, {risky} suspicious.";
    }

    /// <summary>Resolve action-path signature/location/hash and a risk verdict for one task.</summary>
    private void EnrichScheduledTask(ScheduledTaskItem item)
    {
        // Location, signature and hash are resolved only for an existing action file. Risk is
        // scored after this branch either way, because ClassifyTaskRisk reads the fields set here.
        if (item.ActionPath != null && item.ActionExists)
        {
            item.Location = _location.Classify(item.ActionPath);
            var sig = _signature.VerifyIncludingCatalog(item.ActionPath);
            item.Signature = sig.Status;
            // The task's own publisher is replaced only when it is a placeholder, and only by a
            // real signer name.
            if ((item.Publisher is "Unknown" or "-" or "") &&
                !string.IsNullOrEmpty(sig.Publisher) && sig.Publisher != "-")
                item.Publisher = sig.Publisher;
            // A hashing failure is ignored and leaves Sha256 unchanged; a null result becomes "".
            try { item.Sha256 = _hash.ComputeSha256Async(item.ActionPath).GetAwaiter().GetResult() ?? ""; } catch { }
        }
        else
        {
            // Tasks with no path or a missing file get NoPath and an Unknown signature.
            item.Location = LocationStatus.NoPath;
            item.Signature = SignatureStatus.Unknown;
        }

        (item.Risk, item.RiskReason) = ClassifyTaskRisk(item);
    }
}
