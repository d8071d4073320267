using System.Globalization;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Dtos;

using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.VirtualServers;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure;

/// <summary>Translates the Proxmox firewall words into the integration's neutral types, one way each way.</summary>
internal static class ProxmoxFirewallMapping
{
    /// <summary>
    /// Port zero is refused on read, so a destination port of 0 makes the whole rule unmanaged.
    /// </summary>
    private const int MinPort = 1;

    private const int MaxPort = 65535;

    /// <summary>
    /// Thrown only by the Word methods, and only for an enum value outside the ones they name.
    /// </summary>
    private const string UnknownValueMessage = "The value is one this code does not handle.";

    /// <summary>Reads the scope switch and the two default policies out of a cluster or VM firewall reply.</summary>
    /// <param name="wire">The reply object.</param>
    /// <returns>The options carried.</returns>
    public static ProxmoxFirewallOptions OptionsOf(ProxmoxObjectWire wire) => new(
        wire.Flag(ProxmoxFields.Enable),
        PolicyOf(wire.Text(ProxmoxFields.PolicyIn)),
        PolicyOf(wire.Text(ProxmoxFields.PolicyOut)));

    /// <summary>
    /// Reads one reply item into a neutral rule, or leaves it <see langword="null"/> when the item carries a
    /// field the neutral model cannot hold; a rule with such a field must never be handed back silently.
    /// </summary>
    /// <param name="item">The reply item.</param>
    /// <returns>The neutral shape, or <see langword="null"/> for a rule the panel does not manage.</returns>
    public static VirtualServerFirewallRule? ManagedRule(ProxmoxObjectWire item)
    {
        // All three words are read before any check. A missing proto reads as Any, while an
        // unknown word in any of them gives null.
        VirtualServerFirewallDirection? direction = DirectionOf(item.Text(ProxmoxFields.Type));
        VirtualServerFirewallAction? action = ActionOf(item.Text(ProxmoxFields.RuleAction));
        VirtualServerFirewallProtocol? protocol = ProtocolOf(item.Text(ProxmoxFields.RuleProtocol));
        if (!IsPlain(item) || direction is null || action is null || protocol is null)
        {
            return null;
        }

        // Read as !TryPorts || (port present && not TCP/UDP). A port on an ICMP or Any rule is
        // refused rather than dropped, because dropping it would widen the rule.
        if (!TryPorts(item.Text(ProxmoxFields.DestinationPort), out int? first, out int? last)
            || first is not null && !HasPorts(protocol.Value))
        {
            return null;
        }

        // An address where none travels means the rule reads differently than the panel says.
        bool inbound = direction == VirtualServerFirewallDirection.In;
        // An inbound rule keeps its source as the neutral address and an outbound rule keeps its
        // destination, which ArgumentsOf mirrors when writing.
        return !string.IsNullOrEmpty(item.Text(inbound ? ProxmoxFields.Destination : ProxmoxFields.Source))
            ? null
            : new VirtualServerFirewallRule(
                direction.Value,
                action.Value,
                protocol.Value,
                first,
                last,
                item.Text(inbound ? ProxmoxFields.Source : ProxmoxFields.Destination),
                item.Text(ProxmoxFields.Comment));
    }

    /// <summary>Spells one neutral rule as the arguments the add call takes.</summary>
    /// <param name="rule">The neutral shape.</param>
    /// <returns>The named values.</returns>
    public static IReadOnlyList<KeyValuePair<string, string>> ArgumentsOf(VirtualServerFirewallRule rule)
    {
        // The direction decides which of source or dest carries the address, the same choice
        // ManagedRule reads back, so a written rule reads back into the same field.
        bool inbound = rule.Direction == VirtualServerFirewallDirection.In;
        // Rules are always written enabled, because IsPlain turns a disabled rule into an
        // unmanaged one on read.
        List<KeyValuePair<string, string>> arguments =
        [
            Pair(ProxmoxFields.Type, DirectionWord(rule.Direction)),
            Pair(ProxmoxFields.RuleAction, ActionWord(rule.Action)),
            Pair(ProxmoxFields.Enable, ProxmoxFields.On)
        ];
        // Any is spelled by leaving proto out, which ProtocolOf reads back as Any. ProtocolWord
        // throws on Any, so this guard is required.
        if (rule.Protocol != VirtualServerFirewallProtocol.Any)
        {
            arguments.Add(Pair(ProxmoxFields.RuleProtocol, ProtocolWord(rule.Protocol)));
        }

        // PortTo is only written alongside PortFrom. For example, 8000 and 8080 become
        // "8000:8080", and 443 alone becomes "443".
        if (rule.PortFrom is { } first)
        {
            arguments.Add(Pair(ProxmoxFields.DestinationPort, PortsText(first, rule.PortTo)));
        }

        // A null address or description leaves the key out of the call entirely.
        if (rule.Address is not null)
        {
            arguments.Add(Pair(inbound ? ProxmoxFields.Source : ProxmoxFields.Destination, rule.Address));
        }

        if (rule.Description is not null)
        {
            arguments.Add(Pair(ProxmoxFields.Comment, rule.Description));
        }

        return arguments;
    }

