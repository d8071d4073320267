namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using System.Globalization;

/// <summary>
/// How this extension names its marks in Hostpanel's shared memory. Every side has
/// to build a key by the same rule, which is why the rule lives in one place.
/// Pure: no IO, no framework behind this.
/// </summary>
internal static class ProxmoxMarkKeys
{
    /// <summary>The key that names the installation a mark is for.</summary>
    public const string Installation = "installation";

    /// <summary>The value a set mark carries.</summary>
    public const string SetValue = "1";

    /// <summary>What every key of a machine's marks begins with.</summary>
    private const string MachinePrefix = "machine:";

    /// <summary>The word of the suspended mark.</summary>
    private const string SuspendedWord = "suspended";

    /// <summary>
    /// The word of the pending-restart mark.
    /// </summary>
    private const string RestartWord = "restart";

    /// <summary>
    /// The word of the rebuilding mark.
    /// </summary>
    private const string RebuildWord = "rebuild";

    /// <summary>
    /// The word of pending restore work.
    /// </summary>
    private const string RestoreWord = "restore";

    /// <summary>
    /// The word of pending backup work.
    /// </summary>
    private const string BackupWord = "backup";

    /// <summary>
    /// The word of a settled backup.
    /// </summary>
    private const string BackupSettledWord = "backupsettled";

    /// <summary>The word of the restore-starting mark.</summary>
    private const string RestoreIntentWord = "restoring";

    /// <summary>
    /// The key a mark of this machine and the kind reads and writes under.
    /// </summary>
    /// <param name="serverId">The number of the server the machine is registered with.</param>
    /// <param name="vmid">The number Proxmox gave the machine.</param>
    /// <param name="mark">The mark to read or write.</param>
    /// <exception cref="InvalidOperationException">There is no such mark.</exception>
    public static string For(int serverId, int vmid, ProxmoxMark mark)
    {
        // Only the suspended and restart-pending marks have a word here. Rebuild and
        // restore-starting marks have their own methods. Any other value throws rather than
        // falling back to a word, so two marks can never share one key.
        var word = mark switch
        {
            ProxmoxMark.Suspended => SuspendedWord,
            ProxmoxMark.RestartPending => RestartWord,
            _ => throw new InvalidOperationException("The mark is a value this code does not handle."),
        };
        // The numbers are written in the invariant culture, so every side spells the key alike.
        // Server 3, machine 101 and the suspended mark give "machine:3:101:suspended".
        return Machine(serverId, vmid) + word;
    }

    /// <summary>The key the machine's rebuilding mark is written under.</summary>
    /// <param name="serverId">The number of the server the machine is registered with.</param>
    /// <param name="vmid">The number Proxmox gave the machine.</param>
    public static string ForRebuild(int serverId, int vmid) => Machine(serverId, vmid) + RebuildWord;

    /// <summary>The key the machine's restore-starting mark is written under.</summary>
    /// <param name="serverId">The number of the server the machine is registered with.</param>
    /// <param name="vmid">The number Proxmox gave the machine.</param>
    public static string ForRestoreIntent(int serverId, int vmid) =>
        Machine(serverId, vmid) + RestoreIntentWord;

    /// <summary>
    /// The key the machine's pending-work mark of this kind is written under.
    /// </summary>
    /// <param name="serverId">The number of the server the machine is registered with.</param>
    /// <param name="vmid">The number Proxmox gave the machine.</param>
    /// <param name="kind">The kind of work.</param>
    /// <exception cref="InvalidOperationException">There is no such kind of work.</exception>
    public static string ForPending(int serverId, int vmid, ProxmoxPendingKind kind)
    {
        // A kind with no word throws, as the marks do above, rather than reusing the key of
        // another kind.
        var word = kind switch
        {
            ProxmoxPendingKind.Restore => RestoreWord,
            ProxmoxPendingKind.Backup => BackupWord,
            ProxmoxPendingKind.BackupSettled => BackupSettledWord,
            _ => throw new InvalidOperationException("The kind of work is a value this code does not handle."),
        };
        // Server 3, machine 101 and settled backup work give "machine:3:101:backupsettled".
        return Machine(serverId, vmid) + word;
    }

    /// <summary>
    /// The part of every key that names the machine and the server it lives on.
    /// </summary>
    /// <param name="serverId">The number of the server the machine is registered with.</param>
    /// <param name="vmid">The number Proxmox gave the machine.</param>
    private static string Machine(int serverId, int vmid) =>
        MachinePrefix + serverId.ToString(CultureInfo.InvariantCulture) +
        ":" + vmid.ToString(CultureInfo.InvariantCulture) + ":";
}
