using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>A call the plugin makes could not reach Proxmox VE at all.</summary>
internal sealed class ProxmoxUnreachableException : Exception
{
    /// <summary>
    /// Only the call's name is kept, with no inner cause: "list" gives "Proxmox VE list could not
    /// reach the cluster.".
    /// </summary>
    private const string MessageFormat = "Proxmox VE {0} could not reach the cluster.";

    /// <summary>Initializes a new instance of the <see cref="ProxmoxUnreachableException" /> class.</summary>
    /// <param name="operation">The name of the call that could not be made.</param>
    public ProxmoxUnreachableException(string operation)
        : base(string.Format(CultureInfo.InvariantCulture, MessageFormat, operation))
    {
    }
}
