using System.Diagnostics;
using System.IO;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Builds and deploys a Windows Defender Application Control (WDAC) base policy
/// that denies the exact files on SysSign Inspector's block list by HASH. Because
/// WDAC matches these files by hash, a blocklisted file is denied wherever it sits
/// on disk - renamed, copied beside itself, or moved - which path-based blocking
/// cannot do. The deny-by-hash rules are merged into the AllowAll template, so
/// everything runs except the listed files -> mass blocklisting without locking
/// the OS down.
/// </summary>
public sealed class WdacService
{
    private static readonly string WorkDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "SysSignInspectorPro", "wdac");

    private static readonly string PolicyIdFile = Path.Combine(WorkDir, "policyid.txt");

    /// <summary>True when the box supports WDAC hot-deployment (Win11 22H2+ CiTool).</summary>
    public bool IsSupported(out string reason)
    {
        if (!File.Exists(Path.Combine(Environment.SystemDirectory, "CiTool.exe")))
        {
            reason = "WDAC hot-deployment needs CiTool.exe (Windows 11 22H2 or later). This system does " +
                     "not have it, so hash blocking via WDAC is unavailable here.";
            return false;
        }
        if (!File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                      @"schemas\CodeIntegrity\ExamplePolicies\AllowAll.xml")))
        {
            reason = "The WDAC policy tools (AllowAll template) are not present on this system.";
            return false;
        }
        reason = "WDAC hash blocking is available on this system.";
        return true;
    }

    /// <summary>GUID of the currently deployed WDAC policy, or empty.</summary>
    public string CurrentPolicyId
    {
        get
        {
            try { return File.Exists(PolicyIdFile) ? File.ReadAllText(PolicyIdFile).Trim() : ""; }
            catch { return ""; }
        }
    }

    /// <summary>
    /// (Re)builds the deny-by-hash policy from the given file paths, deploys it, and
    /// replaces any previously deployed version. Returns true on success.
    /// </summary>
    public (bool success, string message) Sync(IEnumerable<string> filePaths, bool enforce)
    {
        if (!IsSupported(out string reason)) return (false, reason);

        // Duplicates differing only in case are dropped because Windows paths are
        // case-insensitive.
        var paths = filePaths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                             .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // An empty or entirely nonexistent list removes the policy instead of deploying an
        // AllowAll policy with no deny rules.
        if (paths.Count == 0)
        {
            // Nothing to block - make sure no stale policy deny rules linger.
            return Remove();
        }

        Directory.CreateDirectory(WorkDir);
        // A unique name per call keeps concurrent syncs from overwriting each other's path list.
        string pathsFile = Path.Combine(WorkDir, $"paths_{Guid.NewGuid():N}.txt");
        // With a byte-order mark: Windows PowerShell 5.1 reads a file without one as ANSI, and a
        // path such as C:\Users\José would then match no file.
        File.WriteAllLines(pathsFile, paths, System.Text.Encoding.UTF8);

        // Each placeholder is inserted inside a single-quoted PowerShell string, so single quotes
        // must be doubled or a path containing one would end the literal early.
        var (ok, output) = RunPowerShell(SyncScript
            .Replace("__PATHSFILE__", EscapeSingleQuotes(pathsFile))
            .Replace("__WORKDIR__", EscapeSingleQuotes(WorkDir))
            .Replace("__OLDID__", EscapeSingleQuotes(CurrentPolicyId))
            .Replace("__MODE__", enforce ? "enforce" : "audit"));

        // The path list is deleted whether or not the script succeeded.
        try { File.Delete(pathsFile); } catch { }

        // Exit code zero alone is not trusted; the script prints WDAC_OK only after every step
        // ran, because ErrorActionPreference Stop aborts before it on failure.
        if (!ok || !output.Contains("WDAC_OK"))
            return (false, output);

        // The saved GUID is what the next sync removes and what Remove targets, so it is only
        // replaced when the script reported one.
        string policyId = ExtractValue(output, "POLICYID=");
        if (!string.IsNullOrEmpty(policyId))
        {
            try { File.WriteAllText(PolicyIdFile, policyId); } catch { }
        }
        string count = ExtractValue(output, "COUNT=");
        return (true, enforce
            ? $"WDAC ENFORCE policy deployed - {count} file(s) blocked by hash. " +
              "Files are denied before execution, even if renamed or moved."
            : $"WDAC AUDIT policy deployed - {count} file(s) tracked. Nothing is blocked yet; " +
              "check the CodeIntegrity event log, then switch to Enforce.");
    }

    /// <summary>Removes the deployed WDAC policy entirely.</summary>
    public (bool success, string message) Remove()
    {
        // Without a recorded GUID there is nothing to target, so this reports success without
        // checking support or running CiTool.
        string oldId = CurrentPolicyId;
        if (string.IsNullOrEmpty(oldId))
            return (true, "No WDAC policy is currently deployed.");

        if (!IsSupported(out string reason)) return (false, reason);

        // The script prints WDAC_REMOVED only when the policy is no longer loaded.
        var (ok, output) = RunPowerShell(RemoveScript.Replace("__OLDID__", EscapeSingleQuotes(oldId)));
        if (ok && output.Contains("WDAC_REMOVED"))
        {
            try { if (File.Exists(PolicyIdFile)) File.Delete(PolicyIdFile); } catch { }
            return (true, "WDAC hash policy removed. Hash blocking is no longer in effect.");
        }
        return (false, output);
    }

    /// <summary>Whether the deployed policy is actually loaded by CI right now.</summary>
    public bool IsDeployed()
    {
        string id = CurrentPolicyId;
        if (string.IsNullOrEmpty(id)) return false;
        var (ok, output) = RunPowerShell("CiTool --list-policies -json");
        // CiTool lists policy IDs without braces, so braces are stripped before a case-insensitive
        // text search of its JSON output.
        return ok && output.Contains(id.Trim('{', '}'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Elevated PowerShell that drives the Microsoft WDAC hot-deployment tools.</summary>
    private const string SyncScript = @"$ErrorActionPreference = 'Stop'
$pathsFile = '__PATHSFILE__'
$work      = '__WORKDIR__'
$oldId     = '__OLDID__'
$mode      = '__MODE__'

New-Item -ItemType Directory -Force -Path $work | Out-Null
$template = Join-Path $env:windir 'schemas\CodeIntegrity\ExamplePolicies\AllowAll.xml'
if (-not (Test-Path -LiteralPath $template)) { throw 'AllowAll template not found - WDAC tools unavailable.' }

$paths = @()
if (Test-Path -LiteralPath $pathsFile) {
    $paths = Get-Content -LiteralPath $pathsFile | Where-Object { $_ -and (Test-Path -LiteralPath $_) }
}

$final = Join-Path $work 'SysSignDeny.xml'
$denyRules = @()
$blocked = 0
foreach ($p in $paths) {
    try { $denyRules += New-CIPolicyRule -DriverFilePath $p -Level Hash -Deny; $blocked++ } catch { }
}

# With no deny rule the policy would allow everything, so that is a failure, not a deployment.
if ($denyRules.Count -gt 0) {
    Merge-CIPolicy -OutputFilePath $final -PolicyPaths $template -Rules $denyRules | Out-Null
} else {
    throw 'No hash rule could be created for the listed files.'
}

# Convert to a multiple-policy-format base policy with a fresh GUID.
Set-CIPolicyIdInfo -FilePath $final -ResetPolicyID | Out-Null
try { Set-CIPolicyIdInfo -FilePath $final -PolicyName 'SysSign Inspector Pro - Deny by hash' | Out-Null } catch { }

# Rule options: user-mode code integrity (block .exe, not just drivers),
# unsigned policy, rebootless updates, and audit vs enforce.
Set-RuleOption -FilePath $final -Option 0          # Enabled:UMCI
Set-RuleOption -FilePath $final -Option 6          # Enabled:Unsigned System Integrity Policy
try { Set-RuleOption -FilePath $final -Option 16 } catch { }   # Enabled:Update Policy No Reboot
if ($mode -eq 'audit') { Set-RuleOption -FilePath $final -Option 3 }
else { try { Set-RuleOption -FilePath $final -Option 3 -Delete } catch { } }

[xml]$x = Get-Content -LiteralPath $final
$polId = $x.SiPolicy.PolicyID
if (-not $polId) { throw 'Could not read the generated PolicyID.' }

$cip = Join-Path $work ($polId + '.cip')
ConvertFrom-CIPolicy -XmlFilePath $final -BinaryFilePath $cip | Out-Null

# A native command's failure does not stop the script, so the exit code is checked; the old
# policy is removed only once the new one is deployed, so a failed update leaves it in force.
& CiTool --update-policy $cip -json | Out-Null
if ($LASTEXITCODE -ne 0) { throw ""CiTool could not deploy the policy (exit code $LASTEXITCODE)."" }
if ($oldId -and ($oldId -ne $polId)) {
    try { & CiTool --remove-policy $oldId -json | Out-Null } catch { }
}

Write-Output ('POLICYID=' + $polId)
Write-Output ('COUNT=' + $blocked)
Write-Output 'WDAC_OK'";

    private const string RemoveScript = @"$ErrorActionPreference = 'Stop'
$oldId = '__OLDID__'
& CiTool --remove-policy $oldId -json | Out-Null
$rc = $LASTEXITCODE
# A failure counts only while the policy is still listed; one already gone is removed.
if ($rc -ne 0 -and ((CiTool --list-policies -json | Out-String) -match $oldId.Trim('{', '}'))) {
    throw ""CiTool could not remove the policy (exit code $rc).""
}
Write-Output 'WDAC_REMOVED'";

    private static string ExtractValue(string output, string key)
    {
        // The script's output lines are "KEY=value"; the first line starting with the key wins,
        // and a missing key yields an empty string.
        foreach (var line in output.Split('\n'))
        {
            string l = line.Trim();
            if (l.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                return l[key.Length..].Trim();
        }
        return "";
    }

    internal static string EscapeSingleQuotes(string value) => value.Replace("'", "''");

    internal static (bool ok, string output) RunPowerShell(string script)
    {
        string file = Path.Combine(Path.GetTempPath(), $"syssign_wdac_{Guid.NewGuid():N}.ps1");
        try
        {
            // The script goes to a temp file and runs with -File so multi-line text needs no
            // command-line quoting; finally deletes it on every path.
            File.WriteAllText(file, script, System.Text.Encoding.UTF8);
            return RunTool("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{file}\"", 120000);
        }
        catch (Exception ex) { return (false, ex.Message); }
        finally { try { if (File.Exists(file)) File.Delete(file); } catch { } }
    }

    /// <summary>
    /// Runs a command-line tool hidden and returns its output; the services that drive netsh,
    /// net and ipconfig use it too.
    /// </summary>
    internal static (bool ok, string output) RunTool(string exe, string arguments, int timeoutMs = 60000)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            if (p == null) return (false, $"Could not start {exe}.");
            // Both streams are read to the end before waiting, so the call blocks until the tool
            // closes its streams; a hang there is not bounded by the wait.
            string stdout = p.StandardOutput.ReadToEnd();
            string stderr = p.StandardError.ReadToEnd();
            p.WaitForExit(timeoutMs);
            // On failure stderr is preferred because it carries the terminating error; stdout is
            // the fallback when stderr is empty (netsh and net print their errors there).
            return p.ExitCode == 0
                ? (true, stdout.Trim())
                : (false, string.IsNullOrWhiteSpace(stderr) ? stdout.Trim() : stderr.Trim());
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
