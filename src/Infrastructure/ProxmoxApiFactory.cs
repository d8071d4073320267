using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Configuration;

using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;

using System;
using System.Net.Http;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure;

/// <summary>
/// The Proxmox client <see cref="IProxmoxApiFactory"/> builds, by raising the HTTP client the server's
/// security policy governs.
/// </summary>
/// <param name="transport">The panel-owned HTTP transport every request goes through.</param>
internal sealed class ProxmoxApiFactory(IPanelTransport transport) : IProxmoxApiFactory
{
    /// <summary>
    /// One PluginHttp serves every client this factory builds, and it reads time from the system
    /// clock rather than from an injected provider.
    /// </summary>
    private readonly PluginHttp _pluginHttp = new(TimeProvider.System);

    /// <inheritdoc />
    public IProxmoxApi? Create(PanelServerConnection server)
    {
        // A server the endpoint cannot be built from yields a null client instead of an exception,
        // so every caller must handle null.
        ProxmoxEndpoint? endpoint = ProxmoxEndpoint.TryCreate(server);
        return endpoint is null
            ? null
            : new ProxmoxApiClient(transport.CreateClient(server), endpoint, _pluginHttp);
    }
}