    /// <summary>
    /// Tells a rule the neutral model can carry from one it cannot: a disabled rule, a log level or any of
    /// the extra match fields leave no room in the neutral model.
    /// </summary>
    /// <param name="item">The reply item.</param>
    /// <returns><see langword="true"/> when the item fits the neutral model.</returns>
    private static bool IsPlain(ProxmoxObjectWire item) =>
        (item.Text(ProxmoxFields.Enable) is null || item.Flag(ProxmoxFields.Enable))
        && (string.IsNullOrEmpty(item.Text(ProxmoxFields.RuleLog))
            || string.Equals(item.Text(ProxmoxFields.RuleLog), ProxmoxFields.LogNone, StringComparison.Ordinal))
        && ProxmoxFields.RuleExtraMatches.All(key => string.IsNullOrEmpty(item.Text(key)));

    /// <summary>Tells the protocols whose destination port is a port rather than an ICMP type.</summary>
    /// <param name="protocol">One of the closed set.</param>
    /// <returns><see langword="true"/> when a port can ride along.</returns>
    private static bool HasPorts(VirtualServerFirewallProtocol protocol) => protocol is
        VirtualServerFirewallProtocol.Tcp
        or VirtualServerFirewallProtocol.Udp;

    /// <summary>Reads a destination-port string out into its first and last port, or refuses it.</summary>
    /// <param name="text">The string, or <see langword="null"/> for no port.</param>
    /// <param name="first">The first port.</param>
    /// <param name="last">The last port.</param>
    /// <returns><see langword="true"/> when it is one port, a range of ports, or nothing.</returns>
    private static bool TryPorts(string? text, out int? first, out int? last)
    {
        // Both outputs are cleared first, so every false return leaves them null.
        first = null;
        last = null;
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        // "80:90" splits into two parts and "1:2:3" into three, which is refused. "80:" leaves an
        // empty second part that TryPort refuses.
        string[] parts = text.Split(ProxmoxFields.PortRangeSeparator);
        // NumberStyles.None also refuses signs and surrounding whitespace, so "+80" or " 80" is
        // not a port.
        if (parts.Length > 2 || !TryPort(parts[0], out int low))
        {
            return false;
        }

        first = low;
        if (parts.Length == 1)
        {
            return true;
        }

        // A reversed range such as "90:80" is refused. "80:80" is accepted as a range whose last
        // port is 80.
        if (!TryPort(parts[1], out int high) || high < low)
        {
            return false;
        }

        last = high;
        return true;
    }

