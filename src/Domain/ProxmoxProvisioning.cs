namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>Everything the plan decided for a new VM: its sizing, its limits, and its network.</summary>
internal sealed record ProxmoxProvisioning(
    ProxmoxSizing Sizing,
    ProxmoxPlanLimits? Limits,
    ProxmoxNetwork Network);
