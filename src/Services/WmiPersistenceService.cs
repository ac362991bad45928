using System.IO;
using System.Management;
using System.Text.Json;
using System.Text.RegularExpressions;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Enumerates and removes WMI permanent event subscriptions, a stealthy persistence mechanism.
/// A reboot-surviving trigger is joined to a consumer that runs an action:
///   root\subscription: __EventFilter → trigger      \
///                      __EventConsumer → payload     > joined by __FilterToConsumerBinding
/// None of these live in the registry, so Task Manager, services.msc and most auto-runs
/// never show them.
/// </summary>
public sealed class WmiPersistenceService
{
    private const string Namespace = @"\\.\root\subscription";

    /// <summary>Enumerates all subscriptions; never throws (returns what it could read).</summary>
    public List<WmiPersistenceItem> Enumerate()
    {
        var list = new List<WmiPersistenceItem>();
        try
        {
            var scope = new ManagementScope(Namespace);
            scope.Connect();
            // Each class is queried on its own and swallows its own errors, so a failure reading
            // one class still leaves the other kinds listed.
            QueryClass(scope, "__EventFilter", WmiKind.EventFilter, list);
            QueryClass(scope, "__EventConsumer", WmiKind.EventConsumer, list);
            QueryClass(scope, "__FilterToConsumerBinding", WmiKind.Binding, list);
            // Must run after all three queries, because bindings copy the target command and file
            // from consumers already in the list.
            RelateBindings(list);
        }
        catch { /* access denied is expected for non-elevated; results stay empty */ }
        // Filters, consumers and bindings are grouped by kind first, then by name ignoring case,
        // so a partial read from a failed connect or query still comes back sorted.
        return list.OrderBy(i => i.Kind).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void QueryClass(ManagementScope scope, string className, WmiKind kind,
        List<WmiPersistenceItem> items)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + className));
            foreach (ManagementObject mo in searcher.Get())
            {
                // Each object is disposed even when Build throws on one property.
                try { items.Add(Build(mo, kind)); }
                catch { }
                finally { mo.Dispose(); }
            }
        }
        catch { }
    }

    private WmiPersistenceItem Build(ManagementObject mo, WmiKind kind)
    {
        string cls = Str(mo, "__CLASS");
        // Captures every populated property up front, so the raw JSON stays complete even if a
        // named field below reads back empty.
        var props = CaptureProps(mo);                       // before everything, for raw JSON
        var item = new WmiPersistenceItem
        {
            WmiClass = cls,
            Kind = kind,
            RelPath = Str(mo, "__RELPATH"),
            WmiPath = Str(mo, "__PATH"),
            RawProperties = props,
        };

        switch (kind)
        {
            case WmiKind.EventFilter:
                item.Name = Str(mo, "Name");
                string query = Str(mo, "Query");
                item.TriggerEvent = ParseTrigger(query);
                item.Description = "Monitors " + FirstClass(item.TriggerEvent) + " events";
                break;
            case WmiKind.EventConsumer:
                item.Name = Str(mo, "Name");
                (item.TargetCommand, item.TargetFile, item.Description) = ConsumerTarget(mo, cls);
                break;
            default:
                // Binding references look like "...:__EventFilter.Name=\"X\""; only the quoted
                // name and the consumer class are kept, and "?" appears when no Name key matches.
                string filter = Str(mo, "Filter"), consumer = Str(mo, "Consumer");
                item.RefFilterName = RefName(filter);
                item.RefConsumerName = RefName(consumer);
                item.RefConsumerClass = RefClass(consumer);
                item.Name = item.RefFilterName + "→" + item.RefConsumerName;
                item.Description = "Binds " + item.RefFilterName + " to " + item.RefConsumerName;
                break;
        }
        return item;
    }

    /// <summary>Resolves a consumer's execution target, the file it points to and a short
    /// description of its action.</summary>
    private static (string target, string file, string desc) ConsumerTarget(ManagementObject mo, string cls)
    {
        switch (cls)
        {
            case "CommandLineEventConsumer":
                string cmd = Str(mo, "CommandLineTemplate");
                // Falls back to ExecutablePath when the template is blank; if both are blank the
                // target shows "-" and no file is resolved.
                if (string.IsNullOrWhiteSpace(cmd)) cmd = Str(mo, "ExecutablePath");
                return (string.IsNullOrWhiteSpace(cmd) ? "-" : cmd, ExtractFile(cmd),
                    "Runs a command line when triggered");
            case "ActiveScriptEventConsumer":
                string file = Str(mo, "ScriptFileName"), engine = Str(mo, "ScriptingEngine");
                if (!string.IsNullOrWhiteSpace(file))
                    return (file, ExtractFile(file), "Runs a " + engine + " script file");
                // With no script file the code lives inline, so there is no file on disk to point
                // at.
                return ("(inline " + engine + " script)", null, "Runs an inline " + engine + " script");
            case "LogFileEventConsumer":
                return (Str(mo, "Filename"), null, "Writes to a log file");
            case "SMTPEventConsumer":
                return ("SMTP: " + Str(mo, "ToLine"), null, "Sends an email");
            case "NTEventLogEventConsumer":
                return ("Windows Event Log", null, "Writes a Windows event log entry");
            default:
                return ("-", null, "Executes an action when triggered");
        }
    }

    private static void RelateBindings(List<WmiPersistenceItem> items)
    {
        var consumers = items.Where(i => i.Kind == WmiKind.EventConsumer).ToList();
        foreach (var b in items.Where(i => i.Kind == WmiKind.Binding))
        {
            // Matched by name alone, ignoring case; when several consumer classes share a name the
            // first one in the list wins, whatever RefConsumerClass says.
            var c = consumers.FirstOrDefault(x =>
                x.Name.Equals(b.RefConsumerName, StringComparison.OrdinalIgnoreCase));
            if (c != null) { b.TargetCommand = c.TargetCommand; b.TargetFile = c.TargetFile; }
        }
    }

    /// <summary>Pretty JSON document of the item as WMI returned it (for audit export).</summary>
    public string ToJson(WmiPersistenceItem item) => JsonSerializer.Serialize(new
    {
        item.Name, item.TypeDisplay, item.WmiClass, item.Namespace, item.WmiPath,
        item.TargetCommand, item.TriggerEvent, item.RiskDisplay, item.RawProperties
    }, new JsonSerializerOptions { WriteIndented = true });

    public static string BackupFolder { get; } =
        Path.Combine(SettingsService.DataFolder, "wmi_backups");

    /// <summary>Exports the item's raw JSON under the wmi_backups folder as an audit trail
    /// for a permanently-deleted persistence object.</summary>
    public string? Backup(WmiPersistenceItem item)
    {
        try
        {
            Directory.CreateDirectory(BackupFolder);
            // Every character that is not a letter or digit becomes '_', so "a→b" turns into "a_b"
            // and is usable in a file name.
            string safe = new string(item.Name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            // e.g. __EventFilter_RtfExec_20260728_013000.json
            string fileName = $"{item.WmiClass}_{safe}_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            string path = Path.Combine(BackupFolder, fileName);
            File.WriteAllText(path, ToJson(item));
            return path;
        }
        catch { return null; }                 // never block a deletion on a failed audit copy
    }

    /// <summary>Deletes the WMI object. Returns status text.</summary>
    public (bool ok, string message) Delete(WmiPersistenceItem item)
    {
        // Without a relative path there is no way to address the object, so nothing is tried.
        if (string.IsNullOrEmpty(item.RelPath))
            return (false, "Object path is unavailable.");
        try
        {
            var scope = new ManagementScope(Namespace);
            scope.Connect();
            using var obj = new ManagementObject(scope, new ManagementPath(item.RelPath), null);
            // Get is called first so that an object already gone reports NotFound with its own
            // message rather than failing inside Delete.
            obj.Get();                // will throw NotFound if someone else already removed it
            obj.Delete();
            return (true, "WMI object removed.");
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotFound)
        {
            return (false, "Object not found (it may already have been removed).");
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
        {
            return (false, "Access denied. Removing this object requires administrator rights.");
        }
        catch (UnauthorizedAccessException)
        {
            return (false, "Access denied. Removing this object requires administrator rights.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // --- helpers ---

    /// <summary>Reads every populated property of the instance (cut long strings at 2000 chars).</summary>
    private static Dictionary<string, string> CaptureProps(ManagementObject mo)
    {
        var dict = new Dictionary<string, string>();
        try
        {
            foreach (PropertyData pd in mo.Properties)
            {
                if (pd.Value == null) continue;
                // Array values are joined with "; ", so ["a","b"] is stored as "a; b".
                string val = pd.Value is Array arr
                    ? string.Join("; ", arr.Cast<object>())
                    : pd.Value.ToString() ?? "";
                if (string.IsNullOrEmpty(val)) continue;
                // A 2500-character value is kept as its first 2000 characters plus "...", or 2003
                // in all.
                dict[pd.Name] = val.Length > 2000 ? val[..2000] + "..." : val;
            }
        }
        catch { }
        return dict;
    }

    /// <summary>Distills a WQL query into "EventClass (Condition)" or a short fallback.</summary>
    private static string ParseTrigger(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return "-";
        string eventClass = "";
        // The class named after ISA (for example TargetInstance ISA 'Win32_Process') is preferred
        // over the FROM class, since FROM usually names only a generic intrinsic event.
        var m = Regex.Match(query, @"ISA\s+['""]([^'""]+)['""]", RegexOptions.IgnoreCase);
        if (m.Success) eventClass = m.Groups[1].Value;
        else
        {
            var f = Regex.Match(query, @"FROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (f.Success) eventClass = f.Groups[1].Value;
        }
        int idx = query.IndexOf("WHERE", StringComparison.OrdinalIgnoreCase);
        // Adding 5 skips the word WHERE itself; this takes the first WHERE found, even one inside
        // a quoted string.
        string condition = idx >= 0 ? query[(idx + 5)..].Trim() : "";
        // Strip the standard class-constraint prefix so the UI shows only the real filter
        condition = Regex.Replace(condition, @"TargetInstance\s+ISA\s+['""][^'""]+['""]\s*(AND)?\s*",
            "", RegexOptions.IgnoreCase).Trim();
        // A condition of 75 characters shows as its first 60 plus "...".
        if (condition.Length > 60) condition = condition[..60] + "...";
        if (!string.IsNullOrEmpty(eventClass))
            return string.IsNullOrEmpty(condition) ? eventClass : eventClass + " (" + condition + ")";
        return "(custom query)";
    }

    private static string FirstClass(string trigger)
    {
        // Takes the class name in front of " (condition)"; a trigger with no space, such as "-",
        // is returned unchanged.
        int sp = trigger.IndexOf(' ');
        return sp > 0 ? trigger[..sp] : trigger;
    }

    /// <summary>Pulls an existing file path out of a command-line/script line.</summary>
    private static string? ExtractFile(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        // Only drive-letter paths ending in an extension of 1 to 5 characters are candidates (a
        // quoted one may hold spaces), and the first one that exists on disk is returned, so paths
        // on network shares or inside environment variables are never matched.
        foreach (Match m in Regex.Matches(command, @"""([a-zA-Z]:\\[^""]+\.[a-zA-Z0-9]{1,5})""|([a-zA-Z]:\\[^""\s]+(?:\.[a-zA-Z0-9]{1,5}))"))
        {
            string p = (m.Groups[1].Success ? m.Groups[1] : m.Groups[2]).Value.Trim('"');
            try { if (File.Exists(p)) return p; } catch { }
        }
        return null;
    }

    /// <summary>"__EventFilter.Name=\"X\"" → "X". Simple single-key references only.</summary>
    private static string RefName(string reference)
    {
        var m = Regex.Match(reference, @"Name=[""']([^""']+)[""']", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : "?";
    }

    /// <summary>"...CommandLineEventConsumer.Name=..." → "CommandLineEventConsumer".</summary>
    private static string RefClass(string reference)
    {
        // The class follows the ':' of a full namespace path, or opens a relative
        // "Class.Name=..." reference.
        var m = Regex.Match(reference, @"(?:^|:)(\w+)\.", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>Null-safe property read (management objects throw for some absent props).</summary>
    private static string Str(ManagementBaseObject mo, string prop)
    {
        try { return mo[prop]?.ToString() ?? ""; }
        catch { return ""; }
    }
}
