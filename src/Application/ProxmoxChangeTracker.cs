using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
/// A per-operation guard around the session's single <see cref="IProxmoxApi"/>: records whether a GUEST write
/// actually went through, so a denied scope does not count as a change. Not thread-safe,
/// same contract as the other sessions.
/// </summary>
internal sealed class ProxmoxChangeTracker(IProxmoxApi api) : IProxmoxApi
{
    /// <summary>True once a guest write has been made through this tracker.</summary>
    public bool HasChanged { get; private set; }

    /// <summary>Records a change made outside the tracked writes.</summary>
    public void RecordChange()
    {
        // Sticky: nothing in this class sets HasChanged back to false, so one tracker serves one
        // operation.
        HasChanged = true;
    }

    /// <summary>
    /// Reads and task polling pass straight through and never touch HasChanged.
    /// </summary>
    public Task<string> GetVersionAsync(CancellationToken ct) => api.GetVersionAsync(ct);

    public Task<IReadOnlyList<ProxmoxVm>> ListMachinesAsync(CancellationToken ct) => api.ListMachinesAsync(ct);

    public Task<ProxmoxVmConfig> GetConfigAsync(string node, int vmid, CancellationToken ct) =>
        api.GetConfigAsync(node, vmid, ct);

    public Task<ProxmoxVmStatus> GetStatusAsync(string node, int vmid, CancellationToken ct) =>
        api.GetStatusAsync(node, vmid, ct);

    public Task<IReadOnlyList<ProxmoxTrafficSample>> GetTrafficAsync(string node, int vmid, CancellationToken ct) =>
        api.GetTrafficAsync(node, vmid, ct);

    public Task<int> NextIdAsync(CancellationToken ct) => api.NextIdAsync(ct);

    /// <summary>
    /// Every call that can alter a guest, including power actions, snapshots and backups, goes
    /// through WriteAsync. A write method added without that wrapper would let a change go
    /// unrecorded.
    /// </summary>
    public Task<ProxmoxTask> CloneAsync(string node, int templateVmid, ProxmoxCloneOrder order, CancellationToken ct) =>
        WriteAsync(() => api.CloneAsync(node, templateVmid, order, ct));

    public Task ChangeConfigAsync(string node, int vmid, ProxmoxConfigChange change, CancellationToken ct) =>
        WriteAsync(() => api.ChangeConfigAsync(node, vmid, change, ct));

    public Task ResizeDiskAsync(string node, int vmid, string diskKey, long sizeGiB, CancellationToken ct) =>
        WriteAsync(() => api.ResizeDiskAsync(node, vmid, diskKey, sizeGiB, ct));

    public Task<ProxmoxTask> StartAsync(string node, int vmid, CancellationToken ct) =>
        WriteAsync(() => api.StartAsync(node, vmid, ct));

    public Task<ProxmoxTask> ShutdownAsync(string node, int vmid, CancellationToken ct) =>
        WriteAsync(() => api.ShutdownAsync(node, vmid, ct));

    public Task<ProxmoxTask> RebootAsync(string node, int vmid, CancellationToken ct) =>
        WriteAsync(() => api.RebootAsync(node, vmid, ct));

    public Task<ProxmoxTask> DeleteAsync(string node, int vmid, CancellationToken ct) =>
        WriteAsync(() => api.DeleteAsync(node, vmid, ct));

    public Task<IReadOnlyList<ProxmoxSnapshot>> ListSnapshotsAsync(string node, int vmid, CancellationToken ct) =>
        api.ListSnapshotsAsync(node, vmid, ct);

    public Task<ProxmoxTask> CreateSnapshotAsync(string node, int vmid, string name, CancellationToken ct) =>
        WriteAsync(() => api.CreateSnapshotAsync(node, vmid, name, ct));

    public Task<ProxmoxTask> DeleteSnapshotAsync(string node, int vmid, string name, CancellationToken ct) =>
        WriteAsync(() => api.DeleteSnapshotAsync(node, vmid, name, ct));

    public Task<ProxmoxTask> RollbackSnapshotAsync(string node, int vmid, string name, CancellationToken ct) =>
        WriteAsync(() => api.RollbackSnapshotAsync(node, vmid, name, ct));

    public Task<IReadOnlyList<ProxmoxBackup>> ListBackupsAsync(string node, string storage, int vmid, CancellationToken ct) =>
        api.ListBackupsAsync(node, storage, vmid, ct);

    public Task<ProxmoxTask> StartBackupAsync(string node, int vmid, string storage, string notes, CancellationToken ct) =>
        WriteAsync(() => api.StartBackupAsync(node, vmid, storage, notes, ct));

    public Task<ProxmoxTask> DeleteBackupAsync(string node, string storage, string volid, CancellationToken ct) =>
        WriteAsync(() => api.DeleteBackupAsync(node, storage, volid, ct));

    public Task<ProxmoxTask> RestoreBackupAsync(string node, int vmid, string volid, CancellationToken ct) =>
        WriteAsync(() => api.RestoreBackupAsync(node, vmid, volid, ct));

    public Task<ProxmoxFirewallOptions> GetFirewallOptionsAsync(string node, int vmid, CancellationToken ct) =>
        api.GetFirewallOptionsAsync(node, vmid, ct);

    public Task OpenFirewallAsync(string node, int vmid, CancellationToken ct) => WriteAsync(() => api.OpenFirewallAsync(node, vmid, ct));

    public Task<IReadOnlyList<ProxmoxFirewallEntry>> ListFirewallRulesAsync(string node, int vmid, CancellationToken ct) =>
        api.ListFirewallRulesAsync(node, vmid, ct);

    public Task AddFirewallRuleAsync(string node, int vmid, VirtualServerFirewallRule rule, CancellationToken ct) =>
        WriteAsync(() => api.AddFirewallRuleAsync(node, vmid, rule, ct));

    public Task DeleteFirewallRuleAsync(string node, int vmid, int position, CancellationToken ct) =>
        WriteAsync(() => api.DeleteFirewallRuleAsync(node, vmid, position, ct));

    public Task<ProxmoxTaskState> GetTaskStateAsync(ProxmoxTask task, CancellationToken ct) =>
        api.GetTaskStateAsync(task, ct);

    /// <summary>
    /// Marks the operation as changed unless the installation was refused access, since a denied write has not
    /// touched the guest.
    /// </summary>
    /// <remarks>
    /// A LATER write in a multi-call operation may still change the guest if an EARLIER one
    /// went through, so once any write succeeds the whole operation counts as changed - the
    /// cost of one false "nothing changed" is worse than one spurious auto-start.
    /// </remarks>
    private async Task<T> WriteAsync<T>(Func<Task<T>> write)
    {
        // Only ProxmoxAccessDeniedException sets this. Any other failure, including cancellation,
        // still marks the operation as changed, because the request may have reached the server
        // before it failed.
        var denied = false;

        try
        {
            return await write();
        }
        catch (ProxmoxAccessDeniedException)
        {
            denied = true;
            // Rethrown so the caller still sees the refusal. The tracker only records and never
            // swallows an error.
            throw;
        }
        finally
        {
            // Runs on success and on every exception. The OR keeps an earlier success, so a denied
            // later write leaves HasChanged true if it already was.
            HasChanged = HasChanged || !denied;
        }
    }

    /// <summary>
    /// Wraps a void write as a bool-returning one so both shapes share the denied check. The
    /// returned true is discarded.
    /// </summary>
    private async Task WriteAsync(Func<Task> write) => await WriteAsync<bool>(async () =>
    {
        await write();
        return true;
    });
}
