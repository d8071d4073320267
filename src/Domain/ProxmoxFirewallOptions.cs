using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>Whether the guest's firewall is enabled and the policy applied to what no rule matches.</summary>
internal sealed record ProxmoxFirewallOptions(
    bool Enabled, ProxmoxFirewallPolicy? PolicyIn, ProxmoxFirewallPolicy? PolicyOut)
{
    /// <summary>Whether both directions are open, which is what an unrestricted plan leaves behind.</summary>
    public bool IsOpen => Enabled && PolicyIn == ProxmoxFirewallPolicy.Accept && PolicyOut == ProxmoxFirewallPolicy.Accept;
}
