namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>What a machine's definition says, as the cluster answers for it.</summary>
/// <param name="Description">The remark the machine carries, empty where the definition names none.</param>
/// <param name="IsLocked">Whether a step is running on the machine right now.</param>
/// <param name="Tags">The machine's tags, empty where the definition names none.</param>
/// <param name="Cores">The number of processors the definition assigns, absent where it names none.</param>
/// <param name="MemoryMiB">The memory the definition assigns in mebibytes, absent where it names none.</param>
/// <param name="BootDisk">The drive the machine starts from.</param>
/// <param name="Net0">The first network attachment, empty where the definition names none.</param>
/// <param name="BootDiskSpec">The drive the machine starts from in the form the create call takes, absent where it is not known.</param>
/// <param name="CpuLimit">The share of the node's processing the machine may take, absent where the definition names none.</param>
/// <param name="CpuUnits">The processor weighting the definition assigns, absent where it names none.</param>
internal sealed record ProxmoxVmConfig(
    string Description,
    bool IsLocked,
    string Tags,
    int? Cores,
    int? MemoryMiB,
    ProxmoxDisk BootDisk,
    string Net0,
    string BootDiskSpec = null,
    int? CpuLimit = null,
    int? CpuUnits = null);
