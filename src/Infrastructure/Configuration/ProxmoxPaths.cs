namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Configuration;

using System.Globalization;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
/// The request paths of each endpoint. Every path is relative to the management API's
/// root, which the endpoint resolves them under. Node and machine components are
/// URI-escaped: a node name is a dynamic directory component and arbitrary text otherwise.
/// </summary>
internal static class ProxmoxPaths
{
    /// <summary>
    /// The version probe's path.
    /// </summary>
    public const string Version = "version";

    /// <summary>
    /// The cluster inventory's path.
    /// </summary>
    public const string ClusterResources = "cluster/resources";

    /// <summary>
    /// The identifier-reservation path.
    /// </summary>
    public const string NextId = "cluster/nextid";

    /// <summary>
    /// The fragment that introduces a node name: every node-scoped path reads
    /// <c>nodes/{node}/…</c> beneath the management API's root.
    /// </summary>
    private const string NodesSegment = "nodes/";

    /// <summary>
    /// The fragment between a node name and a machine identifier — the per-node route of
    /// every machine operation.
    /// </summary>
    private const string MachinesSegment = "/qemu/";

    /// <summary>
    /// The fragment between a node name and a task identifier — the per-node task route.
    /// </summary>
    private const string TasksSegment = "/tasks/";

    /// <summary>
    /// The suffix that reads a machine's configuration or writes it.
    /// </summary>
    private const string ConfigSuffix = "/config";

    /// <summary>
    /// The suffix that reads a machine's current run state.
    /// </summary>
    private const string StatusSuffix = "/status/current";

    /// <summary>
    /// The suffix that clones a machine.
    /// </summary>
    private const string CloneSuffix = "/clone";

    /// <summary>
    /// The suffix that resizes a disk.
    /// </summary>
    private const string ResizeSuffix = "/resize";

    /// <summary>
    /// The suffix that starts a machine.
    /// </summary>
    private const string StartSuffix = "/status/start";

    /// <summary>
    /// The suffix that stops a machine gracefully.
    /// </summary>
    private const string ShutdownSuffix = "/status/shutdown";

    /// <summary>
    /// The suffix that restarts a machine.
    /// </summary>
    private const string RebootSuffix = "/status/reboot";

    /// <summary>
    /// The suffix that checks a task's outcome, appended after the task identifier.
    /// </summary>
    private const string TaskStatusSuffix = "/status";

    /// <summary>
    /// The fragment that introduces a machine's snapshot collection.
    /// </summary>
    private const string SnapshotSegment = "/snapshot";

    /// <summary>
    /// The suffix that rolls a machine back to one of its snapshots.
    /// </summary>
    private const string RollbackSuffix = "/rollback";

    /// <summary>
    /// The suffix that reads a machine's recorded measurements.
    /// </summary>
    private const string HistorySuffix = "/rrddata";

    /// <summary>
    /// The route every backup is created through.
    /// </summary>
    private const string VzDumpSuffix = "/vzdump";

    /// <summary>
    /// The fragment that introduces a storage — the per-node route every backup volume
    /// read and removal uses.
    /// </summary>
    private const string StorageSegment = "/storage/";

    /// <summary>
    /// The content collection's own fragment, between a storage name and a volume.
    /// </summary>
    private const string ContentSegment = "/content";

    /// <summary>
    /// The fragment a machine-and-template listing of a node hangs from.
    /// </summary>
    private const string NodeMachinesSegment = "/qemu";

    /// <summary>
    /// The firewall collection's fragment beneath a machine — the service's firewall is
    /// per guest.
    /// </summary>
    private const string FirewallSegment = "/firewall";

    /// <summary>
    /// The fragment of a machine's firewall that reads and writes its options — where both
    /// the default policies and the enable switch live.
    /// </summary>
    private const string OptionsSuffix = "/options";

    /// <summary>
    /// The fragment of a machine's firewall that reads, creates and removes rules.
    /// </summary>
    private const string RulesSuffix = "/rules";

    /// <summary>
    /// The separator between a path's segments.
    /// </summary>
    private const char MemberSeparator = '/';

    /// <summary>
    /// The configuration path of a machine.
    /// </summary>
    public static string Config(string node, int vmid)
    {
        // Every machine-scoped path is built through Machine, so node escaping and identifier
        // formatting live in one place.
        return Machine(node, vmid) + ConfigSuffix;
    }

    /// <summary>
    /// The status path of a machine.
    /// </summary>
    public static string Status(string node, int vmid)
    {
        return Machine(node, vmid) + StatusSuffix;
    }

    /// <summary>
    /// The history path of a machine — the route its recorded measurements are read from.
    /// </summary>
    public static string History(string node, int vmid)
    {
        return Machine(node, vmid) + HistorySuffix;
    }

    /// <summary>
    /// The clone path of a machine.
    /// </summary>
    public static string Clone(string node, int vmid)
    {
        return Machine(node, vmid) + CloneSuffix;
    }

