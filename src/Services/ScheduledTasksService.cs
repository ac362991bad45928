/*
 * Walks Task Scheduler through its COM service, starting at the root folder and descending
 * depth-first into every subfolder it can read, and turns each readable task into a
 * ScheduledTaskItem sorted by name. Each item takes its display text from the first trigger, its
 * command from the first executable action, its account and elevation from the principal, and its
 * publisher from the executable's version resource. SetEnabled opens its own connection and finds
 * the task again by its full path, so it does not depend on an earlier Enumerate call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Lists Task Scheduler tasks via ITaskService (COM).
/// </summary>
public sealed class ScheduledTasksService
{
    /// <summary>
    /// Trigger type codes matched in TriggerName; the event trigger uses 0, not 10.
    /// </summary>
    private const int TRIGGER_TIME = 1;
    private const int TRIGGER_DAILY = 2;
    private const int TRIGGER_WEEKLY = 3;
    private const int TRIGGER_MONTHLY = 4;
    private const int TRIGGER_MONTHLYDOW = 5;
    private const int TRIGGER_IDLE = 6;
    private const int TRIGGER_REGISTRATION = 7;
    private const int TRIGGER_BOOT = 8;
    private const int TRIGGER_LOGON = 9;
    private const int TRIGGER_EVENT = 0;
    private const int ACTION_EXEC = 0;
    private const int RUNLEVEL_HIGHEST = 1;

    /// <summary>
    /// Returns an empty list when the Schedule.Service ProgID is not registered or no instance is
    /// created; the result is sorted case-insensitively by Name.
    /// </summary>
    public List<ScheduledTaskItem> Enumerate()
    {
        var items = new List<ScheduledTaskItem>();
        var type = Type.GetTypeFromProgID("Schedule.Service");
        if (type is null) return items;

        // A failed connection or root folder is thrown to the caller, so it is not shown as a
        // system with no tasks.
        dynamic? svc = Activator.CreateInstance(type);
        if (svc is null) return items;
        svc.Connect();
        dynamic folder = svc.GetFolder("\\");
        Recurse(folder, items);
        return items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Tasks and subfolders are read under separate catches, so a task or folder that fails to read
    /// is skipped without losing its siblings; a folder's tasks are added before its subfolders are
    /// visited.
    /// </summary>
    private void Recurse(dynamic folder, List<ScheduledTaskItem> items)
    {
        try
        {
            foreach (dynamic task in (System.Collections.IEnumerable)folder.GetTasks(1))
            { try { items.Add(Build(task)); } catch { } }
        }
        catch { }
        try
        {
            foreach (dynamic sub in (System.Collections.IEnumerable)folder.GetFolders(0))
            { try { Recurse(sub, items); } catch { } }
        }
        catch { }
    }

    /// <summary>
    /// Each field falls back to a default when its read fails, except task.Definition, whose
    /// exception reaches Recurse and drops the whole task.
    /// </summary>
    private ScheduledTaskItem Build(dynamic task)
    {
        var path = SafeStr(() => (string)task.Path);          // e.g. \Folder\Task
        var name = SafeStr(() => (string)task.Name);
        // "\Folder\Task" gives "\Folder\" (up to and including the last backslash); an empty path
        // gives "\".
        var folderPath = path.Contains('\\') ? path[..(path.LastIndexOf('\\') + 1)] : "\\";

        bool enabled = true;
        try { enabled = (bool)task.Enabled; } catch { }

        dynamic def = task.Definition;

        var triggerDisplay = "Other";
        int repeatMinutes = 0;
        try
        {
            var triggers = def.Triggers;
            // Trigger and action collections are 1-based, so index 1 is the first trigger; any
            // later triggers are ignored.
            if (triggers.Count >= 1)
            {
                var t = triggers[1];
                var type = (int)t.Type;
                var repetitionInterval = SafeStr(() => (string)t.Repetition.Interval);
                // A repetition interval overrides the trigger type: "PT15M" gives 15 minutes and
                // "Every 15 minutes"; an unparseable interval becomes zero, giving 0 and
                // "Repeating".
                if (!string.IsNullOrEmpty(repetitionInterval))
                {
                    var span = ParseIso(repetitionInterval);
                    repeatMinutes = (int)Math.Round(span.TotalMinutes);
                    triggerDisplay = FormatEvery(span);
                }
                else
                {
                    triggerDisplay = TriggerName(type);
                }
            }
        }
        catch { }

        string? actionPath = null;
        string actionArgs = "";
        bool hasAction = false;
        try
        {
            dynamic actions = def.Actions;
            // Takes only the first action of the exec type; other action types are skipped.
            for (int i = 1; i <= (int)actions.Count; i++)
            {
                dynamic a = actions[i];
                if ((int)a.Type != ACTION_EXEC) continue;
                actionPath = SafeStr(() => (string)a.Path);
                actionArgs = SafeStr(() => (string)a.Arguments);
                hasAction = true;
                break;
            }
        }
        catch { }

        // A quoted "%windir%\x.exe" becomes an unquoted, expanded path, and only that expanded
        // path is checked for existence.
        var expandedPath = string.IsNullOrWhiteSpace(actionPath) ? null : Environment.ExpandEnvironmentVariables(actionPath.Trim().Trim('"'));
        var exists = expandedPath is not null && File.Exists(expandedPath);
        var cmd = hasAction
            ? (!string.IsNullOrEmpty(actionArgs) ? $"{expandedPath} {actionArgs}" : expandedPath ?? "")
            : "(no executable action)";

        string run = "-";
        bool highest = false;
        try
        {
            dynamic principal = def.Principal;
            var uid = SafeStr(() => (string)principal.UserId);
            var gid = SafeStr(() => (string)principal.GroupId);
            // The user id is preferred; the group id is used only when the user id is empty.
            run = FriendlyAccount(!string.IsNullOrEmpty(uid) ? uid : gid);
            highest = (int)principal.RunLevel == RUNLEVEL_HIGHEST;
        }
        catch { }

        return new ScheduledTaskItem
        {
            Name = name,
            TaskFolder = folderPath,
            FullPath = path,
            TriggerDisplay = triggerDisplay,
            RepeatMinutes = repeatMinutes,
            Command = cmd,
            ActionPath = expandedPath,
            Arguments = actionArgs,
            HasAction = hasAction,
            ActionExists = exists,
            RunAs = run,
            HighestPrivileges = highest,
            Enabled = enabled,
            Publisher = ReadPublisher(expandedPath)
        };
    }

    /// <summary>Enable or disable a task via the Task Scheduler (COM). Caller should confirm first.</summary>
    public (bool ok, string message) SetEnabled(ScheduledTaskItem item, bool enabled)
    {
        // Builds a fresh COM connection and looks the task up from the root by item.FullPath.
        var type = Type.GetTypeFromProgID("Schedule.Service");
        if (type is null) return (false, "Task Scheduler service is unavailable.");
        try
        {
            dynamic? svc = Activator.CreateInstance(type);
            if (svc is null) return (false, "Could not start the Task Scheduler service.");
            svc.Connect();
            dynamic folder = svc.GetFolder("\\");
            dynamic task = folder.GetTask(item.FullPath);
            task.Enabled = enabled;
            // The item is updated only after the COM assignment succeeds, so a failure leaves it
            // unchanged.
            item.Enabled = enabled;
            return (true, enabled ? "Task enabled." : "Task disabled.");
        }
        catch (UnauthorizedAccessException)
        {
            return (false, "Access denied. Changing this task requires administrator rights.");
        }
        catch (Exception ex)
        {
            var msg = ex.Message;
            // Other access-denied errors arrive as general COM exceptions, so they are recognised
            // by message text.
            if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                msg = "Access denied. Changing a SYSTEM / all-users task requires administrator rights.";
            return (false, msg);
        }
    }

    private static string TriggerName(int type) => type switch
    {
        TRIGGER_LOGON => "At logon",
        TRIGGER_BOOT => "At startup",
        TRIGGER_DAILY => "Daily",
        TRIGGER_WEEKLY => "Weekly",
        TRIGGER_MONTHLY or TRIGGER_MONTHLYDOW => "Monthly",
        TRIGGER_TIME => "One time",
        TRIGGER_IDLE => "On idle",
        TRIGGER_REGISTRATION => "At registration",
        TRIGGER_EVENT => "On event",
        _ => "Other"
    };

    private static TimeSpan ParseIso(string iso)
    {
        // Reads an ISO 8601 duration such as "PT1H30M"; malformed text yields zero rather than an
        // exception.
        try { return XmlConvert.ToTimeSpan(iso); } catch { return TimeSpan.Zero; }
    }

    private static string FormatEvery(TimeSpan span)
    {
        // 90 minutes gives "Every 1h 30m"; 120 minutes gives "Every 2 hours"; zero or negative
        // gives "Repeating".
        if (span <= TimeSpan.Zero) return "Repeating";
        if (span.TotalMinutes < 60) return $"Every {span.TotalMinutes:0} minutes";
        if (span.Minutes == 0) return $"Every {span.TotalHours:0} hour{(span.TotalHours >= 2 ? "s" : "")}";
        return $"Every {span.Hours}h {span.Minutes}m";
    }

    private static string FriendlyAccount(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "-";
        var s = id.Trim();
        // SYSTEM is recognised by SID, by bare name, by LocalSystem, or with any domain prefix.
        if (s == "S-1-5-18" || s.EndsWith("\\SYSTEM", StringComparison.OrdinalIgnoreCase)
            || s.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase)
            || s.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
            return "SYSTEM";
        if (s == "S-1-5-19") return "LOCAL SERVICE";
        if (s == "S-1-5-20") return "NETWORK SERVICE";
        var i = s.LastIndexOf('\\');
        return i >= 0 ? s[(i + 1)..] : s;
    }

    /// <summary>
    /// Returns the file's CompanyName trimmed, or "Unknown" when the path is empty, missing,
    /// unreadable or has a blank company name.
    /// </summary>
    internal static string ReadPublisher(string? path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var v = FileVersionInfo.GetVersionInfo(path).CompanyName;
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
        }
        catch { }
        return "Unknown";
    }

    private static string SafeStr(Func<string> getter)
    {
        // Turns both a null result and a thrown COM error into an empty string.
        try { return getter() ?? ""; } catch { return ""; }
    }
}
