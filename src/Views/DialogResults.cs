namespace SysSignInspectorPro.Views;

/// <summary>
/// What the user chose in SuspiciousProcessDialog; Ignore is also the answer when the dialog is
/// closed without a choice.
/// </summary>
public enum SuspiciousAction { Ignore, Whitelist, Blocklist }

/// <summary>
/// What the user chose in ElevationDialog; Continue (the default) keeps running without
/// administrator rights.
/// </summary>
public enum ElevationChoice { Continue, Restart, Exit }
