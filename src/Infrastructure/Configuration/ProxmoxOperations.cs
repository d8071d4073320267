namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Configuration;

/// <summary>
/// The ids the plugin calls its operations by.
/// </summary>
internal static class ProxmoxOperations
{
    /// <summary>Version.</summary>
    public const string GetVersion = "GetVersion";

    /// <summary>List.</summary>
    public const string ListMachines = "ListMachines";

    /// <summary>Config.</summary>
    public const string GetConfig = "GetConfig";

    /// <summary>Status.</summary>
    public const string GetStatus = "GetStatus";

    /// <summary>NextId.</summary>
    public const string NextId = "NextId";

    /// <summary>Clone.</summary>
    public const string Clone = "Clone";

    /// <summary>ChangeConfig.</summary>
    public const string ChangeConfig = "ChangeConfig";

    /// <summary>ResizeDisk.</summary>
    public const string ResizeDisk = "ResizeDisk";

    /// <summary>Start.</summary>
    public const string Start = "Start";

    /// <summary>Shutdown.</summary>
    public const string Shutdown = "Shutdown";

    /// <summary>Reboot.</summary>
    public const string Reboot = "Reboot";

    /// <summary>Delete.</summary>
    public const string Delete = "Delete";

    /// <summary>Task.</summary>
    public const string GetTask = "GetTask";

    /// <summary>Snapshots.</summary>
    public const string ListSnapshots = "ListSnapshots";

    /// <summary>SnapshotCreate.</summary>
    public const string CreateSnapshot = "CreateSnapshot";

    /// <summary>SnapshotDelete.</summary>
    public const string DeleteSnapshot = "DeleteSnapshot";

    /// <summary>SnapshotRollback.</summary>
    public const string RollbackSnapshot = "RollbackSnapshot";

    /// <summary>Backups.</summary>
    public const string ListBackups = "ListBackups";

    /// <summary>BackupStart.</summary>
    public const string StartBackup = "StartBackup";

    /// <summary>BackupDelete.</summary>
    public const string DeleteBackup = "DeleteBackup";

    /// <summary>BackupRestore.</summary>
    public const string RestoreBackup = "RestoreBackup";

    /// <summary>FirewallOptions.</summary>
    public const string GetFirewallOptions = "GetFirewallOptions";

    /// <summary>FirewallOpen.</summary>
    public const string OpenFirewall = "OpenFirewall";

    /// <summary>FirewallRules.</summary>
    public const string ListFirewallRules = "ListFirewallRules";

    /// <summary>FirewallRuleAdd.</summary>
    public const string AddFirewallRule = "AddFirewallRule";

    /// <summary>FirewallRuleDelete.</summary>
    public const string DeleteFirewallRule = "DeleteFirewallRule";

    /// <summary>Traffic.</summary>
    public const string GetTraffic = "GetTraffic";
}
