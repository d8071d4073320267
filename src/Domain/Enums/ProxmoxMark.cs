namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

/// <summary>
/// The marks the plugin leaves on a machine.
/// </summary>
internal enum ProxmoxMark
{
    /// <summary>The panel suspended the service behind the machine.</summary>
    Suspended = 1,

    /// <summary>A restart has been requested and is not yet known to have finished.</summary>
    RestartPending = 2,
}
