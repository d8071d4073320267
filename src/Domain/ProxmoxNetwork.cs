namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// What is put on a machine's network card: the bridge, an optional vlan, and
/// whether the firewall decides what passes, together with the addresses, the
/// nameserver and the search domain handed to the guest through cloud-init. Pure.
/// </summary>
internal sealed record ProxmoxNetwork(
    string? Bridge,
    int? Vlan,
    bool? Firewall,
    string? IpConfig,
    string? Nameserver,
    string? SearchDomain)
{
    /// <summary>The network of a machine the plan says nothing about.</summary>
    public static ProxmoxNetwork None { get; } = new(null, null, null, null, null, null);

    /// <summary>
    /// Whether there is anything for cloud-init to write: addresses, a nameserver or a
    /// search domain.
    /// </summary>
    public bool HasCloudInit => IpConfig is not null || Nameserver is not null || SearchDomain is not null;
}
