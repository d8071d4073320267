namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Configuration;

/// <summary>
/// The Proxmox API field names and fixed values this plugin reads and writes.
/// </summary>
internal static class ProxmoxFields
{
    /// <summary>
    /// The member of the response body that carries the payload — a single object or a
    /// list of objects.
    /// </summary>
    public const string Data = "data";

    /// <summary>
    /// The cluster-unique identifier of a virtual machine.
    /// </summary>
    public const string Vmid = "vmid";

    /// <summary>
    /// The cluster member that hosts a machine, as reported by the cluster inventory.
    /// </summary>
    public const string Node = "node";

    /// <summary>
    /// The machine name.
    /// </summary>
    public const string Name = "name";

    /// <summary>
    /// The run state of a cluster resource, such as <c>running</c> or <c>stopped</c>.
    /// </summary>
    public const string Status = "status";

    /// <summary>
    /// Whether a machine is a template; carried as <c>0</c>/<c>1</c> on the wire.
    /// </summary>
    public const string Template = "template";

    /// <summary>
    /// The machine's tag list, rendered as one semicolon-joined string.
    /// </summary>
    public const string Tags = "tags";

    /// <summary>
    /// Allocated CPU count on cluster-resource and guest status rows.
    /// </summary>
    public const string MaxCpu = "maxcpu";

    /// <summary>
    /// Allocated memory in bytes.
    /// </summary>
    public const string MaxMem = "maxmem";

    /// <summary>
    /// Provisioned disk size in bytes.
    /// </summary>
    public const string MaxDisk = "maxdisk";

    /// <summary>
    /// Memory in use in bytes.
    /// </summary>
    public const string Mem = "mem";

    /// <summary>
    /// The CPU usage fraction a guest reports.
    /// </summary>
    public const string Cpu = "cpu";

    /// <summary>
    /// The resource type on cluster-resource rows, such as <c>qemu</c>.
    /// </summary>
    public const string Type = "type";

    /// <summary>
    /// The version a server or guest reports.
    /// </summary>
    public const string Version = "version";

    /// <summary>
    /// Free-text machine notes.
    /// </summary>
    public const string Description = "description";

    /// <summary>
    /// The machine's configuration lock, present only while an operation holds it.
    /// </summary>
    public const string Lock = "lock";

    /// <summary>
    /// The allocated CPU core count in a machine's configuration.
    /// </summary>
    public const string Cores = "cores";

    /// <summary>
    /// The allocated memory, in MiB, in a machine's configuration.
    /// </summary>
    public const string Memory = "memory";

    /// <summary>
    /// How a finished task ended: <c>OK</c>, <c>WARNINGS: n</c> or an error string.
    /// </summary>
    public const string ExitStatus = "exitstatus";

    /// <summary>
    /// The value of <see cref="Type"/> on a cluster-resource row for a virtual machine.
    /// </summary>
    public const string TypeQemu = "qemu";

    /// <summary>
    /// The type word that names virtual machines.
    /// </summary>
    public const string TypeMachines = "vm";

    /// <summary>
    /// A running guest on the wire.
    /// </summary>
    public const string StatusRunning = "running";

    /// <summary>
    /// A stopped guest on the wire.
    /// </summary>
    public const string StatusStopped = "stopped";

    /// <summary>
    /// The task exit status of a run that succeeded.
    /// </summary>
    public const string ExitOk = "OK";

    /// <summary>
    /// The prefix of a task exit status of a run that finished with warnings —
    /// <c>WARNINGS: n</c>.
    /// </summary>
    public const string ExitWarningsPrefix = "WARNINGS";

    /// <summary>
    /// The identifier a clone is created under.
    /// </summary>
    public const string NewId = "newid";

    /// <summary>
    /// Whether a clone copies the source's disks as well as its configuration.
    /// </summary>
    public const string Full = "full";

    /// <summary>
    /// The storage the clone's disks land on — optional, so the request must never
    /// carry it empty.
    /// </summary>
    public const string Storage = "storage";

    /// <summary>
    /// The pool the clone joins — optional.
    /// </summary>
    public const string Pool = "pool";

    /// <summary>
    /// The node a clone is created on.
    /// </summary>
    public const string Target = "target";

    /// <summary>
    /// The disk format a clone names; the source format applies when it is omitted.
    /// </summary>
    public const string Format = "format";

