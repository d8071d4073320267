using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>A call on the Proxmox VE interface failed in a way no more specific exception names.</summary>
internal sealed class ProxmoxApiException : Exception
{
    /// <summary>
    /// Invariant culture keeps the status readable the same way on any host: "start", 500 and
    /// "busy" give "Proxmox VE start failed with HTTP 500: busy.".
    /// </summary>
    private const string MessageFormat = "Proxmox VE {0} failed with HTTP {1}: {2}.";

    /// <summary>Initializes a new instance of the <see cref="ProxmoxApiException" /> class.</summary>
    /// <param name="operation">The name of the call that failed.</param>
    /// <param name="httpStatus">The HTTP status the answer carried.</param>
    /// <param name="problem">The reason the answer carried.</param>
    public ProxmoxApiException(string operation, int httpStatus, string problem)
        : base(string.Format(CultureInfo.InvariantCulture, MessageFormat, operation, httpStatus, problem))
    {
    }
}
