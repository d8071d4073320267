namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// The values used when a connection setting is absent.
/// </summary>
internal static class ProxmoxConnectionDefaults
{
    /// <summary>The default port a Proxmox VE server's API listens on.</summary>
    public const int Port = 8006;
}
