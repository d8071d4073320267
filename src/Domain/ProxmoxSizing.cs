namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// The machine dimensions a Service's selected options resolve to.
/// </summary>
/// <param name="Cores">CPU cores the machine should have.</param>
/// <param name="MemoryMiB">Memory, in MiB, the machine should have.</param>
/// <param name="DiskBytes">Disk capacity, in bytes, the machine should have.</param>
internal sealed record ProxmoxSizing(int Cores, int MemoryMiB, long DiskBytes);
