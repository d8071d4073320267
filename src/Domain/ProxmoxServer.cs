namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// A machine's state as read from Proxmox.
/// </summary>
/// <param name="Vm">The VM, or null when it was not found.</param>
/// <param name="Config">The VM's configuration, or null when it was not read.</param>
/// <param name="IsReady">Whether the VM was reachable and discoverable.</param>
/// <param name="IsSuspended">Whether Proxmox reported it suspended.</param>
/// <param name="IsRestartPending">Whether a restart is pending.</param>
internal sealed record ProxmoxServer(
    ProxmoxVm? Vm,
    ProxmoxVmConfig? Config,
    bool IsReady,
    bool IsSuspended,
    bool IsRestartPending);
