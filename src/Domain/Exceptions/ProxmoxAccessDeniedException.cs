namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>A call the plugin makes reaches Proxmox VE but the cluster does not accept the token naming it.</summary>
internal sealed class ProxmoxAccessDeniedException : Exception
{
    /// <summary>
    /// The text is fixed and takes no details of the call, so the token's value never enters the
    /// message.
    /// </summary>
    private const string FixedMessage = "Proxmox VE did not accept the token for this call.";

    /// <summary>Initializes a new instance of the <see cref="ProxmoxAccessDeniedException" /> class.</summary>
    public ProxmoxAccessDeniedException()
        : base(FixedMessage)
    {
    }
}