    /// <summary>
    /// The Cloud-init user account name.
    /// </summary>
    public const string CloudInitUser = "ciuser";

    /// <summary>
    /// The Cloud-init account password.
    /// </summary>
    public const string CloudInitPassword = "cipassword";

    /// <summary>
    /// The Cloud-init account's authorized SSH keys, urlencoded one key per line.
    /// </summary>
    public const string SshKeys = "sshkeys";

    /// <summary>
    /// The disk device a request names.
    /// </summary>
    public const string Disk = "disk";

    /// <summary>
    /// A disk device's size member.
    /// </summary>
    public const string Size = "size";

    /// <summary>
    /// The timeout, in seconds, sent on a stop or shutdown.
    /// </summary>
    public const string Timeout = "timeout";

    /// <summary>
    /// Whether a shutdown stops the guest by force once its timeout passes.
    /// </summary>
    public const string ForceStop = "forceStop";

    /// <summary>
    /// The purge switch of a machine delete.
    /// </summary>
    public const string Purge = "purge";

    /// <summary>
    /// The delete switch that also removes disks the machine's configuration does not
    /// reference.
    /// </summary>
    public const string DestroyUnreferencedDisks = "destroy-unreferenced-disks";

    /// <summary>
    /// The wire value of a boolean flag that is switched on.
    /// </summary>
    public const string On = "1";

    /// <summary>
    /// The shutdown timeout passed on a graceful stop.
    /// </summary>
    public const string GuestTimeoutSeconds = "30";

    /// <summary>
    /// The gibibyte suffix that joins a <c>size</c> delta's sign to its magnitude.
    /// </summary>
    public const string GibUnit = "G";

    /// <summary>
    /// A true boolean as text.
    /// </summary>
    public const string True = "true";

    /// <summary>
    /// A false boolean as text.
    /// </summary>
    public const string False = "false";

    /// <summary>
    /// The pseudo-snapshot name of a machine's present configuration and state.
    /// </summary>
    public const string CurrentSnapshot = "current";

    /// <summary>
    /// A snapshot's creation time as a Unix timestamp.
    /// </summary>
    public const string SnapTime = "snaptime";

    /// <summary>
    /// The name of a snapshot.
    /// </summary>
    public const string SnapName = "snapname";

    /// <summary>
    /// A backup's mode on the backup route.
    /// </summary>
    public const string Mode = "mode";

    /// <summary>
    /// The <see cref="Mode"/> value that backs a guest up while it runs.
    /// </summary>
    public const string ModeSnapshot = "snapshot";

    /// <summary>
    /// A backup's compression algorithm on the backup route.
    /// </summary>
    public const string Compress = "compress";

    /// <summary>
    /// The <see cref="Compress"/> value used for backups.
    /// </summary>
    public const string CompressZstd = "zstd";

    /// <summary>
    /// A backup's notes template on the backup route: the notes stamped on the backup.
    /// </summary>
    public const string NotesTemplate = "notes-template";

    /// <summary>
    /// A backup's notes as they read back.
    /// </summary>
    public const string Notes = "notes";

    /// <summary>
    /// The storage content type a backup volume is listed under.
    /// </summary>
    public const string Content = "content";

    /// <summary>
    /// The <see cref="Content"/> value backup volumes are filtered to.
    /// </summary>
    public const string ContentBackup = "backup";

    /// <summary>
    /// The identifier of a backup volume.
    /// </summary>
    public const string Volid = "volid";

    /// <summary>
    /// A backup volume's creation time as a Unix timestamp.
    /// </summary>
    public const string CreationTime = "ctime";

    /// <summary>
    /// A backup volume's size in bytes.
    /// </summary>
    public const string VolumeSize = "size";

    /// <summary>
    /// The backup archive a restore reads from.
    /// </summary>
    public const string Archive = "archive";

    /// <summary>
    /// The force switch of a request.
    /// </summary>
    public const string Force = "force";

    /// <summary>
    /// A firewall option's or rule's on/off flag.
    /// </summary>
    public const string Enable = "enable";

    /// <summary>
    /// The firewall's default policy for inbound traffic.
    /// </summary>
    public const string PolicyIn = "policy_in";

    /// <summary>
    /// The firewall's default policy for outbound traffic.
    /// </summary>
    public const string PolicyOut = "policy_out";

    /// <summary>
    /// A default policy that passes unmatched traffic.
    /// </summary>
    public const string PolicyAccept = "ACCEPT";

