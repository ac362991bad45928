using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Execution blocking for blocklisted files. The file ACL deny is what actually stops a launch on
/// every edition; the AppLocker deny-by-hash rule is added on top where AppLocker is enforced,
/// because it also catches copies of the file elsewhere on disk.
/// </summary>
public sealed class AppLockerService
{
    // Only ExecuteFile is denied, not Read: the blocklist keeps hashing the file afterwards.
    private static FileSystemAccessRule EveryoneDenyExecute() =>
        new(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.ExecuteFile, AccessControlType.Deny);

    public (bool ok, string reason) DenyExecuteAcl(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return (false, "File not found.");
            var security = file.GetAccessControl();
            security.AddAccessRule(EveryoneDenyExecute());
            file.SetAccessControl(security);
            return (true, "Execute permission denied for Everyone on the file.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public (bool Success, string Message) RemoveDenyExecuteAcl(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // A file that is gone cannot run, so there is nothing left to unblock.
            if (!file.Exists) return (true, "File no longer exists; nothing to remove.");
            var security = file.GetAccessControl();
            security.RemoveAccessRule(EveryoneDenyExecute());
            file.SetAccessControl(security);
            return (true, "Execute permission restored.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Only an explicit deny on the file itself counts; that is what DenyExecuteAcl writes.</summary>
    public bool HasDenyExecuteAcl(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return false;
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            foreach (FileSystemAccessRule rule in file.GetAccessControl()
                         .GetAccessRules(includeExplicit: true, includeInherited: false, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType == AccessControlType.Deny
                    && everyone.Equals(rule.IdentityReference)
                    && (rule.FileSystemRights & FileSystemRights.ExecuteFile) != 0)
                    return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// New-AppLockerPolicy only makes Allow rules, so its XML is turned into a Deny rule under the
    /// given name before it is merged into the local policy.
    /// </summary>
    public (bool ok, string message) AddDenyHashRule(string path, string ruleName)
    {
        if (!File.Exists(path)) return (false, "File not found.");
        var (ok, output) = WdacService.RunPowerShell(AddScript
            .Replace("__PATH__", WdacService.EscapeSingleQuotes(path))
            .Replace("__NAME__", WdacService.EscapeSingleQuotes(ruleName)));
        return ok && output.Contains("APPLOCKER_OK") ? (true, "AppLocker deny rule created.") : (false, output);
    }

    /// <summary>Set-AppLockerPolicy -Merge cannot delete, so the local policy is rewritten without the rule.</summary>
    public (bool, string) RemoveRule(string ruleName)
    {
        var (ok, output) = WdacService.RunPowerShell(RemoveScript.Replace("__NAME__", WdacService.EscapeSingleQuotes(ruleName)));
        if (!ok || !output.Contains("REMOVED=")) return (false, output);
        return output.Contains("REMOVED=0")
            ? (true, "No AppLocker rule with that name was found.")
            : (true, "AppLocker rule removed.");
    }

    /// <summary>
    /// Registry and one WMI lookup only, because the caller runs this on the UI thread. Home
    /// editions have no AppLocker; elsewhere rules are enforced only while the Application
    /// Identity service runs.
    /// </summary>
    public bool IsAppLockerEnforceable(out string why)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var edition = key?.GetValue("EditionID") as string ?? "";
            if (edition.StartsWith("Core", StringComparison.OrdinalIgnoreCase))
            {
                why = "AppLocker is not available on Windows Home editions.";
                return false;
            }
            using var svc = new ManagementObject("Win32_Service.Name='AppIDSvc'");
            svc.Get();
            if (!string.Equals(svc["State"]?.ToString(), "Running", StringComparison.OrdinalIgnoreCase))
            {
                why = "The Application Identity service (AppIDSvc) is not running, so AppLocker rules are not enforced.";
                return false;
            }
            why = "AppLocker is enforced on this machine.";
            return true;
        }
        catch (Exception ex)
        {
            why = "Could not determine whether AppLocker is enforced (" + ex.Message + ").";
            return false;
        }
    }

    private const string AddScript = @"$ErrorActionPreference = 'Stop'
$info = Get-AppLockerFileInformation -Path '__PATH__'
[xml]$x = $info | New-AppLockerPolicy -RuleType Hash -User Everyone -Xml
foreach ($r in @($x.SelectNodes('//FileHashRule'))) {
    $r.SetAttribute('Action', 'Deny')
    $r.SetAttribute('Name', '__NAME__')
    $r.SetAttribute('Description', 'Created by SysSign Inspector Pro')
}
# Once the Exe collection holds any rule, AppLocker blocks every program no rule allows; with no
# Allow rule in the local policy, an allow-all path rule keeps the deny from blocking the machine.
$local = [xml](Get-AppLockerPolicy -Local -Xml)
if (@($local.SelectNodes(""//RuleCollection[@Type='Exe']/*[@Action='Allow']"")).Count -eq 0) {
    $allow = $x.CreateElement('FilePathRule')
    $allow.SetAttribute('Id', [guid]::NewGuid().ToString())
    $allow.SetAttribute('Name', 'SysSign Inspector Pro - allow other programs')
    $allow.SetAttribute('Description', 'Created by SysSign Inspector Pro')
    $allow.SetAttribute('UserOrGroupSid', 'S-1-1-0')
    $allow.SetAttribute('Action', 'Allow')
    $allow.InnerXml = '<Conditions><FilePathCondition Path=""*"" /></Conditions>'
    $x.SelectSingleNode(""//RuleCollection[@Type='Exe']"").AppendChild($allow) | Out-Null
}
$file = Join-Path $env:TEMP ('syssign_applocker_' + [guid]::NewGuid().ToString('N') + '.xml')
$x.Save($file)
try { Set-AppLockerPolicy -XmlPolicy $file -Merge } finally { Remove-Item -LiteralPath $file -ErrorAction SilentlyContinue }
Write-Output 'APPLOCKER_OK'";

    private const string RemoveScript = @"$ErrorActionPreference = 'Stop'
[xml]$x = Get-AppLockerPolicy -Local -Xml
$removed = 0
foreach ($n in @($x.SelectNodes('//RuleCollection/*'))) {
    if ($n.GetAttribute('Name') -eq '__NAME__') { [void]$n.ParentNode.RemoveChild($n); $removed++ }
}
if ($removed -gt 0) {
    $file = Join-Path $env:TEMP ('syssign_applocker_' + [guid]::NewGuid().ToString('N') + '.xml')
    $x.Save($file)
    try { Set-AppLockerPolicy -XmlPolicy $file } finally { Remove-Item -LiteralPath $file -ErrorAction SilentlyContinue }
}
Write-Output ('REMOVED=' + $removed)";
}
