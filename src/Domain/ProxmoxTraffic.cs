namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// Integrates the per-second rates Proxmox samples into the byte total of the sampled window.
/// </summary>
internal static class ProxmoxTraffic
{
    /// <summary>
    /// Reduces a timeseries to the bytes transferred across its window.
    /// </summary>
    /// <remarks>
    /// A gap contributes nothing rather than being filled from a neighbouring rate, because the
    /// panel must not report traffic that was never measured.
    /// </remarks>
    /// <returns>Null when no adjacent pair carries a usable rate, which is "not measured" and not "0".</returns>
    public static long? TotalBytes(IReadOnlyList<ProxmoxTrafficSample> samples)
    {
        var ordered = samples.OrderBy(sample => sample.Time).ToList();
        var total = 0D;
        var measured = false;

        for (var index = 1; index < ordered.Count; index++)
        {
            // Equal timestamps give zero seconds and add nothing. A null or negative rate is
            // skipped too.
            var seconds = ordered[index].Time - ordered[index - 1].Time;
            if (seconds <= 0)
            {
                continue;
            }

            if (ordered[index - 1].BytesPerSecond is not { } rate || rate < 0)
            {
                continue;
            }

            // Each interval uses the rate of the sample that starts it. Example: samples at 0 and 60
            // with the first at 100 bytes/s add 6000.
            total += rate * seconds;
            measured = true;
        }

        if (!measured)
        {
            return null;
        }

        // The total is clamped before the cast because a double above long's range does not
        // convert to a meaningful long.
        return total >= long.MaxValue ? long.MaxValue : (long)Math.Round(total);
    }
}
