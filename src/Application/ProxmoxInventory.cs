using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
/// Finds the PVE servers owned by this INSTALLATION - the one discriminator shared by every stateless action.
/// </summary>
internal sealed class ProxmoxInventory
{
    private readonly string _installation;
    private readonly IProxmoxApi _api;
    private readonly IProxmoxMarks _marks;

    public ProxmoxInventory(IProxmoxApi api, IProxmoxMarks marks, string installation)
    {
        _api = api;
        _marks = marks;
        _installation = installation;
    }

    /// <summary>
    /// Finds the VM whose identifier the panel recorded for the service and that carries its description marker,
    /// or null (the account not yet provisioned, or its VM removed out of band).
    /// </summary>
    public async Task<ProxmoxServer?> FindOwnedAsync(PanelService service, CancellationToken ct)
    {
        // An unparsable ProvisioningRef yields null without listing machines, the same result as
        // an unprovisioned account.
        if (!ProxmoxVmIds.TryParse(service.ProvisioningRef, out int vmid))
        {
            return null;
        }

        IReadOnlyList<ProxmoxVm> machines = await _api.ListMachinesAsync(ct);

        // A matching identifier alone is not enough. A VM reusing it without this service's marker
        // is not returned.
        return await FindOwnedAmongAsync(machines.Where(candidate => candidate.Vmid == vmid), service.ServiceId, ct);
    }

    /// <summary>
    /// Of the given machines, the first non-template one whose description marks it as the service's own, or null.
    /// Shared by the bulk fetch, whose listing is enriched once instead of per VM.
    /// </summary>
    public async Task<ProxmoxServer?> FindOwnedAmongAsync(IEnumerable<ProxmoxVm> candidates, int serviceId, CancellationToken ct)
    {
        // Templates are never returned. Each candidate costs a config read, and the mark lookups
        // run only for the first owned match.
        foreach (ProxmoxVm candidate in candidates.Where(machine => !machine.IsTemplate))
        {
            ProxmoxVmConfig config = await _api.GetConfigAsync(candidate.Node, candidate.Vmid, ct);
            if (!ProxmoxMarkers.IsOwnedBy(config.Description, _installation, serviceId))
            {
                continue;
            }

            // Ownership is decided by the description alone. The tag only sets the managed flag
            // and never excludes the VM.
            bool managed = ProxmoxMarkers.IsManaged(config.Tags, _installation);
            bool suspended = await _marks.IsSetAsync(candidate.Vmid, ProxmoxMark.Suspended, ct);
            bool restartPending = await _marks.IsSetAsync(candidate.Vmid, ProxmoxMark.RestartPending, ct);

            return new ProxmoxServer(candidate, config, managed, suspended, restartPending);
        }

        return null;
    }

    /// <summary>The template with the identifier, or null.</summary>
    public static ProxmoxVm? FindTemplate(IReadOnlyList<ProxmoxVm> machines, int vmid) =>
        machines.FirstOrDefault(candidate => candidate.IsTemplate && candidate.Vmid == vmid);
}
