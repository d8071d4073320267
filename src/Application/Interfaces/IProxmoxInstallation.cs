namespace Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;

/// <summary>
/// Identifies the Proxmox VE installation behind a server.
/// </summary>
internal interface IProxmoxInstallation
{
    /// <summary>Gets the installation's identifier.</summary>
    /// <param name="ct">A token that cancels the call.</param>
    Task<string> IdAsync(CancellationToken ct);
}