    /// <summary>
    /// A default policy that discards unmatched traffic without a response.
    /// </summary>
    public const string PolicyDrop = "DROP";

    /// <summary>
    /// A default policy that refuses unmatched traffic with an error response.
    /// </summary>
    public const string PolicyReject = "REJECT";

    /// <summary>
    /// A firewall rule's zero-based position within the rule list.
    /// </summary>
    public const string Position = "pos";

    /// <summary>
    /// A rule's inbound direction.
    /// </summary>
    public const string RuleIn = "in";

    /// <summary>
    /// A rule's outbound direction.
    /// </summary>
    public const string RuleOut = "out";

    /// <summary>
    /// A rule's verdict.
    /// </summary>
    public const string RuleAction = "action";

    /// <summary>
    /// A rule's transport protocol.
    /// </summary>
    public const string RuleProtocol = "proto";

    /// <summary>
    /// The TCP protocol word.
    /// </summary>
    public const string ProtocolTcp = "tcp";

    /// <summary>
    /// The UDP protocol word.
    /// </summary>
    public const string ProtocolUdp = "udp";

    /// <summary>
    /// The ICMP protocol word — the one protocol whose traffic carries no port, so a rule
    /// naming it never names one.
    /// </summary>
    public const string ProtocolIcmp = "icmp";

    /// <summary>
    /// A rule's matched destination port: a single port or an inclusive range, the two
    /// joined by <see cref="PortRangeSeparator"/>.
    /// </summary>
    public const string DestinationPort = "dport";

    /// <summary>
    /// A rule's matched source address.
    /// </summary>
    public const string Source = "source";

    /// <summary>
    /// A rule's matched destination address.
    /// </summary>
    public const string Destination = "dest";

    /// <summary>
    /// A rule's comment.
    /// </summary>
    public const string Comment = "comment";

    /// <summary>
    /// A rule's or policy's log level.
    /// </summary>
    public const string RuleLog = "log";

    /// <summary>
    /// The log level that logs nothing.
    /// </summary>
    public const string LogNone = "nolog";

    /// <summary>
    /// The separator between the two ends of a port range in <see cref="DestinationPort"/>.
    /// </summary>
    public const char PortRangeSeparator = ':';

    /// <summary>
    /// A machine's first network device.
    /// </summary>
    public const string Net0 = "net0";

    /// <summary>
    /// The CPU allowance as a fractional vCPU count.
    /// </summary>
    public const string CpuLimit = "cpulimit";

    /// <summary>
    /// The machine's CPU scheduler weight.
    /// </summary>
    public const string CpuUnits = "cpuunits";

    /// <summary>
    /// The first interface's Cloud-init configuration — addresses and gateway.
    /// </summary>
    public const string IpConfig0 = "ipconfig0";

    /// <summary>
    /// The nameserver Cloud-init configures.
    /// </summary>
    public const string Nameserver = "nameserver";

    /// <summary>
    /// The search domain Cloud-init configures.
    /// </summary>
    public const string SearchDomain = "searchdomain";

    /// <summary>
    /// A sample's timestamp as a Unix time.
    /// </summary>
    public const string SampleTime = "time";

    /// <summary>
    /// The inbound network-traffic value in a history row.
    /// </summary>
    public const string NetIn = "netin";

    /// <summary>
    /// The outbound network-traffic value in a history row.
    /// </summary>
    public const string NetOut = "netout";

    /// <summary>
    /// A history request's timeframe selector — hour, day, week, month or year.
    /// </summary>
    public const string Timeframe = "timeframe";

    /// <summary>
    /// A history request's consolidation function.
    /// </summary>
    public const string ConsolidationFunction = "cf";

    /// <summary>
    /// The month timeframe.
    /// </summary>
    public const string TimeframeMonth = "month";

    /// <summary>
    /// The <see cref="ConsolidationFunction"/> that averages each data window.
    /// </summary>
    public const string Average = "AVERAGE";

    /// <summary>
    /// The firewall-rule members Proxmox reports but the service never writes or compares.
    /// </summary>
    public static readonly string[] RuleExtraMatches =
    [
        "sport", // Source port the rule matches; the port axis used here is dport alone.
        "macro", // The Proxmox macro a rule can be generated from.
        "iface", // The interface a rule is scoped to.
        "icmp-type" // The ICMP type a rule matches.
    ];
}
