using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
///     Adds a tag to a Proxmox VE server without disturbing the tags already there.
/// </summary>
internal sealed class ProxmoxTagWriter
{
    public ProxmoxTagWriter(IProxmoxApi api) => _api = api;

    private readonly IProxmoxApi _api;

    /// <summary>
    /// Returns without a config write when the tag is already present, so a repeated call sends
    /// nothing to the node.
    /// </summary>
    public async Task AddAsync(string node, int vmid, string currentTags, string tag,
        CancellationToken ct)
    {
        if (ProxmoxTags.Contains(currentTags, tag))
            return;

        await _api.ChangeConfigAsync(node, vmid,
            new ProxmoxConfigChange(Tags: ProxmoxTags.Add(currentTags, tag)), ct);
    }
}
