using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
///     Rolls a snapshot back and restores a backup. It keeps track of the task under way and
///     starts the server again when the change stopped it.
/// </summary>
internal sealed class ProxmoxRestorer
{
    readonly IProxmoxApi _api;
    readonly IProxmoxMarks _marks;
    readonly ProxmoxPowerControl _power;
    readonly ProxmoxWaiter _waiter;

    public ProxmoxRestorer(IProxmoxApi api, IProxmoxMarks marks, ProxmoxWaiter waiter,
        ProxmoxPowerControl power)
    {
        _api = api;
        _marks = marks;
        _waiter = waiter;
        _power = power;
    }

    /// <summary>Rolls back to a named snapshot or backup.</summary>
    /// <remarks>
    ///     <paramref name="start" /> begins the rollback or restore on the node. Both are
    ///     tracked and waited on the same way.
    /// </remarks>
    public async Task<PanelActionResult> RestoreAsync(ProxmoxServer server, string name,
        Func<Task<ProxmoxTask>> start, CancellationToken ct)
    {
        var vmid = server.Vm.Vmid;

        // A restore left pending by an earlier request is settled first. Its task state decides
        // whether this call reports pending, finishes that restore, or goes on to start a new one.
        var earlier = await _marks.ReadPendingAsync(vmid, ProxmoxPendingKind.Restore, ct);
        if (earlier is not null)
        {
            var state = await _api.GetTaskStateAsync(earlier.Task, ct);
            var same = string.Equals(earlier.Name, name, StringComparison.Ordinal);

            // While that task runs, a retry for the same name is pending. A different name is
            // refused, so one server never has two restores in flight.
            if (state == ProxmoxTaskState.Running)
                return same ? PanelActionResult.Pending() : PanelActionResult.Refused(PanelRefusalReason.Unavailable);

            // The earlier task is no longer running, so its marks are cleared rather than trusted.
            await _marks.ClearPendingAsync(vmid, ProxmoxPendingKind.Restore, ct);
            await _marks.ClearRestoreIntentAsync(vmid, ct);
            // The earlier request already rolled back to this name, so only its restart is left. A
            // failed task or another name falls through and starts afresh.
            if (state == ProxmoxTaskState.Succeeded && same)
            {
                if (server.IsRestartPending)
                    await _power.StartAfterChangeAsync(server, ct);
                return PanelActionResult.Done();
            }
        }

        // A locked server still has a task running on it.
        if (server.Config.IsLocked)
            return PanelActionResult.Pending();

        // An intent without a pending task means an earlier start was asked for but its answer
        // never arrived. The same request is refused rather than started a second time.
        var intent = await _marks.ReadRestoreIntentAsync(vmid, ct);
        if (intent is not null)
        {
            await _marks.ClearRestoreIntentAsync(vmid, ct);
            if (string.Equals(intent, name, StringComparison.Ordinal))
            {
                if (server.IsRestartPending)
                    await _power.StartAfterChangeAsync(server, ct);
                return PanelActionResult.Refused(PanelRefusalReason.Unavailable);
            }
        }

        // This answer alone decides the restart at the end. If the wait below throws, the pending
        // mark stays, so the next call looks the task up rather than starting another.
        var restart = await _power.StopForChangeAsync(server, ct);

        var task = await StartAsync(vmid, name, start, ct);
        // Recorded before the wait, so a request cut off while waiting leaves the task for a retry
        // to check.
        await _marks.RecordPendingAsync(vmid, ProxmoxPendingKind.Restore,
            new ProxmoxPendingTask(name, task), ct);

        // Cleared once the node has answered with the task. Leaving it in place would make a
        // retry refuse a request that is no longer in flight.
        await _marks.ClearRestoreIntentAsync(vmid, ct);

        await _waiter.WaitForTaskAsync(task, ct);

        await _marks.ClearPendingAsync(vmid, ProxmoxPendingKind.Restore, ct);
        if (restart)
            await _power.StartAfterChangeAsync(server, ct);
        return PanelActionResult.Done();
    }

    /// <summary>Records that a task was asked for before Proxmox VE's answer decides whether one started.</summary>
    /// <remarks>
    ///     When Proxmox VE refuses access, the request never ran. The intent is then cleared
    ///     and the exception propagates.
    /// </remarks>
    async Task<ProxmoxTask> StartAsync(int vmid, string name, Func<Task<ProxmoxTask>> start,
        CancellationToken ct)
    {
        // Any exception from start other than an access refusal leaves this intent standing, and a
        // retry with the same name is refused.
        await _marks.RecordRestoreIntentAsync(vmid, name, ct);
        try
        {
            return await start();
        }
        catch (ProxmoxAccessDeniedException)
        {
            // A refused request never started. A standing mark would make the next attempt
            // refuse it as one that might have.
            await _marks.ClearRestoreIntentAsync(vmid, ct);
            throw;
        }
    }
}
