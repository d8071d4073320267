namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>Where a machine and its disk are created.</summary>
/// <param name="Storage">The cloned disk's storage.</param>
/// <param name="Pool">The resource pool the machine and its disk belong to.</param>
/// <param name="TargetNode">The node the machine runs on, when not the template's.</param>
/// <param name="Format">The cloned disk's format.</param>
internal sealed record ProxmoxPlacement(
    string? Storage,
    string? Pool,
    string? TargetNode,
    string? Format
)
{
    /// <summary>No settings — the machine is created where the template is.</summary>
    public static ProxmoxPlacement None { get; } = new(null, null, null, null);

    /// <summary>The node the machine is created on.</summary>
    /// <param name="templateNode">The template's node.</param>
    /// <returns>The node the machine is created on.</returns>
    public string NodeOf(string templateNode) => TargetNode ?? templateNode;

    /// <summary>Whether the machine is created on a node other than the template's.</summary>
    public bool MovesFrom(string templateNode) =>
        TargetNode is not null && !string.Equals(TargetNode, templateNode, System.StringComparison.Ordinal);
}
