namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// One of a machine's filesystem snapshots, as the panel's contract presents them.
/// </summary>
/// <param name="Name">The snapshot's machine-local name.</param>
/// <param name="CreatedAt">When Proxmox captured it, or null when the listing recorded none.</param>
internal sealed record ProxmoxSnapshot(string Name, DateTimeOffset? CreatedAt);
