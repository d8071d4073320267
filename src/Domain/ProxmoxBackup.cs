namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// One archive in a node's backup storage, as its content listing reports it: the
/// volume identifier a removal is addressed with, the machine the archive was taken from
/// where one can be told, and the archive's notes, creation time and size.
/// </summary>
internal sealed record ProxmoxBackup
{
    /// <summary>
    /// The prefix of a QEMU backup archive's volume name, followed by the machine identifier.
    /// </summary>
    private const string VolumePrefix = "vzdump-qemu-";

    /// <summary>
    /// Create a backup from its listed shape.
    /// </summary>
    /// <param name="Volid">The volume identifier.</param>
    /// <param name="Vmid">The machine identifier the archive was taken from, when one can be told.</param>
    /// <param name="Notes">The backup notes as the listing reports them, when it reports any.</param>
    /// <param name="CreatedAt">The archive's creation time, when the listing reports one.</param>
    /// <param name="SizeBytes">The archive's size in bytes, when the listing reports one.</param>
    public ProxmoxBackup(
        string Volid,
        int? Vmid,
        string? Notes,
        DateTimeOffset? CreatedAt,
        long? SizeBytes)
    {
        this.Volid = Volid;
        this.Vmid = Vmid;
        this.Notes = Notes;
        this.CreatedAt = CreatedAt;
        this.SizeBytes = SizeBytes;
    }

    /// <summary>
    /// The volume identifier a removal is addressed with.
    /// </summary>
    public string Volid { get; init; }

    /// <summary>
    /// The machine the archive was taken from, when the volume identifier itself names one
    /// (<see cref="VmidOfVolume"/>).
    /// </summary>
    public int? Vmid { get; init; }

    /// <summary>
    /// The backup notes as the listing reports them, when it reports any.
    /// </summary>
    public string? Notes { get; init; }

    /// <summary>
    /// The archive's creation time from its listed <c>ctime</c>, when the listing reports one.
    /// </summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>
    /// The archive's size in bytes from its listed <c>size</c>, when the listing reports one.
    /// </summary>
    public long? SizeBytes { get; init; }

    /// <summary>
    /// The backed-up guest's identifier read out of a volume identifier, or <c>null</c> when
    /// the identifier is not one with that shape — a volume the service did not create still
    /// lists among a node's backups, so a shape it does not recognise is ordinary rather
    /// than malformed.
    /// </summary>
    /// <param name="volid">The volume identifier.</param>
    public static int? VmidOfVolume(string volid)
    {
        // The prefix is searched for anywhere, not just at the start, because a storage or
        // directory part may come before it. Only its first occurrence counts.
        int start = volid.IndexOf(VolumePrefix, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }

        int digits = start + VolumePrefix.Length;

        // The identifier is the run of digits after the prefix; the first non-digit — the
        // dash or dot that follows it — ends the run.
        ReadOnlySpan<char> remainder = volid.AsSpan(digits);
        // "vzdump-qemu-105-x.vma.zst" yields the run "105". If a non-digit or the end follows the
        // prefix directly, the run is empty and is left to TryParse.
        int boundary = remainder.IndexOfAnyExceptInRange('0', '9');
        ReadOnlySpan<char> digitRun = boundary < 0 ? remainder : remainder[..boundary];
        // Range and format rules for the number belong to ProxmoxVmIds.TryParse. Any rejection
        // there yields null, the same as a volume of unknown shape.
        return ProxmoxVmIds.TryParse(digitRun.ToString(), out int vmid) ? vmid : null;
    }

    /// <summary>
    /// Whether this archive was taken from the named machine.
    /// </summary>
    /// <param name="vmid">The machine to match.</param>
    public bool IsOf(int vmid)
    {
        // A backup whose Vmid is null never matches, because a lifted comparison with null is
        // false.
        return Vmid == vmid;
    }
}
