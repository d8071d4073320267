using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>Turns the numbers a Proxmox VE cluster numbers its machines by into the text the host records of a machine.</summary>
internal static class ProxmoxVmIds
{
    /// <summary>The lowest number the plugin accepts for a machine.</summary>
    public const int Min = 100;

    /// <summary>The highest number the plugin accepts for a machine.</summary>
    public const int Max = 999999999;

    /// <summary>Reads a number the cluster numbers a machine by from the text a record keeps of one.</summary>
    /// <param name="text">The number the record keeps.</param>
    /// <param name="vmid">When this method returns, the number the text stands for.</param>
    /// <returns><see langword="true" /> when the text stands for a number in the allowed range, otherwise <see langword="false" />.</returns>
    public static bool TryParse(string text, out int vmid)
    {
        // NumberStyles.None turns away signs, spaces and separators, so "+100", " 100" and "1,000"
        // fail, as does text past int's range. "99" parses but fails Min.
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out vmid)
            && vmid >= Min
            && vmid <= Max;
    }

    /// <summary>Turns a machine's number into the text the host keeps of it.</summary>
    /// <param name="vmid">The machine's number as the cluster numbers it.</param>
    /// <returns>The text naming the machine.</returns>
    public static string Format(int vmid)
    {
        // Invariant culture keeps the digits free of the host's settings, so a number in range
        // reads back through TryParse unchanged: 100 gives "100".
        return vmid.ToString(CultureInfo.InvariantCulture);
    }
}
