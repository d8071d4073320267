namespace Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;

using global::Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>
/// Builds a Proxmox VE API client from the connection the panel keeps for a server.
/// </summary>
internal interface IProxmoxApiFactory
{
    /// <summary>Creates a client bound to the server's connection.</summary>
    /// <param name="server">The server.</param>
    IProxmoxApi Create(PanelServerConnection server);
}
