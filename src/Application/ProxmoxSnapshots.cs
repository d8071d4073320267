/*
 * Lists, takes, deletes and rolls back to Proxmox VE snapshots of a panel service's server. Each
 * operation first resolves the server through the inventory, returning NotFound when none is
 * owned, then reads the node's snapshot list so a repeated request can be answered without
 * touching the node. Create and delete call the API directly and wait on the task; a rollback is
 * handed to the restorer, which decides whether a new task starts at all.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
///     Rollback snapshots of a Proxmox VE server: listed, created, deleted and rolled back
///     to. Rolling back to one is a restore, so it goes through the restorer.
/// </summary>
internal sealed class ProxmoxSnapshots
{
    public ProxmoxSnapshots(IProxmoxApi api, ProxmoxWaiter waiter, ProxmoxInventory inventory,
        ProxmoxRestorer restorer, ILogger logger)
    {
        _api = api;
        _waiter = waiter;
        _inventory = inventory;
        _restorer = restorer;
        _logger = logger;
    }

    readonly IProxmoxApi _api;
    readonly ILogger _logger;
    readonly ProxmoxRestorer _restorer;
    readonly ProxmoxInventory _inventory;
    readonly ProxmoxWaiter _waiter;

    /// <summary>
    /// Each snapshot name serves as both the restore point's identifier and its label, which is why
    /// DeleteAsync and RestoreAsync take that name as their snapshot id.
    /// </summary>
    public async Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListAsync(
        PanelService service, CancellationToken ct)
    {
        var server = await _inventory.FindOwnedAsync(service, ct);
        if (server is null)
            return ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>.NotFound();

        var snapshots = await _api.ListSnapshotsAsync(server.Vm.Node, server.Vm.Vmid, ct);
        return ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>.Done(snapshots
            .Select(snapshot => new VirtualServerRestorePoint(snapshot.Name, snapshot.Name,
                snapshot.CreatedAt)).ToList());
    }

    public async Task<PanelActionResult> CreateAsync(PanelService service, string name, CancellationToken ct)
    {
        // The name is checked before any lookup, so an invalid name is refused as Unsupported even
        // for a service that has no server.
        if (!ProxmoxSnapshotNames.IsValid(name))
            return PanelActionResult.Refused(PanelRefusalReason.Unsupported);

        var server = await _inventory.FindOwnedAsync(service, ct);
        if (server is null)
            return PanelActionResult.NotFound();

        if (server.IsSuspended)
            return PanelActionResult.Refused(PanelRefusalReason.Suspended);

        var snapshots = await _api.ListSnapshotsAsync(server.Vm.Node, server.Vm.Vmid, ct);
        // A snapshot already under this name counts as the earlier request's result, which makes a
        // retried create return AlreadyDone instead of asking the node again.
        if (Holds(snapshots, name))
            return PanelActionResult.AlreadyDone();

        // The lock is checked only now, when a snapshot really has to be taken.
        if (server.Config.IsLocked)
            return PanelActionResult.Pending();

        var task = await _api.CreateSnapshotAsync(server.Vm.Node, server.Vm.Vmid, name, ct);
        // Done is reported only after the waiter has returned for the node's task, not as soon as
        // the task is accepted.
        await _waiter.WaitForTaskAsync(task, ct);
        _logger.LogInformation(ProxmoxLogMessages.SnapshotCreated,
            server.Vm.Vmid, service.ServiceId);
        return PanelActionResult.Done();
    }

    public async Task<PanelActionResult> DeleteAsync(PanelService service, string snapshotId,
        CancellationToken ct)
    {
        var server = await _inventory.FindOwnedAsync(service, ct);
        if (server is null)
            return PanelActionResult.NotFound();

        var snapshots = await _api.ListSnapshotsAsync(server.Vm.Node, server.Vm.Vmid, ct);
        // A missing snapshot is taken as already deleted, so a repeated delete succeeds; unlike
        // create and rollback, a suspended server is not refused here.
        if (!Holds(snapshots, snapshotId))
            return PanelActionResult.AlreadyDone();

        if (server.Config.IsLocked)
            return PanelActionResult.Pending();

        var task = await _api.DeleteSnapshotAsync(server.Vm.Node, server.Vm.Vmid, snapshotId, ct);
        await _waiter.WaitForTaskAsync(task, ct);
        _logger.LogInformation(ProxmoxLogMessages.SnapshotDeleted,
            server.Vm.Vmid, service.ServiceId);
        return PanelActionResult.Done();
    }

    /// <summary>Rolls back to a named snapshot.</summary>
    public async Task<PanelActionResult> RestoreAsync(PanelService service, string snapshotId,
        CancellationToken ct)
    {
        var server = await _inventory.FindOwnedAsync(service, ct);
        if (server is null)
            return PanelActionResult.NotFound();

        if (server.IsSuspended)
            return PanelActionResult.Refused(PanelRefusalReason.Suspended);

        var snapshots = await _api.ListSnapshotsAsync(server.Vm.Node, server.Vm.Vmid, ct);
        // Rolling back to an unknown snapshot is NotFound rather than AlreadyDone, since no
        // earlier request could have produced it.
        if (!Holds(snapshots, snapshotId))
            return PanelActionResult.NotFound();

        // The rollback is passed as a delegate so the restorer calls it only when it starts a new
        // task; when it returns Pending, Refused or Done for an earlier task, the node is never
        // asked.
        var result = await _restorer.RestoreAsync(server, snapshotId,
            () => _api.RollbackSnapshotAsync(server.Vm.Node, server.Vm.Vmid, snapshotId, ct), ct);

        // Only a Done outcome is logged; Pending and Refused results are returned without an
        // entry.
        if (result.Outcome == PanelOperationOutcome.Done)
            _logger.LogInformation(ProxmoxLogMessages.Restored,
                server.Vm.Vmid, service.ServiceId);
        return result;
    }

    /// <summary>
    /// Ordinal comparison makes names case-sensitive, so two snapshots differing only in case are
    /// distinct.
    /// </summary>
    static bool Holds(IReadOnlyList<ProxmoxSnapshot> snapshots, string name) =>
        snapshots.Any(snapshot => string.Equals(snapshot.Name, name, StringComparison.Ordinal));
}
