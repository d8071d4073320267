namespace Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;

using global::Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

/// <summary>
/// The Proxmox VE REST API, shaped for the panel's needs and free of HTTP types.
/// </summary>
internal interface IProxmoxApi
{
    /// <summary>Gets the Proxmox VE version.</summary>
    /// <param name="ct">A token that cancels the call.</param>
    Task<string> GetVersionAsync(CancellationToken ct);

    /// <summary>Every machine and container on the cluster.</summary>
    /// <param name="ct">A token that cancels the call.</param>
    Task<IReadOnlyList<ProxmoxVm>> ListMachinesAsync(CancellationToken ct);

    /// <summary>Gets a machine's configuration.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxVmConfig> GetConfigAsync(string node, int vmid, CancellationToken ct);

    /// <summary>Gets a machine's current state.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxVmStatus> GetStatusAsync(string node, int vmid, CancellationToken ct);

    /// <summary>The machine's traffic samples.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<IReadOnlyList<ProxmoxTrafficSample>> GetTrafficAsync(string node, int vmid, CancellationToken ct);

    /// <summary>
    /// The next free numeric id. Two calls can return the same one, so the call that uses it
    /// must catch the conflict.
    /// </summary>
    /// <param name="ct">A token that cancels the call.</param>
    Task<int> NextIdAsync(CancellationToken ct);

    /// <summary>Clones the template.</summary>
    /// <param name="node">The node the template lives on.</param>
    /// <param name="templateVmid">The template's numeric identifier.</param>
    /// <param name="order">Everything the clone needs.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> CloneAsync(string node, int templateVmid, ProxmoxCloneOrder order, CancellationToken ct);

    /// <summary>Changes a machine's configuration.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="change">The changes; the rest of the configuration stays.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task ChangeConfigAsync(string node, int vmid, ProxmoxConfigChange change, CancellationToken ct);

    /// <summary>Grows a disk to an absolute size.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="diskKey">The disk to grow, for example scsi0.</param>
    /// <param name="sizeGiB">The size to reach, in GiB.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task ResizeDiskAsync(string node, int vmid, string diskKey, long sizeGiB, CancellationToken ct);

    /// <summary>Starts the machine.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> StartAsync(string node, int vmid, CancellationToken ct);

    /// <summary>Shuts the machine down gently.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> ShutdownAsync(string node, int vmid, CancellationToken ct);

    /// <summary>Restarts the machine.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> RebootAsync(string node, int vmid, CancellationToken ct);

    /// <summary>Deletes the machine for good.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> DeleteAsync(string node, int vmid, CancellationToken ct);

    /// <summary>The machine's snapshots.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<IReadOnlyList<ProxmoxSnapshot>> ListSnapshotsAsync(string node, int vmid, CancellationToken ct);

    /// <summary>Starts a snapshot.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="name">The snapshot's name.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> CreateSnapshotAsync(string node, int vmid, string name, CancellationToken ct);

    /// <summary>Starts a snapshot's removal.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="name">The snapshot's name.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> DeleteSnapshotAsync(string node, int vmid, string name, CancellationToken ct);

    /// <summary>Starts a rollback to a snapshot.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="name">The snapshot's name.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> RollbackSnapshotAsync(string node, int vmid, string name, CancellationToken ct);

    /// <summary>The backups kept for the machine on the storage.</summary>
    /// <param name="node">The node the storage belongs to.</param>
    /// <param name="storage">The storage's identifier.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<IReadOnlyList<ProxmoxBackup>> ListBackupsAsync(string node, string storage, int vmid, CancellationToken ct);

    /// <summary>
    /// Starts a backup.
    /// </summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="storage">The storage the backup lands on.</param>
    /// <param name="notes">The notes written onto the backup.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> StartBackupAsync(
        string node,
        int vmid,
        string storage,
        string notes,
        CancellationToken ct);

    /// <summary>
    /// Starts an archive's removal.
    /// </summary>
    /// <param name="node">The node the storage belongs to.</param>
    /// <param name="storage">The storage's identifier.</param>
    /// <param name="volid">The archive's volume id.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> DeleteBackupAsync(string node, string storage, string volid, CancellationToken ct);

    /// <summary>
    /// Starts a restore onto the machine behind the identifier.
    /// </summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier the restore lands on.</param>
    /// <param name="volid">The archive's volume id.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTask> RestoreBackupAsync(string node, int vmid, string volid, CancellationToken ct);

    /// <summary>
    /// The machine's firewall settings.
    /// </summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxFirewallOptions> GetFirewallOptionsAsync(string node, int vmid, CancellationToken ct);

    /// <summary>
    /// Turns the machine's firewall on.
    /// </summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task OpenFirewallAsync(string node, int vmid, CancellationToken ct);

    /// <summary>
    /// The machine's firewall rules.
    /// </summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<IReadOnlyList<ProxmoxFirewallEntry>> ListFirewallRulesAsync(string node, int vmid, CancellationToken ct);

    /// <summary>
    /// Adds a rule.
    /// </summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="rule">The rule to add.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task AddFirewallRuleAsync(
        string node,
        int vmid,
        VirtualServerFirewallRule rule,
        CancellationToken ct);

    /// <summary>
    /// Removes the rule at the position.
    /// </summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="position">The rule's position.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task DeleteFirewallRuleAsync(string node, int vmid, int position, CancellationToken ct);

    /// <summary>Reads a task's state.</summary>
    /// <param name="task">The task to read.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxTaskState> GetTaskStateAsync(ProxmoxTask task, CancellationToken ct);
}
