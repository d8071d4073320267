namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

using System.Globalization;

/// <summary>
/// How a machine says that it is an installation's own, by its tags and by its
/// description. Pure: no IO, no framework behind this.
/// </summary>
internal static class ProxmoxMarkers
{
    /// <summary>What every tag Hostpanel puts on a machine begins with.</summary>
    private const string ManagedTagPrefix = "hostpanel-";

    /// <summary>What every description Hostpanel writes begins with.</summary>
    private const string DescriptionPrefix = "Managed by Hostpanel installation ";

    /// <summary>What an installation's number is followed by, and the service.</summary>
    private const string ServiceInfix = ", service ";

    /// <summary>What separates the lines of a description.</summary>
    private const char LineSeparator = '\n';

    /// <summary>
    /// The tag the machines of one installation carry.
    /// </summary>
    /// <param name="installation">The installation's number.</param>
    public static string ManagedTag(string installation) => ManagedTagPrefix + installation;

    /// <summary>
    /// Whether the machine's tags say it is an installation's own.
    /// </summary>
    /// <param name="tags">The machine's tags.</param>
    /// <param name="installation">The installation's number.</param>
    public static bool IsManaged(string? tags, string installation) =>
        ProxmoxTags.Contains(tags, ManagedTag(installation));

    /// <summary>
    /// The description the machine of one customer's service carries.
    /// </summary>
    /// <param name="installation">The installation's number.</param>
    /// <param name="serviceId">The service's number.</param>
    public static string Description(string installation, int serviceId) =>
        DescriptionPrefix + installation + ServiceInfix +
        serviceId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether the first non-blank line of the machine's description names the service
    /// of the installation.
    /// </summary>
    /// <param name="description">The machine's description.</param>
    /// <param name="installation">The installation's number.</param>
    /// <param name="serviceId">The service's number.</param>
    public static bool IsOwnedBy(string? description, string installation, int serviceId) =>
        string.Equals(
            (description ?? string.Empty).Split(LineSeparator)
                .Select(line => line.Trim())
                .FirstOrDefault(line => line.Length > 0),
            Description(installation, serviceId),
            StringComparison.Ordinal);
}
