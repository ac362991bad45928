using System.Runtime.CompilerServices;

namespace SysSignInspectorPro.Tests;

/// <summary>
/// SettingsService.DataFolder is read once from ApplicationData, which on Linux follows
/// XDG_CONFIG_HOME: point it at a temporary folder before any test touches a service, so no test
/// writes into the real profile.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "syssign-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    /// <summary>A fresh empty folder under the test root.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
