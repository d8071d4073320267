namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>The limits a plan can place on a VM that the panel itself cannot express.</summary>
/// <remarks>
/// Whether a limit is set at all is this property's own type: a value that was never
/// configured is <c>null</c>, not a sentinel, so no caller can mistake it for a real limit.
/// </remarks>
internal sealed record ProxmoxPlanLimits(
    int? CpuLimit = null,
    int? CpuUnits = null,
    int? NetRateMBps = null,
    int? DiskMBps = null,
    int? DiskIops = null,
    int? TrafficGiB = null)
{
    /// <summary>The plan that sets nothing.</summary>
    public static ProxmoxPlanLimits None { get; } = new();

    /// <summary>The traffic allowance in binary bytes, which is how the client area reads it.</summary>
    public long? TrafficBytes => TrafficGiB is { } gib ? gib * ProxmoxSizes.BytesPerGiB : null;
}
