namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>A task the panel has started on Proxmox and has not yet learned the result of.</summary>
/// <param name="Name">What the panel means by it.</param>
/// <param name="Task">The task on Proxmox.</param>
internal sealed record ProxmoxPendingTask(string Name, ProxmoxTask Task);
