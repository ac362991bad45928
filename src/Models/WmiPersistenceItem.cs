/*
 * A bindable row for one WMI event-subscription object, which is a filter, a consumer or a binding
 * between them. It holds the name, class, namespace, command, trigger, account, object paths and
 * the referenced filter and consumer. Kind drives the type label. Only Risk raises change
 * notification, and it also announces RiskDisplay.
 */
using SysSignInspectorPro.Helpers;

namespace SysSignInspectorPro.Models;

public sealed class WmiPersistenceItem : ObservableObject
{
    public WmiKind Kind { get; set; }
    /// <summary>
    /// Anything other than EventFilter or EventConsumer, including any unlisted kind, is labelled
    /// as a binding.
    /// </summary>
    public string TypeDisplay => Kind switch
    {
        WmiKind.EventFilter => "Event Filter",
        WmiKind.EventConsumer => "Event Consumer",
        _ => "Filter To Consumer Binding"
    };

    public string Name { get; set; } = "";
    public string WmiClass { get; set; } = "";
    /// <summary>
    /// A single backslash at runtime, so the value reads root\subscription.
    /// </summary>
    public string Namespace { get; set; } = "root\\subscription";
    public string Description { get; set; } = "";
    public string TargetCommand { get; set; } = "-";
    public string TriggerEvent { get; set; } = "-";
    public string RunAs { get; set; } = "LocalSystem";
    /// <summary>
    /// Defaults to true, so a row reads "Active" unless this is set to false.
    /// </summary>
    public bool Active { get; set; } = true;
    public string StatusDisplay => Active ? "Active" : "Inactive";

    public string? TargetFile { get; set; }
    public string RelPath { get; set; } = "";
    public string WmiPath { get; set; } = "";
    public string? RefFilterName { get; set; }
    public string? RefConsumerName { get; set; }
    public string? RefConsumerClass { get; set; }

    private WmiRisk _risk;
    public WmiRisk Risk
    {
        get => _risk;
        set
        {
            if (Set(ref _risk, value))
            {
                OnPropertyChanged(nameof(RiskDisplay));
            }
        }
    }

    /// <summary>
    /// Critical, High and Medium map to their names; every other value shows "Low".
    /// </summary>
    public string RiskDisplay => Risk switch
    {
        WmiRisk.Critical => "Critical",
        WmiRisk.High => "High",
        WmiRisk.Medium => "Medium",
        _ => "Low"
    };

    public string RiskReason { get; set; } = "";

    /// <summary>
    /// Starts empty rather than null, and its key lookups use the default case-sensitive
    /// comparison.
    /// </summary>
    public Dictionary<string, string> RawProperties { get; set; } = new();
}
