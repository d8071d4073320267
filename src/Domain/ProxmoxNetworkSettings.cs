namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;
using System.Linq;

/// <summary>A product's administrator-entered network settings.</summary>
/// <param name="Bridge">The network bridge, when the product overrides the template's.</param>
/// <param name="Vlan">The VLAN tag, when the product overrides the template's.</param>
/// <param name="Firewall">Whether the firewall filters the interface, when the product says.</param>
/// <param name="Ipv4">The IPv4 addressing mode — <c>dhcp</c> or <c>manual</c> — when the product says.</param>
/// <param name="Ipv6">The IPv6 addressing mode — <c>auto</c>, <c>dhcp</c> or <c>manual</c> — when the product says.</param>
/// <param name="Nameserver">The name servers for the interface — one to three IP addresses, space separated — when the product says.</param>
/// <param name="SearchDomain">The DNS search domain for the interface, when the product says.</param>
internal sealed record ProxmoxNetworkSettings(string? Bridge, string? Vlan, string? Firewall, string? Ipv4, string? Ipv6, string? Nameserver, string? SearchDomain)
{
    /// <summary>The longest bridge name Linux allows.</summary>
    private const int MaxBridgeLength = 15;

    /// <summary>The smallest VLAN tag a bridge accepts.</summary>
    private const int MinVlan = 1;

    /// <summary>The largest VLAN tag 802.1q allows.</summary>
    private const int MaxVlan = 4094;

    /// <summary>The most name servers a network interface holds.</summary>
    private const int MaxNameservers = 3;

    /// <summary>The longest host name DNS allows.</summary>
    private const int MaxDomainLength = 253;

    /// <summary>The longest label in a DNS name.</summary>
    private const int MaxLabelLength = 63;

    /// <summary>DHCP addressing, for an interface and for its IPv6 half.</summary>
    private const string Dhcp = "dhcp";

    /// <summary>Hand-assigned addressing.</summary>
    private const string Manual = "manual";

    /// <summary>The IPv6 addressing mode that derives an address from the network.</summary>
    private const string Auto = "auto";

    /// <summary>Separates an interface's IP families in Proxmox's CIDR string.</summary>
    private const char IpConfigSeparator = ',';

    /// <summary>Separates the name servers in Proxmox's string.</summary>
    private const char NameserverSeparator = ' ';

    /// <summary>What an administrator sees for a bridge that is not one.</summary>
    private const string BridgeInvalid =
        "The network bridge setting is not a bridge name: letters, digits, dots, hyphens and underscores, starting with a letter, at most 15 characters.";

    /// <summary>What an administrator sees for a VLAN tag that is not one.</summary>
    private const string VlanInvalid =
        "The network VLAN setting is not a whole number from 1 to 4094.";

    /// <summary>What an administrator sees for a firewall setting that is not true or false.</summary>
    private const string FirewallInvalid =
        "The network firewall setting is not true or false.";

    /// <summary>What an administrator sees for an IPv4 mode that is not one.</summary>
    private const string Ipv4Invalid =
        "The network IPv4 setting is not dhcp or manual.";

    /// <summary>What an administrator sees for an IPv6 mode that is not one.</summary>
    private const string Ipv6Invalid =
        "The network IPv6 setting is not auto, dhcp or manual.";

    /// <summary>What an administrator sees for name servers that are not one to three IP addresses.</summary>
    private const string NameserverInvalid =
        "The network name servers setting is not one to three IP addresses separated by spaces.";

    /// <summary>What an administrator sees for a search domain that is not one.</summary>
    private const string SearchDomainInvalid =
        "The network search domain setting is not a domain name.";

    /// <summary>Reads what the administrator entered.</summary>
    /// <returns>The request option.</returns>
    /// <exception cref="ProxmoxSettingException">A setting is not one Proxmox accepts.</exception>
    public ProxmoxNetwork Read()
    {
        // Every setting is trimmed before it is checked, so a blank or whitespace-only entry
        // counts as not given and sends nothing. The checks run in field order, so the first bad
        // setting is the one reported.
        var bridge = Trimmed(Bridge);
        var bridgeName = bridge is null ? null : CheckedBridge(bridge);
        var vlan = Trimmed(Vlan);
        // The cast gives the conditional a nullable type. With var there is no target type, so a
        // bare null branch would not compile.
        var tag = vlan is null ? (int?)null : CheckedVlan(vlan);
        var firewall = Trimmed(Firewall);
        var filtered = firewall is null ? (bool?)null : CheckedFirewall(firewall);
        // The two modes are read together because they become one ipconfig0 string. The other
        // settings are read one by one.
        var ipConfig = IpConfig(Trimmed(Ipv4), Trimmed(Ipv6));
        var nameserver = Trimmed(Nameserver);
        var nameservers = nameserver is null ? null : CheckedNameserver(nameserver);
        var domain = Trimmed(SearchDomain);
        var searchDomain = domain is null ? null : CheckedSearchDomain(domain);
        return new ProxmoxNetwork(bridgeName, tag, filtered, ipConfig, nameservers, searchDomain);
    }

