using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
/// The plugin's backups. They are the archives kept on the configured backup storage that
/// belong to the service's VM, named by the notes they carry. Listing answers the VM's own
/// archives; creating starts a backup and uses two stamps so that a retried request fires
/// it only once: the pending Proxmox task carrying the same name, and a backup of that name
/// already present. Deleting takes back an owned archive, and restoring rebuilds the server
/// from one of its own.
/// </summary>
internal sealed class ProxmoxBackups
{
    private readonly IProxmoxApi _api;
    private readonly ProxmoxWaiter _waiter;
    private readonly ProxmoxInventory _inventory;
    private readonly IProxmoxMarks _marks;
    private readonly ProxmoxRestorer _restorer;
    private readonly string _storageText;
    private readonly ILogger _logger;

    public ProxmoxBackups(
        IProxmoxApi api,
        ProxmoxWaiter waiter,
        ProxmoxInventory inventory,
        IProxmoxMarks marks,
        ProxmoxRestorer restorer,
        string storageText,
        ILogger logger)
    {
        _api = api;
        _waiter = waiter;
        _inventory = inventory;
        _marks = marks;
        _restorer = restorer;
        _storageText = storageText;
        _logger = logger;
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListAsync(
        PanelService service, CancellationToken ct)
    {
        // Every operation refuses as not supported when no backup storage can be read from the
        // settings.
        string? storage = ProxmoxPlacementSettings.ReadBackupStorage(_storageText);
        if (storage is null)
        {
            return ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>.Refused(
                PanelRefusalReason.NotSupported);
        }

        ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
        if (server is null)
        {
            return ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>.NotFound();
        }

        IReadOnlyList<ProxmoxBackup> backups = await ListOwnAsync(server, storage, ct);
        return ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>.Done(
            backups.Select(backup => new VirtualServerRestorePoint(
                    backup.Volid,
                    Label: ProxmoxBackupNotes.NameOf(backup.Notes) ?? backup.Volid,
                    CreatedAt: backup.CreatedAt,
                    SizeBytes: backup.SizeBytes)).ToList());
    }

    public async Task<PanelActionResult> CreateAsync(PanelService service, string name, CancellationToken ct)
    {
        string? storage = ProxmoxPlacementSettings.ReadBackupStorage(_storageText);
        if (storage is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.NotSupported);
        }

        if (!ProxmoxBackupNotes.IsValid(name))
        {
            return PanelActionResult.Refused(PanelRefusalReason.OptionNotAllowed);
        }

        ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
        if (server is null)
        {
            return PanelActionResult.NotFound();
        }

        int vmid = server.Vm.Vmid;
        ProxmoxPendingTask? pending = await _marks.ReadPendingAsync(vmid, ProxmoxPendingKind.Backup, ct);
        // The task state is read only when a pending mark exists. Without a mark the state stays
        // null, and none of the state checks below apply.
        ProxmoxTaskState? state = pending is null ? null : await _api.GetTaskStateAsync(pending.Task, ct);
        // The name is compared ordinally. A retry counts as the same request only when it sends
        // exactly the name that started the recorded task.
        bool ourTask = pending is not null
                       && string.Equals(pending.Name, name, StringComparison.Ordinal);
        if (state == ProxmoxTaskState.Running)
        {
            // Two backups of one VM must not run at once: a retried create reads the same
            // answer until our task finishes. A running task of another name refuses.
            return ourTask ? PanelActionResult.Pending() : PanelActionResult.Refused(PanelRefusalReason.NotSupported);
        }

        // Past this point the recorded task is not running, whether it finished, failed or its
        // state is unknown, so its mark is dropped. The local pending still holds the task for the
        // settled step below.
        if (pending is not null)
        {
            await _marks.ClearPendingAsync(vmid, ProxmoxPendingKind.Backup, ct);
        }

        // The settled mark is read after the pending mark is cleared. A task that finished before
        // its archive became visible is then still answered as done.
        ProxmoxPendingTask? settled = await _marks.ReadPendingAsync(vmid, ProxmoxPendingKind.BackupSettled, ct);
        IReadOnlyList<ProxmoxBackup> backups = await ListOwnAsync(server, storage, ct);
        // The name is the retry stamp: a backup of it on the VM answers this same earlier
        // call, cleaning the settled mark up afterwards.
        if (backups.Any(backup => ProxmoxBackupNotes.NameOf(backup.Notes) == name))
        {
            await ClearSettledAsync(vmid, settled, ct);
            return PanelActionResult.AlreadyDone();
        }

        // The settled mark is kept here. It is cleared only once the archive shows up in the
        // listing or a backup of another name starts.
        if (settled is not null && string.Equals(settled.Name, name, StringComparison.Ordinal))
        {
            return PanelActionResult.AlreadyDone();
        }

        // Our task finished but its archive is not listed yet: remember it as settled.
        if (state == ProxmoxTaskState.Succeeded && ourTask && pending is not null)
        {
            await _marks.RecordPendingAsync(vmid, ProxmoxPendingKind.BackupSettled, pending, ct);
            return PanelActionResult.Pending();
        }

        // The failed task's mark is already cleared. A later retry of the same name finds no
        // pending task and starts a fresh backup.
        if (state == ProxmoxTaskState.Failed && ourTask)
        {
            return PanelActionResult.Refused(PanelRefusalReason.NotSupported);
        }

        // A locked VM config gets no new backup. The caller sees pending and retries, and nothing
        // is recorded for this attempt.
        if (server.Config.IsLocked)
        {
            return PanelActionResult.Pending();
        }

        // A settled mark of another name is dropped before a new backup starts. Only the newest
        // request's stamp is kept.
        await ClearSettledAsync(vmid, settled, ct);
        ProxmoxTask task = await _api.StartBackupAsync(server.Vm.Node, vmid, storage, name, ct);
        await _marks.RecordPendingAsync(
            vmid, ProxmoxPendingKind.Backup, new ProxmoxPendingTask(name, task), ct);
        _logger.LogInformation(
            ProxmoxLogMessages.BackupStarted, vmid, service.ServiceId);
        return PanelActionResult.Pending();
    }

