using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;

using Hostpanel.Sdk.Plugins.Store;

using System.Threading;
using System.Threading.Tasks;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Storage;

/// <summary>Keeps this installation's identity in the plugin store, minting it on first use.</summary>
/// <param name="store">The store this installation keeps its identity in.</param>
internal sealed class ProxmoxInstallationStore(IPluginStore store) : IProxmoxInstallation
{
    /// <summary>
    /// Changing this key makes every existing installation mint a new identity.
    /// </summary>
    private const string Key = ProxmoxMarkKeys.Installation;

    /// <inheritdoc />
    public async Task<string> IdAsync(CancellationToken ct)
    {
        // Only a missing value mints a new one. Any stored value is returned unchanged.
        string? existing = await store.GetAsync(Key, ct);
        if (existing is not null)
        {
            return existing;
        }

        string created = ProxmoxInstallationIds.Create();
        await store.SetAsync(Key, created, ct);

        // Keep whichever is stored in case a concurrent call stored one first.
        return await store.GetAsync(Key, ct) ?? created;
    }
}
