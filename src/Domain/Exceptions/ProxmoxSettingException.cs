namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>A product's settings would restrict any machine Proxmox VE offers for the order.</summary>
internal sealed class ProxmoxSettingException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="ProxmoxSettingException" /> class.</summary>
    /// <param name="message">The reason no machine may match the order.</param>
    public ProxmoxSettingException(string message)
        : base(message)
    {
    }
}
