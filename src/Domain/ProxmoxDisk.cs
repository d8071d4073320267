namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>A disk slot on a guest and its provisioned size.</summary>
internal sealed record ProxmoxDisk(string Key, long SizeBytes);
