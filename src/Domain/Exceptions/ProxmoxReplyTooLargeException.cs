using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>An answer from Proxmox VE is larger than the plugin accepts.</summary>
internal sealed class ProxmoxReplyTooLargeException : Exception
{
    /// <summary>
    /// The ceiling goes into the text so the limit that was passed shows in the message: 1048576
    /// gives "...larger than the 1048576 bytes...".
    /// </summary>
    private const string MessageFormat = "A Proxmox VE answer is larger than the {0} bytes the plugin reads.";

    /// <summary>Initializes a new instance of the <see cref="ProxmoxReplyTooLargeException" /> class.</summary>
    /// <param name="limitBytes">The byte ceiling the answer passed.</param>
    public ProxmoxReplyTooLargeException(int limitBytes)
        : base(string.Format(CultureInfo.InvariantCulture, MessageFormat, limitBytes))
    {
    }
}
