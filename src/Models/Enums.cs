namespace SysSignInspectorPro.Models;

// Member 0 of each enum is the default every model starts with; several are compared by order
// (ServiceRisk, WmiRisk, DriverAuditStatus, DriverRiskLevel) or saved by name (TrustStatus,
// BlockStatus), so the member order below is part of the contract.

public enum SignatureStatus { NotChecked, Valid, Invalid, Unsigned, Unknown, Error, NotFound, Revoked }

public enum LocationStatus { Unknown, Trusted, Normal, Suspicious, NoPath }

public enum ThreatLevel { Unknown, Secure, Warning, Dangerous }

public enum ReputationStatus { Unknown, Clean, Suspicious }

public enum WhitelistMatch { NotListed, Whitelisted, HashChanged, NeedsReverification }

public enum TrustStatus { Trusted, NeedsReverification, HashChanged, Removed }

public enum BlockStatus { Blocklisted, NetworkBlocked, ExecutionBlocked, FullyBlocked, RuleFailed, Removed }

public enum FirewallRisk { Low, Medium, High }

public enum ServiceRisk { Low, Medium, High }

public enum StartupRisk { Normal, Suspicious, HighRisk }

public enum StartupSource { HkcuRun, HklmRun, HklmRun32, StartupFolderUser, StartupFolderCommon }

public enum StartupScope { CurrentUser, AllUsers }

public enum WmiKind { EventFilter, EventConsumer, Binding }

public enum WmiRisk { Low, Medium, High, Critical }

public enum AuditKind { Logon, FailedLogon, RemoteDesktop, RemoteTool, LocalUser, Administrator, AccountChange, ActiveSession }

/// <summary>
/// Boot through Disabled take the values 0 to 4, the same numbers Windows uses for service start
/// types; Unknown follows at 5.
/// </summary>
public enum DriverStartType { Boot, System, Auto, Demand, Disabled, Unknown }

/// <summary>
/// The values are single bits, so a driver seen by several sources keeps all of them; for example,
/// Wmi | Registry = 3. None (0) means no source reported it.
/// </summary>
[Flags]
public enum DriverSource { None = 0, Wmi = 1, Registry = 2, LoadedModule = 4, Scm = 8 }

public enum DriverAuditStatus { Secure, Warning, Suspicious, Hidden, Blocked }

public enum DriverRiskLevel { Clean, Low, Medium, High, Critical }

public enum BrowserKind { Chrome, Edge, Firefox }

public enum ConnectionDirection { Outbound, Inbound, Listening }

public enum NetworkStatus { Normal, Warning, Suspicious, Blocked }

/// <summary>
/// Suspicious ranks below High here, so any comparison by order treats it as milder than High.
/// </summary>
public enum NetRisk { Low, Medium, Suspicious, High }

public enum NetItemKind { Hosts, Dns, Proxy, Cache, SecureDns }

public enum HashVerdict { Unknown, KnownMalicious, KnownSoftware, NotFound, Suspicious, DatabaseOutdated }