    /// <summary>Reads one port, refusing a value outside one to 65535.</summary>
    /// <param name="text">The text.</param>
    /// <param name="port">The port.</param>
    /// <returns><see langword="true"/> when it is a port.</returns>
    private static bool TryPort(string text, out int port) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port)
        && port is >= MinPort and <= MaxPort;

    /// <summary>Spells the one or two ports a neutral rule carries as one destination-port string.</summary>
    /// <param name="first">The first port.</param>
    /// <param name="last">The last port, for a range.</param>
    /// <returns>The string Proxmox reads and shows.</returns>
    private static string PortsText(int first, int? last) => last is null
        ? first.ToString(CultureInfo.InvariantCulture)
        : $"{first.ToString(CultureInfo.InvariantCulture)}{ProxmoxFields.PortRangeSeparator}{last.Value.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>Reads a policy word, <see langword="null"/> for no policy.</summary>
    /// <param name="word">The word.</param>
    /// <returns>The policy, or <see langword="null"/> for one this code does not know.</returns>
    private static ProxmoxFirewallPolicy? PolicyOf(string? word) => word switch
    {
        ProxmoxFields.PolicyAccept => ProxmoxFirewallPolicy.Accept,
        ProxmoxFields.PolicyDrop => ProxmoxFirewallPolicy.Drop,
        ProxmoxFields.PolicyReject => ProxmoxFirewallPolicy.Reject,
        _ => null
    };

    /// <summary>Reads a direction word, <see langword="null"/> for one the neutral model does not carry.</summary>
    /// <param name="word">The word.</param>
    /// <returns>The direction, or <see langword="null"/> for one this code does not know.</returns>
    private static VirtualServerFirewallDirection? DirectionOf(string? word) => word switch
    {
        ProxmoxFields.RuleIn => VirtualServerFirewallDirection.In,
        ProxmoxFields.RuleOut => VirtualServerFirewallDirection.Out,
        _ => null
    };

    /// <summary>Reads an action word, <see langword="null"/> for one the neutral model does not carry.</summary>
    /// <param name="word">The word.</param>
    /// <returns>The action, or <see langword="null"/> for one this code does not know.</returns>
    private static VirtualServerFirewallAction? ActionOf(string? word) => word switch
    {
        ProxmoxFields.PolicyAccept => VirtualServerFirewallAction.Accept,
        ProxmoxFields.PolicyDrop => VirtualServerFirewallAction.Drop,
        _ => null
    };

    /// <summary>Reads a protocol word, <see langword="null"/> for one the neutral model does not carry.</summary>
    /// <param name="word">The word.</param>
    /// <returns>The protocol, or <see langword="null"/> for one this code does not know.</returns>
    private static VirtualServerFirewallProtocol? ProtocolOf(string? word) => string.IsNullOrEmpty(word)
        ? VirtualServerFirewallProtocol.Any
        : word switch
        {
            ProxmoxFields.ProtocolTcp => VirtualServerFirewallProtocol.Tcp,
            ProxmoxFields.ProtocolUdp => VirtualServerFirewallProtocol.Udp,
            ProxmoxFields.ProtocolIcmp => VirtualServerFirewallProtocol.Icmp,
            _ => null
        };

    /// <summary>Spells a direction as the word Proxmox writes.</summary>
    /// <param name="direction">The direction.</param>
    /// <returns>The word.</returns>
    /// <exception cref="InvalidOperationException">A value the closed set does not carry.</exception>
    private static string DirectionWord(VirtualServerFirewallDirection direction) => direction switch
    {
        VirtualServerFirewallDirection.In => ProxmoxFields.RuleIn,
        VirtualServerFirewallDirection.Out => ProxmoxFields.RuleOut,
        _ => throw new InvalidOperationException(UnknownValueMessage)
    };

    /// <summary>Spells an action as the word Proxmox writes.</summary>
    /// <param name="action">The action.</param>
    /// <returns>The word.</returns>
    /// <exception cref="InvalidOperationException">A value the closed set does not carry.</exception>
    private static string ActionWord(VirtualServerFirewallAction action) => action switch
    {
        VirtualServerFirewallAction.Accept => ProxmoxFields.PolicyAccept,
        VirtualServerFirewallAction.Drop => ProxmoxFields.PolicyDrop,
        _ => throw new InvalidOperationException(UnknownValueMessage)
    };

    /// <summary>Spells a protocol as the word Proxmox writes.</summary>
    /// <param name="protocol">The protocol.</param>
    /// <returns>The word.</returns>
    /// <exception cref="InvalidOperationException">A value the closed set does not carry.</exception>
    private static string ProtocolWord(VirtualServerFirewallProtocol protocol) => protocol switch
    {
        VirtualServerFirewallProtocol.Tcp => ProxmoxFields.ProtocolTcp,
        VirtualServerFirewallProtocol.Udp => ProxmoxFields.ProtocolUdp,
        VirtualServerFirewallProtocol.Icmp => ProxmoxFields.ProtocolIcmp,
        _ => throw new InvalidOperationException(UnknownValueMessage)
    };

    /// <summary>Spells one named value the call arguments carry.</summary>
    /// <param name="name">The name.</param>
    /// <param name="value">The value.</param>
    /// <returns>The pair.</returns>
    private static KeyValuePair<string, string> Pair(string name, string value) => new(name, value);
}