    /// <summary>
    /// The resize path of a machine.
    /// </summary>
    public static string Resize(string node, int vmid)
    {
        return Machine(node, vmid) + ResizeSuffix;
    }

    /// <summary>
    /// The start path of a machine.
    /// </summary>
    public static string Start(string node, int vmid)
    {
        return Machine(node, vmid) + StartSuffix;
    }

    /// <summary>
    /// The graceful-stop path of a machine.
    /// </summary>
    public static string Shutdown(string node, int vmid)
    {
        return Machine(node, vmid) + ShutdownSuffix;
    }

    /// <summary>
    /// The restart path of a machine.
    /// </summary>
    public static string Reboot(string node, int vmid)
    {
        return Machine(node, vmid) + RebootSuffix;
    }

    /// <summary>
    /// A machine's path on its node — the per-node route every machine operation uses,
    /// with the node name escaped and the identifier held to the Proxmox rule.
    /// </summary>
    public static string Machine(string node, int vmid)
    {
        // The node is escaped as a single segment, so "pve 1" becomes "pve%201", and a '/' in a
        // node name becomes %2F instead of adding a directory level.
        return NodesSegment + Uri.EscapeDataString(node) + MachinesSegment + ProxmoxVmIds.Format(vmid);
    }

    /// <summary>
    /// The path that checks a task's outcome.
    /// </summary>
    public static string TaskStatus(ProxmoxTask task)
    {
        // The task identifier is escaped as one segment, so any ':' or '/' it holds is
        // percent-encoded rather than read as URI structure.
        return NodesSegment + Uri.EscapeDataString(task.Node) + TasksSegment + Uri.EscapeDataString(task.Upid) + TaskStatusSuffix;
    }

    /// <summary>
    /// The collection path of a machine's snapshots — where one is created and the
    /// collection read back.
    /// </summary>
    public static string Snapshots(string node, int vmid)
    {
        return Machine(node, vmid) + SnapshotSegment;
    }

    /// <summary>
    /// One snapshot's path, with its name escaped.
    /// </summary>
    public static string Snapshot(string node, int vmid, string name)
    {
        // Snapshots ends without a slash, so MemberSeparator supplies the one boundary. The name
        // is escaped so it cannot reach the rollback suffix or add segments.
        return Snapshots(node, vmid) + MemberSeparator + Uri.EscapeDataString(name);
    }

    /// <summary>
    /// The rollback path of one snapshot.
    /// </summary>
    public static string Rollback(string node, int vmid, string name)
    {
        return Snapshot(node, vmid, name) + RollbackSuffix;
    }

    /// <summary>
    /// The backup route of a node — the single route every Proxmox backup is created
    /// through, named by its node.
    /// </summary>
    public static string VzDump(string node)
    {
        // This path names no machine, so which guest is backed up has to travel elsewhere in the
        // request.
        return NodesSegment + Uri.EscapeDataString(node) + VzDumpSuffix;
    }

    /// <summary>
    /// The content collection of a storage on a node — where backup volumes are listed and
    /// removed.
    /// </summary>
    public static string StorageContent(string node, string storage)
    {
        // The storage name is escaped like the node, keeping each one a single path segment.
        return NodesSegment + Uri.EscapeDataString(node) + StorageSegment + Uri.EscapeDataString(storage) + ContentSegment;
    }

    /// <summary>
    /// One backup volume's path, addressed by its volume identifier — the form the
    /// removal takes.
    /// </summary>
    public static string StorageVolume(string node, string storage, string volid)
    {
        // The volume identifier is escaped whole. "store:backup/file" becomes
        // "store%3Abackup%2Ffile" and stays one segment below the content collection.
        return StorageContent(node, storage) + MemberSeparator + Uri.EscapeDataString(volid);
    }

    /// <summary>
    /// The machines-and-templates listing path of a node.
    /// </summary>
    public static string NodeMachines(string node)
    {
        // This has no trailing slash, unlike MachinesSegment, so it names the listing itself
        // rather than a member of it.
        return NodesSegment + Uri.EscapeDataString(node) + NodeMachinesSegment;
    }

    /// <summary>
    /// The firewall-options path of a machine — reading or writing its two default policies
    /// and its enable switch.
    /// </summary>
    public static string FirewallOptions(string node, int vmid)
    {
        // The firewall is addressed beneath the machine, so its options and rules are per guest,
        // never per node or cluster.
        return Machine(node, vmid) + FirewallSegment + OptionsSuffix;
    }

    /// <summary>
    /// The rule-list path of a machine's firewall — reading the list and creating a rule.
    /// </summary>
    public static string FirewallRules(string node, int vmid)
    {
        return Machine(node, vmid) + FirewallSegment + RulesSuffix;
    }

    /// <summary>
    /// One rule's path, addressed by its position.
    /// </summary>
    public static string FirewallRule(string node, int vmid, int position)
    {
        // The position is formatted with the invariant culture, so it is always plain ASCII digits
        // whatever the server's locale.
        return FirewallRules(node, vmid) + MemberSeparator + position.ToString(CultureInfo.InvariantCulture);
    }
}
