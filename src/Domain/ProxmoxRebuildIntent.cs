/*
 * Pairs a VM sizing with a name; records compare by value.
 */
namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

internal sealed record ProxmoxRebuildIntent(ProxmoxSizing Sizing, string Name);
