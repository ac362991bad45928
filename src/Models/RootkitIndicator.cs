/*
 * A plain data record for one rootkit-scan indicator with an index, text, source, severity and
 * capture time. It has no change notification, so bound views see only the values present when
 * they read it.
 */
namespace SysSignInspectorPro.Models;

public sealed class RootkitIndicator
{
    public int Index { get; set; }
    public string Indicator { get; set; } = "";
    public string Source { get; set; } = "";
    public DriverRiskLevel Severity { get; set; } = DriverRiskLevel.Low;
    /// <summary>
    /// Evaluated when the object is constructed, in local time, unless it is overwritten.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;

    public string SeverityDisplay => Severity.ToString();
    /// <summary>
    /// Shows only the time of day on a 24-hour clock; the date is dropped.
    /// </summary>
    public string TimeDisplay => Time.ToString("HH:mm:ss");
}
