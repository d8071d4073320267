namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>A machine is neither running nor stopped, so the plugin does not change it.</summary>
internal sealed class ProxmoxMachineStateException : Exception
{
    /// <summary>
    /// The text names no machine and no state, so the message alone cannot tell which machine it
    /// was.
    /// </summary>
    private const string FixedMessage = "A machine is neither running nor stopped, so the plugin does not change it.";

    /// <summary>Initializes a new instance of the <see cref="ProxmoxMachineStateException" /> class.</summary>
    public ProxmoxMachineStateException()
        : base(FixedMessage)
    {
    }
}
