namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

/// <summary>
/// The policy a Proxmox VE firewall applies to traffic nothing else decides.
/// </summary>
internal enum ProxmoxFirewallPolicy
{
    /// <summary>Traffic nothing else decides is let through.</summary>
    Accept = 1,

    /// <summary>Traffic nothing else decides is dropped, without telling the sender.</summary>
    Drop = 2,

    /// <summary>Traffic nothing else decides is refused, and the sender is told.</summary>
    Reject = 3,
}
