namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

/// <summary>
/// How a Proxmox VE task stands.
/// </summary>
internal enum ProxmoxTaskState
{
    /// <summary>The task is still running.</summary>
    Running = 1,

    /// <summary>The task ended without an error.</summary>
    Succeeded = 2,

    /// <summary>The task ended with an error.</summary>
    Failed = 3,
}
