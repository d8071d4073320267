namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

/// <summary>A machine's power state, as Proxmox VE reports it.</summary>
internal enum ProxmoxPower
{
    /// <summary>The machine is running.</summary>
    Running = 1,

    /// <summary>The machine is stopped.</summary>
    Stopped = 2,

    /// <summary>Any other state.</summary>
    Other = 3,
}
