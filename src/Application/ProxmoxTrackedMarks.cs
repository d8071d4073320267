/*
 * Wraps a mark store so that every write also flags the request's change tracker, while reads are
 * forwarded unchanged. The session builds one instance over the shared tracker and hands it to the
 * components that use marks, so a mark written by the restorer or power control counts as a
 * mutation just as a node call does.
 */
using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
///     The module's marks on a single panel service, registering every write with the request's
///     change tracker.
/// </summary>
/// <remarks>
///     The reads pass through untouched. A write announces itself before it is forwarded.
/// </remarks>
internal sealed class ProxmoxTrackedMarks : IProxmoxMarks
{
    public ProxmoxTrackedMarks(IProxmoxMarks marks, ProxmoxChangeTracker changes)
    {
        _marks = marks;
        _changes = changes;
    }

    private readonly IProxmoxMarks _marks;
    private readonly ProxmoxChangeTracker _changes;

    /// <summary>
    /// Reads never touch the tracker, so a request that only inspects marks is not reported as a
    /// change.
    /// </summary>
    public Task<bool> IsSetAsync(int vmid, ProxmoxMark mark, CancellationToken ct) =>
        _marks.IsSetAsync(vmid, mark, ct);

    /// <summary>
    /// The change is recorded before the write is forwarded, so HasChanged is already true even if
    /// the underlying store then throws.
    /// </summary>
    public Task SetAsync(int vmid, ProxmoxMark mark, CancellationToken ct)
    {
        _changes.RecordChange();
        return _marks.SetAsync(vmid, mark, ct);
    }

    public Task ClearAsync(int vmid, ProxmoxMark mark, CancellationToken ct)
    {
        _changes.RecordChange();
        return _marks.ClearAsync(vmid, mark, ct);
    }

    public Task<ProxmoxRebuildIntent> ReadRebuildAsync(int vmid, CancellationToken ct) =>
        _marks.ReadRebuildAsync(vmid, ct);

    public Task RecordRebuildAsync(int vmid, ProxmoxRebuildIntent intent, CancellationToken ct)
    {
        _changes.RecordChange();
        return _marks.RecordRebuildAsync(vmid, intent, ct);
    }

    public Task ClearRebuildAsync(int vmid, CancellationToken ct)
    {
        _changes.RecordChange();
        return _marks.ClearRebuildAsync(vmid, ct);
    }

    public Task<string> ReadRestoreIntentAsync(int vmid, CancellationToken ct) =>
        _marks.ReadRestoreIntentAsync(vmid, ct);

    public Task RecordRestoreIntentAsync(int vmid, string name, CancellationToken ct)
    {
        _changes.RecordChange();
        return _marks.RecordRestoreIntentAsync(vmid, name, ct);
    }

    /// <summary>
    /// Recording happens unconditionally, so clearing an intent that was never stored still counts
    /// as a change; the restorer clears intents on several paths, and each of them flags the
    /// request.
    /// </summary>
    public Task ClearRestoreIntentAsync(int vmid, CancellationToken ct)
    {
        _changes.RecordChange();
        return _marks.ClearRestoreIntentAsync(vmid, ct);
    }

    public Task<ProxmoxPendingTask> ReadPendingAsync(int vmid, ProxmoxPendingKind kind, CancellationToken ct) =>
        _marks.ReadPendingAsync(vmid, kind, ct);

    public Task RecordPendingAsync(int vmid, ProxmoxPendingKind kind, ProxmoxPendingTask pending, CancellationToken ct)
    {
        _changes.RecordChange();
        return _marks.RecordPendingAsync(vmid, kind, pending, ct);
    }

    public Task ClearPendingAsync(int vmid, ProxmoxPendingKind kind, CancellationToken ct)
    {
        _changes.RecordChange();
        return _marks.ClearPendingAsync(vmid, kind, ct);
    }

    public Task ClearAllAsync(int vmid, CancellationToken ct)
    {
        _changes.RecordChange();
        return _marks.ClearAllAsync(vmid, ct);
    }
}
