namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

using System.Globalization;

/// <summary>
/// The line Proxmox stores a network card as, rewritten setting by setting. Pure.
/// </summary>
internal static class ProxmoxNetworkInterface
{
    /// <summary>What separates a card's settings.</summary>
    private const char PartSeparator = ',';

    /// <summary>The setting that switches the card's firewall on.</summary>
    private const string FirewallOn = "firewall=1";

    /// <summary>What the card's firewall setting begins with.</summary>
    private const string FirewallKey = "firewall=";

    /// <summary>What places the card on a bridge.</summary>
    private const string BridgeKey = "bridge";

    /// <summary>What puts the card on a vlan.</summary>
    private const string TagKey = "tag";

    /// <summary>What switches the card's firewall on or off.</summary>
    private const string FirewallSwitchKey = "firewall";

    /// <summary>What caps how much the card is given.</summary>
    private const string RateKey = "rate";

    /// <summary>A card's settings with the bridge, vlan, firewall and rate limit the plan speaks about in them.</summary>
    public static string With(string net, ProxmoxNetwork? network, int? rateMBps) =>
        WithRate(Apply(net, network), rateMBps);

    /// <summary>The card with its firewall switched on.</summary>
    public static string WithFirewall(string net)
    {
        var parts = net.Split(PartSeparator).ToList();
        var index = parts.FindIndex(part => part.StartsWith(FirewallKey, StringComparison.Ordinal));
        // Only the first setting beginning "firewall=" is replaced. "bridge=vmbr0,firewall=0"
        // becomes "bridge=vmbr0,firewall=1", and "bridge=vmbr0" gains ",firewall=1" at its end.
        if (index < 0)
        {
            parts.Add(FirewallOn);
        }
        else
        {
            parts[index] = FirewallOn;
        }

        return string.Join(PartSeparator, parts);
    }

    private static string Apply(string net, ProxmoxNetwork? network)
    {
        // A null network, or a setting it leaves null, keeps the card as it already is.
        var spelled = net;
        var bridge = network?.Bridge;
        if (bridge is not null)
        {
            spelled = ProxmoxSpecText.Set(spelled, BridgeKey, bridge);
        }

        var vlan = network?.Vlan;
        if (vlan is not null)
        {
            spelled = ProxmoxSpecText.Set(spelled, TagKey, vlan.Value.ToString(CultureInfo.InvariantCulture));
        }

        var firewall = network?.Firewall;
        if (firewall is not null)
        {
            // The firewall is written as 1 or 0, so false switches an existing firewall off rather
            // than leaving it alone.
            spelled = ProxmoxSpecText.Set(spelled, FirewallSwitchKey, firewall.Value ? "1" : "0");
        }

        return spelled;
    }

    private static string WithRate(string net, int? rateMBps)
    {
        // No rate leaves any rate the card already has untouched. A rate of 0 is still written.
        if (rateMBps is not int rate)
        {
            return net;
        }

        return ProxmoxSpecText.Set(net, RateKey, rate.ToString(CultureInfo.InvariantCulture));
    }
}
