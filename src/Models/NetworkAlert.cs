/*
 * A plain record of one network alert that does not derive from ObservableObject, so edits after
 * display are not announced. Time defaults to the local time at creation, and TimeDisplay shows it
 * as 24-hour time.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class NetworkAlert
{
    public DateTime Time { get; set; } = DateTime.Now;
    public string TimeDisplay => Time.ToString("HH:mm:ss");
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Severity { get; set; } = "Low";
}
