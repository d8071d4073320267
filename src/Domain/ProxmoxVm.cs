using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>One virtual machine as the cluster's listing reports it.</summary>
/// <param name="Vmid">The cluster's number for the machine.</param>
/// <param name="Node">The node the machine runs on where the reply names one, empty otherwise.</param>
/// <param name="Name">The name the machine has, empty where the reply does not name one.</param>
/// <param name="Power">Whether the machine runs, has stopped, or is in between.</param>
/// <param name="IsTemplate">Whether the machine is a prepared image rather than one that runs.</param>
/// <param name="Tags">The machine's tags, empty where the reply names none.</param>
/// <param name="Cores">The number of processor cores the machine has assigned, absent where the reply omits it.</param>
/// <param name="MemoryBytes">The memory the machine has assigned, absent where the reply omits it, stated in bytes.</param>
/// <param name="DiskBytes">The size of the machine's drive, absent where the reply omits it, stated in bytes.</param>
internal sealed record ProxmoxVm(
    int Vmid,
    string Node,
    string Name,
    ProxmoxPower Power,
    bool IsTemplate,
    string Tags,
    int? Cores,
    long? MemoryBytes,
    long? DiskBytes);
