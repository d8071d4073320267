namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

using global::Hostpanel.Sdk.Plugins.VirtualServers;
using System.Linq;

/// <summary>
/// The edits that turn a guest's firewall rules into the rules that are wanted: every
/// readable existing rule deleted, from the highest position down so that the removals
/// land where they are meant to, and the wanted rules added. Pure.
/// </summary>
internal sealed record ProxmoxFirewallPlan(
    IReadOnlyList<int> Delete,
    IReadOnlyList<VirtualServerFirewallRule> Add)
{
    /// <summary>Whether the plan changes nothing.</summary>
    public bool IsEmpty => Delete.Count == 0 && Add.Count == 0;

    /// <summary>
    /// The edits that get the rules in place from where they are: the same rules, in
    /// that order. When the rules already match, nothing is changed.
    /// </summary>
    public static ProxmoxFirewallPlan Between(
        IReadOnlyList<ProxmoxFirewallEntry> current,
        IReadOnlyList<VirtualServerFirewallRule> wanted)
    {
        // Both sides are normalized, so a rule that differs only by surrounding blanks or an empty
        // comment does not force a rewrite.
        var target = wanted.Select(Normalize).ToList();
        // Entries whose rule could not be read are neither compared nor deleted. They stay on the
        // guest as they are.
        var existing = current.Where(entry => entry.Rule is not null).ToList();

        if (existing.Select(entry => entry.Rule).OfType<VirtualServerFirewallRule>()
                .Select(Normalize).SequenceEqual(target))
        {
            return new ProxmoxFirewallPlan([], []);
        }

        // Positions go highest first, because each removal shifts only the rules after it. The
        // positions still to be deleted then stay where they were.
        var delete = existing.Select(entry => entry.Position).OrderByDescending(position => position).ToList();
        return new ProxmoxFirewallPlan(delete, target);
    }

    /// <summary>Trims the rule's address and description, blank ones becoming nothing.</summary>
    public static VirtualServerFirewallRule Normalize(VirtualServerFirewallRule rule) =>
        rule with { Address = Trimmed(rule.Address), Description = Trimmed(rule.Description) };

    /// <summary>The text as it is wanted, or nothing when there is no text at all.</summary>
    private static string? Trimmed(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
