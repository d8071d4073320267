/*
 * Copies a plan's disk caps onto a disk option string, each single limit value setting both the
 * read and the write key. The limits are applied one after another through ProxmoxSpecText.Set,
 * and any cap left null keeps the spec's existing keys.
 */
using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>Stamps a plan's per-disk bandwidth and IOPS caps onto a disk's option string.</summary>
internal static class ProxmoxDiskLimits
{
    private const string MbpsRead = "mbps_rd";
    private const string MbpsWrite = "mbps_wr";
    private const string IopsRead = "iops_rd";
    private const string IopsWrite = "iops_wr";

    public static string With(string spec, ProxmoxPlanLimits limits)
    {
        string result = spec;

        // With DiskMBps = 100 and DiskIops null, only mbps_rd and mbps_wr are set to "100".
        if (limits.DiskMBps is { } mbps)
        {
            result = ProxmoxSpecText.Set(result, MbpsRead, Text(mbps));
            result = ProxmoxSpecText.Set(result, MbpsWrite, Text(mbps));
        }

        if (limits.DiskIops is { } iops)
        {
            result = ProxmoxSpecText.Set(result, IopsRead, Text(iops));
            result = ProxmoxSpecText.Set(result, IopsWrite, Text(iops));
        }

        return result;
    }

    /// <summary>
    /// Invariant culture keeps the digits free of locale-specific formatting.
    /// </summary>
    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);
}
