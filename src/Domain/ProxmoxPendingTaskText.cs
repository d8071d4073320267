namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

using System.Linq;

/// <summary>Reads and writes a pending task as the text the product's configuration holds it as.</summary>
internal static class ProxmoxPendingTaskText
{
    /// <summary>Separates the three parts.</summary>
    private const char PartSeparator = '\n';

    /// <summary>How many parts a pending task has.</summary>
    private const int PartCount = 3;

    /// <summary>
    /// The node, the task id and the name, each on its own line.
    /// </summary>
    /// <remarks>
    /// A line break cannot appear in a node name, a task id or something an administrator
    /// chose in the panel, so splitting on one reads every part back intact.
    /// </remarks>
    public static string Write(ProxmoxPendingTask pending) =>
        string.Join(PartSeparator, pending.Task.Node, pending.Task.Upid, pending.Name);

    /// <summary>The task a product's configuration holds as text, or <c>null</c> when there is none.</summary>
    public static ProxmoxPendingTask? Read(string? text)
    {
        // Limiting the split to three keeps any further line breaks inside the name. A null text
        // gives null parts, and so returns null.
        var parts = text?.Split(PartSeparator, PartCount);
        // A missing or empty part, such as text with only two lines, gives null rather than a
        // half-read task. For example, "n\nid\nx" reads as node n, id id, name x.
        return parts is { Length: PartCount } && parts.All(part => !string.IsNullOrEmpty(part))
            ? new ProxmoxPendingTask(parts[2], new ProxmoxTask(parts[0], parts[1]))
            : null;
    }
}
