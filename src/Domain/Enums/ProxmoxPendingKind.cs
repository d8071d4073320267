namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;

/// <summary>
/// Which track of pending work a machine is busy with; each track keeps its own note.
/// </summary>
internal enum ProxmoxPendingKind
{
    /// <summary>A restore.</summary>
    Restore = 1,

    /// <summary>A backup.</summary>
    Backup = 2,

    /// <summary>A backup that has already been settled.</summary>
    BackupSettled = 3,
}
