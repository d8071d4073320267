using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>One rule and the position it holds in the guest's chain.</summary>
internal sealed record ProxmoxFirewallEntry(int Position, VirtualServerFirewallRule Rule);
