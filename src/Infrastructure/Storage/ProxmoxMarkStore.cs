/*
 * Keeps per-VM state in the plugin store, with every key derived from the server id given at
 * construction and the VM id passed to each call. Plain marks are presence-only: SetAsync writes
 * the fixed SetValue, and IsSetAsync only checks that some value is stored. Rebuild intents and
 * pending tasks go through their Text helpers on write and read, while a restore intent is stored
 * as the raw name string. ClearAllAsync removes every kind of key one VM can have.
 */
using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

using Hostpanel.Sdk.Plugins.Store;

using static System.Enum;
using System.Threading;
using System.Threading.Tasks;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Storage;

/// <summary>Keeps given marks in the single Proxmox endpoint's store partition under the panel's own keys.</summary>
/// <param name="store">The store the marks live in.</param>
/// <param name="serverId">The endpoint the keys are minted for.</param>
internal sealed class ProxmoxMarkStore(IPluginStore store, int serverId) : IProxmoxMarks
{
    /// <inheritdoc />
    public async Task<bool> IsSetAsync(int vmid, ProxmoxMark mark, CancellationToken ct) =>
        await store.GetAsync(ProxmoxMarkKeys.For(serverId, vmid, mark), ct) is not null;

    /// <inheritdoc />
    public Task SetAsync(int vmid, ProxmoxMark mark, CancellationToken ct) =>
        store.SetAsync(ProxmoxMarkKeys.For(serverId, vmid, mark), ProxmoxMarkKeys.SetValue, ct);

    /// <inheritdoc />
    public async Task ClearAsync(int vmid, ProxmoxMark mark, CancellationToken ct) =>
        await store.RemoveAsync(ProxmoxMarkKeys.For(serverId, vmid, mark), ct);

    /// <inheritdoc />
    public async Task<ProxmoxRebuildIntent> ReadRebuildAsync(int vmid, CancellationToken ct) =>
        ProxmoxRebuildIntentText.Read(await store.GetAsync(ProxmoxMarkKeys.ForRebuild(serverId, vmid), ct));

    /// <inheritdoc />
    public Task RecordRebuildAsync(int vmid, ProxmoxRebuildIntent intent, CancellationToken ct) =>
        store.SetAsync(
            ProxmoxMarkKeys.ForRebuild(serverId, vmid),
            ProxmoxRebuildIntentText.Write(intent),
            ct);

    /// <inheritdoc />
    public async Task ClearRebuildAsync(int vmid, CancellationToken ct) =>
        await store.RemoveAsync(ProxmoxMarkKeys.ForRebuild(serverId, vmid), ct);

    /// <inheritdoc />
    public Task<string?> ReadRestoreIntentAsync(int vmid, CancellationToken ct) =>
        store.GetAsync(ProxmoxMarkKeys.ForRestoreIntent(serverId, vmid), ct);

    /// <inheritdoc />
    public Task RecordRestoreIntentAsync(int vmid, string name, CancellationToken ct) =>
        store.SetAsync(ProxmoxMarkKeys.ForRestoreIntent(serverId, vmid), name, ct);

    /// <inheritdoc />
    public async Task ClearRestoreIntentAsync(int vmid, CancellationToken ct) =>
        await store.RemoveAsync(ProxmoxMarkKeys.ForRestoreIntent(serverId, vmid), ct);

    /// <inheritdoc />
    public async Task<ProxmoxPendingTask?> ReadPendingAsync(
        int vmid,
        ProxmoxPendingKind kind,
        CancellationToken ct)
    {
        // Each pending kind gets its own key per VM, so recording one kind never overwrites
        // another kind's pending task.
        string key = ProxmoxMarkKeys.ForPending(serverId, vmid, kind);
        // GetAsync yields null when nothing is stored, and that null goes straight to
        // ProxmoxPendingTaskText.Read.
        return ProxmoxPendingTaskText.Read(await store.GetAsync(key, ct));
    }

    /// <inheritdoc />
    public Task RecordPendingAsync(
        int vmid,
        ProxmoxPendingKind kind,
        ProxmoxPendingTask pending,
        CancellationToken ct) =>
        store.SetAsync(
            ProxmoxMarkKeys.ForPending(serverId, vmid, kind),
            ProxmoxPendingTaskText.Write(pending),
            ct);

    /// <inheritdoc />
    public async Task ClearPendingAsync(int vmid, ProxmoxPendingKind kind, CancellationToken ct) =>
        await store.RemoveAsync(ProxmoxMarkKeys.ForPending(serverId, vmid, kind), ct);

    /// <inheritdoc />
    public async Task ClearAllAsync(int vmid, CancellationToken ct)
    {
        // Clears a key for every value currently declared in ProxmoxMark, so a new enum member is
        // covered without touching this loop.
        foreach (ProxmoxMark mark in GetValues<ProxmoxMark>())
        {
            // Removals run one after another, so an exception or cancellation partway through
            // leaves the later keys in place.
            await ClearAsync(vmid, mark, ct);
        }

        // Rebuild and restore-intent keys come from their own ProxmoxMarkKeys builders, not from
        // the mark keys, so they need separate removals.
        await ClearRebuildAsync(vmid, ct);
        await ClearRestoreIntentAsync(vmid, ct);
        // Pending tasks are keyed per kind, so every declared ProxmoxPendingKind value is cleared
        // in turn.
        foreach (ProxmoxPendingKind kind in GetValues<ProxmoxPendingKind>())
        {
            await ClearPendingAsync(vmid, kind, ct);
        }
    }
}
