namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

using global::Hostpanel.Sdk.Plugins.VirtualServers;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Which rules Proxmox can be asked to hold: an optional address as one address or
/// a network behind a prefix, and an optional comment of up to 255 characters
/// without control characters. Pure.
/// </summary>
internal static class ProxmoxFirewallRuleCheck
{
    /// <summary>How many characters Proxmox lets a rule's comment have.</summary>
    public const int MaxCommentLength = 255;

    /// <summary>What separates an address from the prefix of its network.</summary>
    private const char PrefixSeparator = '/';

    /// <summary>How many dots an IPv4 address written out in full has.</summary>
    private const int Ipv4DotCount = 3;

    /// <summary>The longest prefix an IPv4 network carries.</summary>
    private const int MaxIpv4Prefix = 32;

    /// <summary>The longest prefix an IPv6 network carries.</summary>
    private const int MaxIpv6Prefix = 128;

    /// <summary>Whether every one of the rules could be wanted.</summary>
    public static bool AreValid(IEnumerable<VirtualServerFirewallRule> rules) =>
        rules.All(IsValid);

    /// <summary>Whether the rule could be wanted.</summary>
    public static bool IsValid(VirtualServerFirewallRule rule) =>
        (rule.Address is null || IsAddress(rule.Address)) &&
        (rule.Description is null || IsComment(rule.Description));

    /// <summary>An address of either family, alone or behind a prefix within its reach.</summary>
    private static bool IsAddress(string text)
    {
        var parts = text.Split(PrefixSeparator);
        if (parts.Length > 2 || !TryAddress(parts[0], out var family))
        {
            return false;
        }

        if (parts.Length == 1)
        {
            return true;
        }

        // IPv4 prefixes run from 0 to 32 and IPv6 ones from 0 to 128. NumberStyles.None refuses
        // signs and blanks, so no negative prefix passes.
        var prefixLimit = family == AddressFamily.InterNetwork ? MaxIpv4Prefix : MaxIpv6Prefix;
        return int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var prefix) && prefix <= prefixLimit;
    }

    /// <summary>The address written out, and the family it belongs to.</summary>
    private static bool TryAddress(string text, out AddressFamily family)
    {
        family = AddressFamily.Unspecified;
        // The parser also takes short and hexadecimal IPv4 forms such as "10.1". The switch keeps
        // only four dotted decimal parts, and it refuses IPv6 with a scope ("fe80::1%2") or
        // brackets, and any other family.
        if (text.Length == 0 || !IPAddress.TryParse(text, out var address))
        {
            return false;
        }

        family = address.AddressFamily;
        return family switch
        {
            AddressFamily.InterNetwork => text.Count(character => character == '.') == Ipv4DotCount &&
                text.All(character => char.IsAsciiDigit(character) || character == '.'),
            AddressFamily.InterNetworkV6 => text.All(character =>
                char.IsAsciiHexDigit(character) || character == '.' || character == ':'),
            _ => false,
        };
    }

    /// <summary>Whether the comment is short enough and free of what Proxmox refuses.</summary>
    private static bool IsComment(string text) =>
        text.Length <= MaxCommentLength && !text.Any(char.IsControl);
}
