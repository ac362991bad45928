using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Rates where an executable lives by plain case-insensitive path rules, with no Windows API, so
/// it is stateless and safe to call in parallel.
/// </summary>
public sealed class LocationService
{
    /// <summary>
    /// Places any user can write to - the same ones the whitelist warning names. Checked before the
    /// system folders, so C:\Windows\Temp\ counts as suspicious, not trusted.
    /// </summary>
    private static readonly string[] UserWritable =
        { @"\AppData\", @"\Temp\", @"\Tmp\", @"\Downloads\", @"\Desktop\", @"\Users\Public\" };

    /// <summary>
    /// Anchored at a drive root (":\"), so a folder merely named Windows deeper in a tree does not
    /// pass as the system folder.
    /// </summary>
    private static readonly string[] SystemFolders =
        { @":\Windows\", @":\Program Files\", @":\Program Files (x86)\" };

    public LocationStatus Classify(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return LocationStatus.NoPath;
        if (UserWritable.Any(p => path.Contains(p, StringComparison.OrdinalIgnoreCase))) return LocationStatus.Suspicious;
        if (SystemFolders.Any(p => path.Contains(p, StringComparison.OrdinalIgnoreCase))) return LocationStatus.Trusted;
        // Path.IsPathRooted follows the host's rules (on Linux "C:\" is not rooted), so Windows
        // roots are matched by hand: a drive letter or a UNC / device prefix.
        bool rooted = (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\')
                      || path.StartsWith(@"\\", StringComparison.Ordinal);
        return rooted ? LocationStatus.Normal : LocationStatus.Unknown;
    }
}
