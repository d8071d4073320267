using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// The disk a machine boots from, recoverable from its configuration alone: modern Proxmox
/// names the startup device in <c>boot</c>'s ordering, and the legacy <c>bootdisk</c> key
/// names it on its own.
/// </summary>
internal static class ProxmoxBootDisk
{
    private const string BootKey = "boot";
    private const string BootOrderPrefix = "order=";
    private const string LegacyBootKey = "bootdisk";
    private const string SizePrefix = "size=";
    private const string OpticalMarker = "media=cdrom";
    private const char MemberSeparator = ',';
    private const char DeviceSeparator = ';';
    private const string ScsiBus = "scsi";
    private const string VirtioBus = "virtio";
    private const string SataBus = "sata";
    private const string IdeBus = "ide";

    // The disk buses whose numbered devices can be boot disks; a device name of another
    // shape (usb0, net0) is not a candidate boot disk.
    private static readonly string[] DiskBuses = [ScsiBus, VirtioBus, SataBus, IdeBus];

    /// <summary>
    /// The startup disk described by a machine's configuration — its device name and its
    /// size in bytes — or <c>null</c> when the configuration names none. The boot
    /// ordering's devices are tried first, then the legacy key; optical drives and devices
    /// without a size are skipped.
    /// </summary>
    /// <param name="configuration">The machine's configuration, keyed by raw member name.</param>
    public static ProxmoxDisk? Find(IReadOnlyDictionary<string, string> configuration)
    {
        // The first candidate that passes every test wins, so boot-order devices always take
        // precedence over the legacy key.
        foreach (string candidate in BootCandidates(configuration))
        {
            // For boot "order=ide2;scsi0;net0", an ide2 entry containing "media=cdrom" is skipped
            // and scsi0 is taken if it has a size. The marker must equal a whole comma-separated
            // member, so a substring elsewhere does not count.
            if (IsDiskKey(candidate)
                && configuration.TryGetValue(candidate, out string? entry)
                && !entry.Split(MemberSeparator).Contains(OpticalMarker, StringComparer.Ordinal)
                && SizeOf(entry) is { } size)
            {
                return new ProxmoxDisk(candidate, size);
            }
        }

        return null;
    }

    // The startup device's possible names in order: the devices of the boot ordering,
    // then the legacy key.
    private static IEnumerable<string> BootCandidates(IReadOnlyDictionary<string, string> configuration)
    {
        if (configuration.TryGetValue(BootKey, out string? ordering))
        {
            // Only members starting with "order=" contribute devices. Other members of the boot
            // value are ignored.
            foreach (string member in ordering.Split(MemberSeparator))
            {
                if (member.StartsWith(BootOrderPrefix, StringComparison.Ordinal))
                {
                    foreach (string device in member[BootOrderPrefix.Length..].Split(DeviceSeparator))
                    {
                        yield return device;
                    }
                }
            }
        }

        if (configuration.TryGetValue(LegacyBootKey, out string? legacy))
        {
            yield return legacy;
        }
    }

    // A bus name followed by a number (scsi0, virtio0, sata0, ide0).
    private static bool IsDiskKey(string key)
    {
        foreach (string bus in DiskBuses)
        {
            // The length test rejects a bare "scsi", and the digit test rejects names like
            // "scsihw" whose remainder is not all digits.
            if (key.StartsWith(bus, StringComparison.Ordinal)
                && key.Length > bus.Length
                && key[bus.Length..].All(char.IsAsciiDigit))
            {
                return true;
            }
        }

        return false;
    }

    // The size member of a device's parameter string, in bytes.
    private static long? SizeOf(string entry)
    {
        foreach (string member in entry.Split(MemberSeparator))
        {
            if (member.StartsWith(SizePrefix, StringComparison.Ordinal))
            {
                // The first size member decides the result; later size members are never read.
                return ProxmoxSizes.ParseDiskSize(member[SizePrefix.Length..]);
            }
        }

        return null;
    }
}
