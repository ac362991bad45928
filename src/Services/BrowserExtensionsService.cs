/*
 * Lists the browser extensions installed for the current user. It reads Chrome and Edge profile
 * folders under local app data and Firefox profiles under roaming app data, and builds one
 * BrowserExtensionItem per extension. Enumerate runs the scanners, which all add to the same item
 * list and detected-browser set, then sorts the result. Chromium items come from each extension's
 * newest manifest.json, with enabled state taken from the profile's preferences files. Firefox
 * items come from each profile's extensions.json. Both paths turn raw permission strings into
 * readable chips through MapPermissionChips, and errors are swallowed at every level so one
 * unreadable file or entry does not stop the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Read-only enumeration of installed browser extensions (Chrome/Edge/Firefox)
/// and their requested permissions.
/// </summary>
public sealed class BrowserExtensionsService
{
    /// <summary>
    /// Both roots are looked up again on every access; Chromium folders hang off Local and Firefox
    /// profiles off Roaming.
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// A browser can appear in BrowsersDetected with no entries in Extensions, because detection is
    /// recorded before any extension is found.
    /// </summary>
    public sealed record Result(List<BrowserExtensionItem> Extensions, HashSet<BrowserKind> BrowsersDetected);

    public Result Enumerate()
    {
        var items = new List<BrowserExtensionItem>();
        var detected = new HashSet<BrowserKind>();

        // Chromium: Chrome + Edge share the layout.
        EnumerateChromium(Path.Combine(Local, @"Google\Chrome\User Data"), BrowserKind.Chrome, items, detected);
        EnumerateChromium(Path.Combine(Local, @"Microsoft\Edge\User Data"), BrowserKind.Edge, items, detected);

        // Firefox (read-only extensions.json)
        EnumerateFirefox(Path.Combine(Roaming, @"Mozilla\Firefox\Profiles"), items, detected);

        // Sorting by browser name first keeps each browser's entries together; names inside a
        // browser compare ignoring case.
        return new Result(items.OrderBy(i => i.BrowserName).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList(), detected);
    }

    /// <summary>
    /// Chromium layout: &lt;userdata&gt;/&lt;Profile&gt;/Extensions/&lt;extId&gt;/&lt;version&gt;/manifest.json.
    /// Enabled state lives in the *Secure Preferences* JSON (user-writable file,
    /// so it is parsed defensively).
    /// </summary>
    private void EnumerateChromium(string userData, BrowserKind kind,
                                   List<BrowserExtensionItem> items, HashSet<BrowserKind> detected)
    {
        if (!Directory.Exists(userData)) return;
        // The browser counts as detected as soon as its User Data folder exists, even if no
        // profile has an Extensions folder.
        detected.Add(kind);

        var profiles = new List<string> { "Default" };
        // "Default" is always tried; further profiles match the "Profile *" pattern, and if
        // listing them fails only Default is scanned.
        try { profiles.AddRange(Directory.GetDirectories(userData, "Profile *").Select(Path.GetFileName)!); }
        catch { /* ignore */ }

        foreach (var profile in profiles.Distinct())
        {
            var extDir = Path.Combine(userData, profile, "Extensions");
            if (!Directory.Exists(extDir)) continue;
            // Enabled states are read once per profile and reused for every extension folder in
            // it.
            var states = ReadChromiumStates(Path.Combine(userData, profile));

            string[] extDirs;
            // An unreadable Extensions folder skips the whole profile rather than the whole
            // browser.
            try { extDirs = Directory.GetDirectories(extDir); } catch { continue; }

            foreach (var d in extDirs)
            {
                try
                {
                    var extId = Path.GetFileName(d);
                    if (extId.Equals("Temp", StringComparison.OrdinalIgnoreCase)) continue;
                    var versionDir = LatestVersionDir(d);
                    if (versionDir is null) continue;

                    var item = BuildChromium(kind, profile, extId, versionDir);
                    // When neither preferences file has a state for this id, Enabled keeps the
                    // value the item was created with.
                    if (states.TryGetValue(extId, out var enabled)) item.Enabled = enabled;
                    items.Add(item);
                }
                catch { /* ignore per-extension errors */ }
            }
        }
    }

    /// <summary>Newest version folder that actually contains a manifest.</summary>
    private static string? LatestVersionDir(string extDir)
    {
        // A folder whose text before '_' does not parse as a version ranks as 0.0, behind every
        // parsed one; any I/O error returns null.
        try
        {
            // Version folders without a manifest.json are skipped, and a null return makes the
            // caller skip the extension. Folder names ("1.12.0_0") compare as versions, so 1.12
            // beats 1.9.
            return Directory.GetDirectories(extDir)
                .Where(d => File.Exists(Path.Combine(d, "manifest.json")))
                .OrderByDescending(d => Version.TryParse(Path.GetFileName(d).Split('_')[0], out var v) ? v : new Version()).FirstOrDefault();
        }
        catch { return null; }
    }

    private BrowserExtensionItem BuildChromium(BrowserKind kind, string profile, string id, string versionDir)
    {
        var item = new BrowserExtensionItem { Browser = kind, ExtensionId = id, Profile = profile, Path = versionDir };
        var manifest = Path.Combine(versionDir, "manifest.json");
        // If the manifest cannot be read or parsed, the item is still returned with ManifestOk
        // false and the id as its name. Chips are mapped after the try, so that happens on both
        // paths.
        try
        {
            item.ModifiedDate = File.GetLastWriteTime(manifest);
            // ModifiedDate is the manifest's last write time, while InstallDate is the version
            // folder's creation time.
            item.InstallDate = Directory.GetCreationTime(versionDir);

            using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
            var root = doc.RootElement;
            item.Version = GetString(root, "version") ?? "-";

            var rawName = GetString(root, "name") ?? id;
            item.Name = ResolveLocalized(rawName, versionDir, GetString(root, "default_locale"));
            // Through GetString, an author given as an object yields its "email", or else its
            // "name".
            item.Publisher = GetString(root, "author") ?? "Unknown";

            var raw = new List<string>();
            AddArray(root, "permissions", raw);
            AddArray(root, "host_permissions", raw);
            AddArray(root, "optional_permissions", raw);
            // The three permission lists are merged, and duplicates are removed by exact,
            // case-sensitive match.
            item.RawPermissions = raw.Distinct().ToList();
        }
        catch
        {
            item.ManifestOk = false;
            item.Name = id;
        }
        item.Permissions = MapPermissionChips(item.RawPermissions);
        return item;
    }

    /// <summary>Resolve __MSG_key__ against _locales/&lt;default_locale&gt;/messages.json when available.</summary>
    private static string ResolveLocalized(string name, string versionDir, string? defaultLocale)
    {
        // Only placeholder names are resolved, and only when the manifest names a default locale;
        // anything else comes back unchanged.
        if (!name.StartsWith("__MSG_") || string.IsNullOrEmpty(defaultLocale)) return name;
        try
        {
            // For example, "__MSG_appName__" trims to "MSG_appName", Substring(3) gives
            // "_appName", and the next trim leaves "appName".
            var key = name.Trim('_').Substring(3); // strip surrounding underscores and "MSG"
            key = key.Trim('_');
            var msgFile = Path.Combine(versionDir, "_locales", defaultLocale, "messages.json");
            if (!File.Exists(msgFile)) return name;
            using var doc = JsonDocument.Parse(File.ReadAllText(msgFile));
            // Keys match ignoring case. A matching entry without a "message" lets the search
            // continue, and a missing file or parse error returns the placeholder text.
            foreach (var prop in doc.RootElement.EnumerateObject())
                if (prop.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                    if (prop.Value.TryGetProperty("message", out var m)) return m.GetString() ?? name;
        }
        catch { /* ignore */ }
        return name;
    }

    private static Dictionary<string, bool> ReadChromiumStates(string profileDir)
    {
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Files are read in this order, so for an id found in both, the value from "Preferences"
        // overwrites the one from "Secure Preferences".
        foreach (var file in new[] { "Secure Preferences", "Preferences" })
        {
            try
            {
                var p = Path.Combine(profileDir, file);
                if (!File.Exists(p)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(p));
                if (!doc.RootElement.TryGetProperty("extensions", out var ext)) continue;
                if (!ext.TryGetProperty("settings", out var settings)) continue;
                // Entries whose state is missing or not an integer are left out, which leaves that
                // extension's Enabled untouched.
                foreach (var kv in settings.EnumerateObject())
                    if (kv.Value.TryGetProperty("state", out var st) && st.TryGetInt32(out var s))
                        map[kv.Name] = s != 0; // 0 disabled, 1 enabled
            }
            catch { /* ignore */ }
        }
        return map;
    }

    /// <summary>
    /// Firefox layout: &lt;profile&gt;/extensions.json with an addons array
    /// (id, type, version, active, userPermissions: permissions/origins).
    /// </summary>
    private void EnumerateFirefox(string profilesRoot, List<BrowserExtensionItem> items, HashSet<BrowserKind> detected)
    {
        if (!Directory.Exists(profilesRoot)) return;

        string[] profiles;
        try { profiles = Directory.GetDirectories(profilesRoot); } catch { return; }

        foreach (var profile in profiles)
        {
            var file = Path.Combine(profile, "extensions.json");
            if (!File.Exists(file)) continue;
            // Firefox is marked detected only when at least one profile has an extensions.json,
            // unlike Chromium, where the folder alone is enough.
            detected.Add(BrowserKind.Firefox);

            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                if (!doc.RootElement.TryGetProperty("addons", out var addons)) continue;

                foreach (var add in addons.EnumerateArray())
                {
                    try
                    {
                        var type = GetString(add, "type") ?? "";
                        // A missing type reads as an empty string and is skipped along with every
                        // type other than "extension".
                        if (!type.Equals("extension", StringComparison.OrdinalIgnoreCase)) continue;

                        // Enabled is true only when "active" is JSON true and "userDisabled" is
                        // not JSON true. Path falls back to the profile's extensions folder.
                        var item = new BrowserExtensionItem
                        {
                            Browser = BrowserKind.Firefox,
                            Profile = Path.GetFileName(profile),
                            ExtensionId = GetString(add, "id") ?? "",
                            Version = GetString(add, "version") ?? "-",
                            Path = GetString(add, "path") ?? Path.Combine(profile, "extensions"),
                            Enabled = GetBool(add, "active") && !GetBool(add, "userDisabled"),
                        };

                        // Without a defaultLocale block the name falls back to the id and
                        // Publisher keeps its initial value; a creator object yields its email or
                        // name through GetString.
                        if (add.TryGetProperty("defaultLocale", out var loc))
                        {
                            item.Name = GetString(loc, "name") ?? item.ExtensionId;
                            item.Publisher = GetString(loc, "creator") ?? "Unknown"; // literal key "creator"
                        }
                        else item.Name = item.ExtensionId;

                        var raw = new List<string>();
                        // Permissions are read only when userPermissions is an object, so any
                        // other shape leaves the list empty.
                        if (add.TryGetProperty("userPermissions", out var up) &&
                            up.ValueKind == JsonValueKind.Object)
                        {
                            AddArray(up, "permissions", raw);
                            AddArray(up, "origins", raw);
                        }
                        item.RawPermissions = raw.Distinct().ToList();
                        item.Permissions = MapPermissionChips(item.RawPermissions);

                        // FF times are ms epochs in extensions.json
                        if (long.TryParse(GetString(add, "installDate"), out var ins))
                            item.InstallDate = FromUnixMs(ins);
                        // GetString returns a JSON number as its raw text, so an integer like 0
                        // parses and maps to the Unix epoch in local time. A fractional or
                        // non-numeric value fails the parse, and the date stays unset.
                        if (long.TryParse(GetString(add, "updateDate"), out var upd))
                            item.ModifiedDate = FromUnixMs(upd);

                        items.Add(item);
                    }
                    catch { /* ignore per-addon errors */ }
                }
            }
            catch { /* ignore parse errors */ }
        }
    }

    private static DateTime? FromUnixMs(long ms)
    {
        // Values outside the range DateTimeOffset accepts throw, and that is turned into null.
        try { return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime; }
        catch { return null; }
    }

    /// <summary>Map raw permission strings to readable chips (deduped by label).</summary>
    public static List<PermissionChip> MapPermissionChips(IEnumerable<string> raw)
    {
        var chips = new List<PermissionChip>();
        // The lookup set ignores case, while Add dedupes chips by exact label; chip order follows
        // the checks below, not the input order.
        var set = new HashSet<string>(raw, StringComparer.OrdinalIgnoreCase);

        void Add(string glyph, string label)
        {
            if (!chips.Any(c => c.Label == label)) chips.Add(new PermissionChip { Glyph = glyph, Label = label });
        }
        bool Has(params string[] keys) => keys.Any(set.Contains);

        var allSites = set.Any(p => p.Contains("<all_urls>") || p.Contains("://*/") || p.Contains("*://") || p.StartsWith("http"));

        if (allSites || Has("tabs"))                                Add("\uE890", "Read Data");
        if (Has("scripting","declarativeNetRequest","webRequestBlocking","<all_urls>")) Add("\uE70F", "Modify Data");
        if (Has("tabs","activeTab"))                                Add("\uE7C4", "Access Tabs");
        if (Has("storage","unlimitedStorage"))                      Add("\uE8B7", "Manage Storage");
        if (allSites)                                               Add("\uE774", "Access Websites");
        if (Has("webRequest","webRequestBlocking","declarativeNetRequest","proxy")) Add("\uE839", "Network Request");
        if (Has("cookies"))                                         Add("\uE7C3", "Cookies");
        if (Has("history"))                                         Add("\uE81C", "History");
        if (Has("downloads"))                                       Add("\uE896", "Downloads");

        return chips;
    }

    private static string? GetString(JsonElement el, string prop)
    {
        // Returns null when the element is not an object or lacks the property.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v)) return null;
        // Booleans, arrays and nulls give null; numbers keep their JSON text.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.ToString(),
            // object values: prefer "email", then "name"
            JsonValueKind.Object => v.TryGetProperty("email", out var e) ? e.GetString() :
                                    v.TryGetProperty("name", out var n) ? n.GetString() : null,
            _ => null
        };
    }

    /// <summary>
    /// Only a literal JSON true counts; the string "true", a missing key or a non-object element
    /// all give false.
    /// </summary>
    private static bool GetBool(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v) &&
        v.ValueKind == JsonValueKind.True;

    private static void AddArray(JsonElement el, string prop, List<string> into)
    {
        // Does nothing unless the property is an array on an object element.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var arr) ||
            arr.ValueKind != JsonValueKind.Array) return;
        // Non-string and empty entries are skipped, and entries are appended without
        // deduplication, which callers do afterwards.
        foreach (var x in arr.EnumerateArray())
            if (x.ValueKind == JsonValueKind.String) { var s = x.GetString(); if (!string.IsNullOrEmpty(s)) into.Add(s); }
    }
}
