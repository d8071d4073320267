namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// A Proxmox task and the node it ran on.
/// </summary>
/// <param name="Node">The node the task ran on; task URLs name the node, not the machine.</param>
/// <param name="Upid">The task's UPID.</param>
internal sealed record ProxmoxTask(string Node, string Upid);
