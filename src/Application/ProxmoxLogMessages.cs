namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
/// The message templates the plugin logs with.
/// </summary>
internal static class ProxmoxLogMessages
{
    /// <summary>Logged after the plugin created a server for a service; placeholders: the machine id, the service id.</summary>
    public const string Created =
        "Proxmox VE server {Vmid} created for service {ServiceId}.";

    /// <summary>Logged after the plugin rebuilt a server; placeholders: the machine id, the service id.</summary>
    public const string Rebuilt =
        "Proxmox VE server {Vmid} of service {ServiceId} rebuilt.";

    /// <summary>Logged after the plugin moved a server to another plan; placeholders: the machine id, the service id.</summary>
    public const string PlanChanged =
        "Proxmox VE server {Vmid} of service {ServiceId} moved to another plan.";

    /// <summary>Logged after the plugin changed a root password; placeholders: the machine id, the service id.</summary>
    public const string PasswordChanged =
        "Proxmox VE server {Vmid} of service {ServiceId} got a new root password.";

    /// <summary>Logged when the plugin deleted a machine for good; placeholders: the machine id, the service id.</summary>
    public const string Terminated =
        "Proxmox VE server {Vmid} of service {ServiceId} terminated.";

    /// <summary>Logged when a rebuild stopped after the delete began; placeholders: the machine id, the service id.</summary>
    public const string RebuildIncomplete =
        "Proxmox VE rebuild of machine {Vmid} for service {ServiceId} stopped after the delete began.";

    /// <summary>Logged when the plugin started a server; placeholders: the machine id, the service id.</summary>
    public const string Started =
        "Proxmox VE server {Vmid} of service {ServiceId} started.";

    /// <summary>Logged when the plugin stopped a server; placeholders: the machine id, the service id.</summary>
    public const string Stopped =
        "Proxmox VE server {Vmid} of service {ServiceId} stopped.";

    /// <summary>Logged when the plugin restarted a server; placeholders: the machine id, the service id.</summary>
    public const string Restarted =
        "Proxmox VE server {Vmid} of service {ServiceId} restarted.";

    /// <summary>Logged when the plugin suspended a service; placeholders: the machine id, the service id.</summary>
    public const string Suspended =
        "Proxmox VE server {Vmid} of service {ServiceId} suspended.";

    /// <summary>Logged when the plugin unsuspended a service; placeholders: the machine id, the service id.</summary>
    public const string Unsuspended =
        "Proxmox VE server {Vmid} of service {ServiceId} unsuspended.";

    /// <summary>Logged when the connection test fails; placeholders: the server id, the error type.</summary>
    public const string ConnectionTestFailed =
        "Proxmox VE connection test failed for server {ServerId} ({ErrorType}).";

    /// <summary>Logged when Proxmox VE rejects the token; placeholder: the server id.</summary>
    public const string TokenNotAccepted =
        "Proxmox VE did not accept the token of server {ServerId}.";

    /// <summary>Logged when the plugin took a snapshot; placeholders: the machine id, the service id.</summary>
    public const string SnapshotCreated =
        "Proxmox VE server {Vmid} of service {ServiceId} got a snapshot.";

    /// <summary>Logged when the plugin removed a snapshot; placeholders: the machine id, the service id.</summary>
    public const string SnapshotDeleted =
        "Proxmox VE server {Vmid} of service {ServiceId} lost a snapshot.";

    /// <summary>Logged when the plugin restored a server; placeholders: the machine id, the service id.</summary>
    public const string Restored =
        "Proxmox VE server {Vmid} of service {ServiceId} restored.";

    /// <summary>Logged when the plugin began a backup; placeholders: the machine id, the service id.</summary>
    public const string BackupStarted =
        "Proxmox VE server {Vmid} of service {ServiceId} got a backup started.";

    /// <summary>Logged when the plugin deleted a backup; placeholders: the machine id, the service id.</summary>
    public const string BackupDeleted =
        "Proxmox VE server {Vmid} of service {ServiceId} lost a backup.";

    /// <summary>Logged when the plugin saved firewall rules; placeholders: the machine id, the service id.</summary>
    public const string FirewallChanged =
        "Proxmox VE server {Vmid} of service {ServiceId} got new firewall rules.";
}
