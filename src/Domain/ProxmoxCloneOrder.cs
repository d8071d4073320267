namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>What a template clone should become: its identity and where it lands.</summary>
internal sealed record ProxmoxCloneOrder(int NewVmid, string Name, string Description, ProxmoxPlacement? Placement = null);
