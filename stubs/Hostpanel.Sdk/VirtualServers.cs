// Stands in for the hosting panel's SDK: the virtual-server records, contexts and plug-in parts.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Metadata;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.VirtualServers;

public enum VirtualServerPowerState
{
    Running,
    Stopped,
    Suspended,
    Locked,
}

public enum VirtualServerFirewallDirection
{
    In,
    Out,
}

public enum VirtualServerFirewallAction
{
    Accept,
    Drop,
}

public enum VirtualServerFirewallProtocol
{
    Any,
    Tcp,
    Udp,
    Icmp,
}

public sealed record VirtualServerInstance(string ProvisioningRef);

public sealed record VirtualServerRootPassword(string? Password);

public sealed record VirtualServerConsole(Uri Url);

public sealed record VirtualServerRestorePoint(string Id, string Label, DateTimeOffset? CreatedAt, long? SizeBytes = null);

public sealed record VirtualServerImage(string Id, string Name);

public sealed record VirtualServerPlan(string Name, int Cores, long MemoryBytes, long DiskBytes);

public sealed record VirtualServerUsage(
    VirtualServerPowerState? PowerState,
    double? CpuPercent,
    long? MemoryUsedBytes,
    long? MemoryLimitBytes,
    long? DiskUsedBytes,
    long? DiskLimitBytes,
    long? TrafficBytes,
    long? TrafficLimitBytes,
    DateTimeOffset MeasuredAt);

public sealed record VirtualServerFirewallRule(
    VirtualServerFirewallDirection Direction,
    VirtualServerFirewallAction Action,
    VirtualServerFirewallProtocol Protocol,
    int? PortFrom,
    int? PortTo,
    string? Address,
    string? Description);

public sealed record VirtualServerCreateContext(
    PanelServerConnection Server,
    PanelService Service,
    string Name,
    PanelPackage Plan,
    string ImageId,
    string? RootPassword,
    string? SshPublicKey = null,
    IReadOnlyDictionary<string, string>? ProductOptions = null);

public sealed record VirtualServerRebuildContext(
    PanelServerConnection Server, PanelService Service, string ImageId, string? RootPassword);

public sealed record VirtualServerRestorePointCreateContext(PanelServerConnection Server, PanelService Service, string Name);

public sealed record VirtualServerRestorePointContext(PanelServerConnection Server, PanelService Service, string RestorePointId);

public sealed record VirtualServerFirewallContext(
    PanelServerConnection Server, PanelService Service, IReadOnlyList<VirtualServerFirewallRule> Rules);

public sealed record VirtualServerCatalogContext(PanelServerConnection Server);

/// <summary>The life of a virtual server.</summary>
public interface IVirtualServerPlugin
{
    Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(VirtualServerCreateContext context, CancellationToken ct);

    Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(VirtualServerRebuildContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(PanelChangePasswordContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(VirtualServerCatalogContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(VirtualServerCatalogContext context, CancellationToken ct);
}

/// <summary>The listing of the servers a plug-in manages.</summary>
public interface IVirtualServerListPlugin
{
    Task<PanelAccountListResult> ListServersAsync(PanelListAccountsContext context, CancellationToken ct);
}

public interface IVirtualServerSnapshotPlugin
{
    Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListSnapshotsAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> CreateSnapshotAsync(VirtualServerRestorePointCreateContext context, CancellationToken ct);

    Task<PanelActionResult> RestoreSnapshotAsync(VirtualServerRestorePointContext context, CancellationToken ct);

    Task<PanelActionResult> DeleteSnapshotAsync(VirtualServerRestorePointContext context, CancellationToken ct);
}

public interface IVirtualServerBackupPlugin
{
    Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListBackupsAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> CreateBackupAsync(VirtualServerRestorePointCreateContext context, CancellationToken ct);

    Task<PanelActionResult> RestoreBackupAsync(VirtualServerRestorePointContext context, CancellationToken ct);

    Task<PanelActionResult> DeleteBackupAsync(VirtualServerRestorePointContext context, CancellationToken ct);
}

public interface IVirtualServerFirewallPlugin
{
    Task<ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>> GetFirewallRulesAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> SetFirewallRulesAsync(VirtualServerFirewallContext context, CancellationToken ct);
}
