namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>A purchasable plan. Cores, memory and disk are what a panel can express and are
/// copied onto the VM's sizing. Everything a panel cannot express lives in <see cref="Limits"/>.</summary>
internal sealed record ProxmoxPlan(string Name, int Cores, int MemoryMiB, int DiskGiB, ProxmoxPlanLimits? Limits = null)
{
    /// <summary>The limits in force, with an absent set of them meaning none at all.</summary>
    public ProxmoxPlanLimits EffectiveLimits => Limits ?? ProxmoxPlanLimits.None;

    /// <summary>Memory in binary bytes, which is how the client area displays it.</summary>
    public long MemoryBytes => MemoryMiB * ProxmoxSizes.BytesPerMiB;

    /// <summary>Disk in binary bytes, which is how the client area displays it.</summary>
    public long DiskBytes => DiskGiB * ProxmoxSizes.BytesPerGiB;

    /// <summary>The sizing this plan copies onto a VM.</summary>
    public ProxmoxSizing Sizing => new(Cores, MemoryMiB, DiskBytes);
}
