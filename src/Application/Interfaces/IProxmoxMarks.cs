namespace Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;

using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

/// <summary>
/// Keeps, on the machines themselves, the marks and notes the plugin needs to remember
/// between calls.
/// </summary>
internal interface IProxmoxMarks
{
    /// <summary>
    /// Whether the machine carries the mark.
    /// </summary>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="mark">The mark to look for.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<bool> IsSetAsync(int vmid, ProxmoxMark mark, CancellationToken ct);

    /// <summary>
    /// Puts the mark on the machine.
    /// </summary>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="mark">The mark to write.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task SetAsync(int vmid, ProxmoxMark mark, CancellationToken ct);

    /// <summary>
    /// Takes the mark off the machine.
    /// </summary>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="mark">The mark to remove.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task ClearAsync(int vmid, ProxmoxMark mark, CancellationToken ct);

    /// <summary>
    /// Reads the rebuild note written onto the machine.
    /// </summary>
    /// <param name="vmid">The machine being rebuilt.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxRebuildIntent> ReadRebuildAsync(int vmid, CancellationToken ct);

    /// <summary>
    /// The operation a rebuild was asked for, written onto the machine.
    /// </summary>
    /// <param name="vmid">The machine standing for the service.</param>
    /// <param name="intent">The operation to carry out.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task RecordRebuildAsync(int vmid, ProxmoxRebuildIntent intent, CancellationToken ct);

    /// <summary>
    /// Removes the rebuild note, so the machine carries no stale note.
    /// </summary>
    /// <param name="vmid">The machine the note was written onto.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task ClearRebuildAsync(int vmid, CancellationToken ct);

    /// <summary>
    /// The archive a restore went after.
    /// </summary>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<string> ReadRestoreIntentAsync(int vmid, CancellationToken ct);

    /// <summary>
    /// Records the archive a restore is running toward.
    /// </summary>
    /// <param name="vmid">The machine being restored.</param>
    /// <param name="name">The archive the panel asked for.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task RecordRestoreIntentAsync(int vmid, string name, CancellationToken ct);

    /// <summary>
    /// Removes the restore intent, so the machine does not carry a stale one.
    /// </summary>
    /// <param name="vmid">The machine the intent was written onto.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task ClearRestoreIntentAsync(int vmid, CancellationToken ct);

    /// <summary>
    /// The task recorded on the machine for the given track of pending work.
    /// </summary>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="kind">Which track of pending work is read.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task<ProxmoxPendingTask> ReadPendingAsync(int vmid, ProxmoxPendingKind kind, CancellationToken ct);

    /// <summary>
    /// Records a task for the given track of pending work.
    /// </summary>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="kind">Which track of pending work the task belongs to.</param>
    /// <param name="pending">The task to record.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task RecordPendingAsync(int vmid, ProxmoxPendingKind kind, ProxmoxPendingTask pending, CancellationToken ct);

    /// <summary>
    /// Removes the task recorded for the given track, so the machine does not carry a stale one.
    /// </summary>
    /// <param name="vmid">The machine the task was recorded on.</param>
    /// <param name="kind">Which track of pending work is cleared.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task ClearPendingAsync(int vmid, ProxmoxPendingKind kind, CancellationToken ct);

    /// <summary>
    /// Removes every mark and note from the machine.
    /// </summary>
    /// <param name="vmid">The numeric identifier.</param>
    /// <param name="ct">A token that cancels the call.</param>
    Task ClearAllAsync(int vmid, CancellationToken ct);
}
