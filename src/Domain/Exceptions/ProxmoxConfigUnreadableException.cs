namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>A machine's definition does not name the size or the drive the host needs of a machine it sells.</summary>
internal sealed class ProxmoxConfigUnreadableException : Exception
{
    /// <summary>The wording a machine's definition with no drive among those it names puts into a message.</summary>
    public const string NoBootDisk = "The machine's configuration names no readable boot disk.";

    /// <summary>The wording a machine's definition that states no size puts into a message.</summary>
    public const string NoSize = "The machine's configuration states no processors or memory.";

    /// <summary>Initializes a new instance of the <see cref="ProxmoxConfigUnreadableException" /> class.</summary>
    /// <param name="problem">The reason the definition could not be read.</param>
    public ProxmoxConfigUnreadableException(string problem)
        : base(problem)
    {
    }
}