    /// <summary>The value without surrounding whitespace, or <c>null</c> when there is none.</summary>
    private static string? Trimmed(string? text)
    {
        // A null stays null. An entry that trims to empty becomes null too, so callers see only
        // non-empty values.
        var value = text?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>The bridge, when it is a Linux bridge name.</summary>
    private static string CheckedBridge(string value)
    {
        // value[0] relies on Trimmed never passing an empty string. For example, "vmbr0" passes,
        // while "0br" fails on its leading digit and a 16-character name fails on length.
        var wellFormed = value.Length <= MaxBridgeLength
            && char.IsAsciiLetter(value[0])
            && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
        return wellFormed ? value : throw new ProxmoxSettingException(BridgeInvalid);
    }

    /// <summary>The VLAN tag, when it is a number 802.1q allows.</summary>
    private static int CheckedVlan(string value)
    {
        // NumberStyles.None allows digits only, so "+10", "-1", " 10" and "1,000" are rejected. An
        // overflowing number makes TryParse return false rather than throw. Both "0" and "4095"
        // parse but fail the range check.
        return int.TryParse(
                value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var tag)
            && tag is >= MinVlan and <= MaxVlan
            ? tag
            : throw new ProxmoxSettingException(VlanInvalid);
    }

    /// <summary>The firewall setting, when it is true or false in either case.</summary>
    private static bool CheckedFirewall(string value) =>
        bool.TryParse(value, out var filtered) ? filtered : throw new ProxmoxSettingException(FirewallInvalid);

    /// <summary>The two settings as Proxmox's <c>ipconfig0</c> string, or <c>null</c> when neither is given.</summary>
    /// <remarks>
    /// Proxmox leaves an IP family unassigned unless it is named, which is DHCP for IPv4
    /// and a clean static interface for IPv6, so a given mode is always sent in full.
    /// </remarks>
    private static string? IpConfig(string? ipv4, string? ipv6)
    {
        var settings = new System.Collections.Generic.List<string>();
        if (ipv4 is not null)
        {
            // The match is exact and case-sensitive, so "DHCP" is rejected rather than lowered.
            settings.Add("ip=" + (ipv4 is Dhcp or Manual ? ipv4 : throw new ProxmoxSettingException(Ipv4Invalid)));
        }

        if (ipv6 is not null)
        {
            settings.Add("ip6=" + (ipv6 is Auto or Dhcp or Manual ? ipv6 : throw new ProxmoxSettingException(Ipv6Invalid)));
        }

        // For example, IPv4 "dhcp" with IPv6 "auto" gives "ip=dhcp,ip6=auto", and IPv6 "manual"
        // alone gives "ip6=manual". IPv4 always comes first.
        return settings.Count == 0 ? null : string.Join(IpConfigSeparator, settings);
    }

    /// <summary>The name servers, when they are one to three IP addresses.</summary>
    /// <remarks>An address carries a scope (<c>fe80::1%eth0</c>), which the resolver uses and Proxmox's does not.</remarks>
    private static string CheckedNameserver(string value)
    {
        var servers = value.Split(NameserverSeparator, System.StringSplitOptions.RemoveEmptyEntries);
        // IPAddress.TryParse also accepts a bare number such as "1" as an IPv4 address. Requiring
        // a dot or a colon rejects that form.
        var wellFormed = servers.Length is >= 1 and <= MaxNameservers
            && servers.All(part =>
                System.Net.IPAddress.TryParse(part, out var address)
                && address.AddressFamily is
                    System.Net.Sockets.AddressFamily.InterNetwork or System.Net.Sockets.AddressFamily.InterNetworkV6
                && (part.Contains('.', System.StringComparison.Ordinal) || part.Contains(':', System.StringComparison.Ordinal))
                && !part.Contains('%', System.StringComparison.Ordinal));
        return wellFormed ? string.Join(NameserverSeparator, servers) : throw new ProxmoxSettingException(NameserverInvalid);
    }

    /// <summary>The search domain, when it is a domain name.</summary>
    /// <remarks>Proxmox's check is looser than the DNS one it is meant to protect: it passes <c>_</c> and accepts an empty last label.</remarks>
    private static string CheckedSearchDomain(string value)
    {
        // Empty entries are kept, so a trailing dot or "a..b" yields an empty label that fails the
        // length test. label[0] and label[^1] are reached only after that test passes, thanks to
        // the short-circuit.
        var labels = value.Split('.');
        var wellFormed = value.Length <= MaxDomainLength
            && labels.All(label =>
                label.Length is >= 1 and <= MaxLabelLength
                && label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
                && label[0] != '-'
                && label[^1] != '-');
        return wellFormed ? value : throw new ProxmoxSettingException(SearchDomainInvalid);
    }
}