    public async Task<PanelActionResult> DeleteAsync(PanelService service, string backupId, CancellationToken ct)
    {
        string? storage = ProxmoxPlacementSettings.ReadBackupStorage(_storageText);
        if (storage is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.NotSupported);
        }

        ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
        if (server is null)
        {
            return PanelActionResult.NotFound();
        }

        IReadOnlyList<ProxmoxBackup> backups = await ListOwnAsync(server, storage, ct);
        // A volume id outside the VM's own archives is never deleted. It answers as already done,
        // so a retried delete after success also succeeds.
        if (!HoldsBackup(backups, backupId))
        {
            return PanelActionResult.AlreadyDone();
        }

        // A null task means there is nothing to wait for. Otherwise the delete is reported done
        // only after its task is waited on.
        ProxmoxTask? task = await _api.DeleteBackupAsync(server.Vm.Node, storage, backupId, ct);
        if (task is not null)
        {
            await _waiter.WaitForTaskAsync(task, ct);
        }

        _logger.LogInformation(
            ProxmoxLogMessages.BackupDeleted, server.Vm.Vmid, service.ServiceId);
        return PanelActionResult.Done();
    }

    public async Task<PanelActionResult> RestoreAsync(PanelService service, string backupId, CancellationToken ct)
    {
        string? storage = ProxmoxPlacementSettings.ReadBackupStorage(_storageText);
        if (storage is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.NotSupported);
        }

        ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
        if (server is null)
        {
            return PanelActionResult.NotFound();
        }

        if (server.IsSuspended)
        {
            return PanelActionResult.Refused(PanelRefusalReason.Suspended);
        }

        // Unlike delete, restoring from an archive the VM does not hold answers not found.
        if (!HoldsBackup(await ListOwnAsync(server, storage, ct), backupId))
        {
            return PanelActionResult.NotFound();
        }

        // The restore call is passed as a lambda, so the request is sent only if and when the
        // restorer invokes it.
        PanelActionResult result = await _restorer.RestoreAsync(
            server, backupId, () => _api.RestoreBackupAsync(server.Vm.Node, server.Vm.Vmid, backupId, ct), ct);
        // Only a completed restore is logged. Pending or refused results pass through unlogged.
        if (result.Outcome == PanelOperationOutcome.Done)
        {
            _logger.LogInformation(
                ProxmoxLogMessages.Restored, server.Vm.Vmid, service.ServiceId);
        }

        return result;
    }

    /// <summary>Whether the volume id is one of the backups of the plugin's listing.</summary>
    private static bool HoldsBackup(IReadOnlyList<ProxmoxBackup> backups, string volid) =>
        backups.Any(backup => string.Equals(backup.Volid, volid, StringComparison.Ordinal));

    /// <summary>
    /// The VM's own backups on its node's backup storage: the listing is asked for the VM,
    /// and only the archives that belong to that VM are kept.
    /// </summary>
    private async Task<IReadOnlyList<ProxmoxBackup>> ListOwnAsync(
        ProxmoxServer server, string storage, CancellationToken ct) =>
        (await _api.ListBackupsAsync(server.Vm.Node, storage, server.Vm.Vmid, ct))
        .Where(backup => backup.IsOf(server.Vm.Vmid))
        .ToList();

    /// <summary>Clears the settled backup mark when there is one.</summary>
    private async Task ClearSettledAsync(int vmid, ProxmoxPendingTask? settled, CancellationToken ct)
    {
        if (settled is not null)
        {
            await _marks.ClearPendingAsync(vmid, ProxmoxPendingKind.BackupSettled, ct);
        }
    }
}
