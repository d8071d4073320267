using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>A rebuild stopped after the old machine began to go, so the service names a machine that is no longer named.</summary>
internal sealed class ProxmoxRebuildIncompleteException : Exception
{
    /// <summary>
    /// The old number and the service go into the text so the unnamed machine can be traced, while
    /// the inner exception keeps the step's own failure.
    /// </summary>
    private const string MessageFormat =
        "The rebuild of machine {0} for service {1} stopped after the delete of the old machine began.";

    /// <summary>Initializes a new instance of the <see cref="ProxmoxRebuildIncompleteException" /> class.</summary>
    /// <param name="vmid">The number of the machine the service named before the rebuild began.</param>
    /// <param name="serviceId">The service the rebuild is for.</param>
    /// <param name="inner">The exception that stopped the step after the delete began.</param>
    public ProxmoxRebuildIncompleteException(int vmid, int serviceId, Exception inner)
        : base(string.Format(CultureInfo.InvariantCulture, MessageFormat, vmid, serviceId), inner)
    {
    }
}
