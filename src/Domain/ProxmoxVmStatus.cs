using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>How much of one machine's assigned resources it uses right now and whether it runs.</summary>
/// <param name="Power">Whether the machine runs, has stopped, or is in between.</param>
/// <param name="CpuFraction">The share of the assigned processing in use, absent where it is not stated.</param>
/// <param name="MemoryUsedBytes">The memory the machine uses right now, stated in bytes, absent where it is not stated.</param>
/// <param name="MemoryLimitBytes">The memory the machine is assigned, stated in bytes, absent where the assignment is not stated.</param>
/// <param name="DiskLimitBytes">The size of the machine's drive, stated in bytes, absent where it is not stated.</param>
internal sealed record ProxmoxVmStatus(
    ProxmoxPower Power,
    double? CpuFraction,
    long? MemoryUsedBytes,
    long? MemoryLimitBytes,
    long? DiskLimitBytes);
