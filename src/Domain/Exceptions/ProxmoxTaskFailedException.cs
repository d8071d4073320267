namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>A Proxmox VE task that the plugin was waiting on ended with anything but success.</summary>
internal sealed class ProxmoxTaskFailedException : Exception
{
    /// <summary>
    /// The text holds no task name or exit status and reads the same for every failed task.
    /// </summary>
    private const string FixedMessage = "A Proxmox VE task ended without success.";

    /// <summary>Initializes a new instance of the <see cref="ProxmoxTaskFailedException" /> class.</summary>
    public ProxmoxTaskFailedException()
        : base(FixedMessage)
    {
    }
}
