namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// One step of a timeseries, already reduced to bytes per second.
/// </summary>
/// <param name="Time">Unix time of the step's start, inclusive.</param>
/// <param name="BytesPerSecond">The averaged rate over the step, or null for a gap.</param>
internal sealed record ProxmoxTrafficSample(long Time, double? BytesPerSecond);
