/*
 * A bindable row for one startup entry, taken from a registry Run key or a Startup folder. The
 * source decides its location label and whether changing it needs administrator rights. Only
 * Enabled raises change notification, and it also announces StatusDisplay.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class StartupItem : ObservableObject
{
    public string Name { get; set; } = "";

    public string Publisher { get; set; } = "Unknown";

    public string Command { get; set; } = "";

    public string? ExePath { get; set; }

    public StartupSource Source { get; set; }

    private bool _enabled = true;

    /// <summary>
    /// Each known source maps to a fixed label; an unlisted source shows "Unknown".
    /// </summary>
    public string LocationLabel => Source switch
    {
        StartupSource.HkcuRun => "Registry (current user)",
        StartupSource.HklmRun => "Registry (all users)",
        StartupSource.HklmRun32 => "Registry (all users, 32-bit)",
        StartupSource.StartupFolderUser => "Startup folder (current user)",
        StartupSource.StartupFolderCommon => "Startup folder (all users)",
        _ => "Unknown"
    };

    /// <summary>
    /// The three machine-wide sources need admin; HkcuRun and StartupFolderUser do not.
    /// </summary>
    public bool RequiresAdmin => Source is StartupSource.HklmRun or StartupSource.HklmRun32 or StartupSource.StartupFolderCommon;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // StatusDisplay is announced only when Set reports that Enabled actually changed.
            if (Set(ref _enabled, value))
            {
                OnPropertyChanged(nameof(StatusDisplay));
            }
        }
    }

    public string StatusDisplay => Enabled ? "Enabled" : "Disabled";
}
