namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>A call on the Proxmox VE interface ran past the time the plugin waits for.</summary>
internal sealed class ProxmoxTimeoutException : TimeoutException
{
    /// <summary>
    /// Because this derives from TimeoutException, a handler catching TimeoutException also catches
    /// it.
    /// </summary>
    private const string FixedMessage = "Proxmox VE did not finish in the time the plugin waits for.";

    /// <summary>Initializes a new instance of the <see cref="ProxmoxTimeoutException" /> class.</summary>
    public ProxmoxTimeoutException()
        : base(FixedMessage)
    {
    }
}
