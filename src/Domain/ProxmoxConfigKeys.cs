namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// The keys under which the plugin keeps its configuration.
/// </summary>
internal static class ProxmoxConfigKeys
{
    /// <summary>The plans the plugin offers.</summary>
    public const string Plans = "plans";

    /// <summary>How long a task is given to finish, in seconds.</summary>
    public const string TaskTimeoutSeconds = "task_timeout_seconds";

    /// <summary>The storage the plugin clones onto.</summary>
    public const string CloneStorage = "clone_storage";

    /// <summary>The pool a machine is cloned into.</summary>
    public const string ClonePool = "clone_pool";

    /// <summary>The node a machine is cloned onto.</summary>
    public const string CloneTargetNode = "clone_target_node";

    /// <summary>The disk format a machine is cloned to.</summary>
    public const string CloneFormat = "clone_format";

    /// <summary>The storage a backup lands on.</summary>
    public const string BackupStorage = "backup_storage";

    /// <summary>The bridge a machine's network card is wired to.</summary>
    public const string NetworkBridge = "network_bridge";

    /// <summary>The VLAN a machine's network card is tagged with.</summary>
    public const string NetworkVlan = "network_vlan";

    /// <summary>Whether a machine's network card is put behind the firewall.</summary>
    public const string NetworkFirewall = "network_firewall";

    /// <summary>The IPv4 setting of a machine's network.</summary>
    public const string NetworkIpv4 = "network_ipv4";

    /// <summary>The IPv6 setting of a machine's network.</summary>
    public const string NetworkIpv6 = "network_ipv6";

    /// <summary>The name server put into the guest's configuration.</summary>
    public const string NetworkNameserver = "network_nameserver";

    /// <summary>The search domain put into the guest's configuration.</summary>
    public const string NetworkSearchDomain = "network_searchdomain";
}
