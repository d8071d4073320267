/*
 * Maps each operation of the IProxmoxApi contract onto one HTTP call against a single server's API
 * and turns the parsed reply into domain records. Every public method builds a ProxmoxCall from an
 * HTTP method, an operation name, a path from ProxmoxPaths and name/value arguments, then hands it
 * to the private SendAsync. SendAsync builds the address and authorization through the shared
 * endpoint, sends the call through PluginHttp with header and body time limits and a 4 MiB reply
 * cap, and parses the JSON through ProxmoxReplyReader. Each public method then reads the reply's
 * Object, Items or Value, and a missing required piece becomes a ProxmoxApiException naming the
 * operation, the HTTP status and the problem. Calls that start server-side jobs return a
 * ProxmoxTask built from the node and the returned task id, and GetTaskStateAsync later polls that
 * task.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Dtos;
using System.Net;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure;

/// <summary>
/// Talks to one server's API through the configured endpoint and returns the parsed answer,
/// throwing <see cref="ProxmoxApiException"/> on a transport, status or shape fault. The call
/// itself runs through <c>PluginHttp.SendAsync</c>, and the endpoint authorizes each request.
/// </summary>
internal sealed class ProxmoxApiClient(HttpClient http, ProxmoxEndpoint endpoint, PluginHttp pluginHttp) : IProxmoxApi
{
    /// <summary>How long the server may take to answer headers.</summary>
    internal static readonly TimeSpan HeadersTimeout = TimeSpan.FromSeconds(60);

    /// <summary>How long reading the answer may run.</summary>
    internal static readonly TimeSpan BodyTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The largest answer the client will buffer.</summary>
    internal const int MaxReplyBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Sent as the Accept header on every request, asking for a JSON reply that ProxmoxReplyReader
    /// can parse.
    /// </summary>
    private const string JsonMediaType = "application/json";

    /// <summary>The largest plausible Unix second — 9999-12-31; a timestamp above it is treated as unset.</summary>
    private const long MaxEpochSeconds = 253402300799;

    /// <inheritdoc />
    public async Task<string> GetVersionAsync(CancellationToken ct)
    {
        // The version text is required, so a reply with no object or no version field is reported
        // as malformed with the NoVersion problem instead of returning null.
        var reply = await SendAsync(Get(ProxmoxOperations.GetVersion, ProxmoxPaths.Version), ct);
        return reply.Object?.Text(ProxmoxFields.Version)
            ?? throw Malformed(ProxmoxOperations.GetVersion, reply.Status, ProxmoxProblems.NoVersion);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProxmoxVm>> ListMachinesAsync(CancellationToken ct)
    {
        // Asks the cluster resource listing for machine entries only, passing the type filter as
        // an argument of the GET call.
        var reply = await SendAsync(Get(ProxmoxOperations.ListMachines, ProxmoxPaths.ClusterResources,
            Pair(ProxmoxFields.Type, ProxmoxFields.TypeMachines)), ct);
        // The type filter runs before conversion, so only entries of the TypeQemu type must carry
        // an id and a node. A single such entry missing either one fails the whole listing through
        // ToMachine.
        return reply.Items
            .Where(IsQemu)
            .Select(item => ToMachine(item, reply.Status))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<ProxmoxVmConfig> GetConfigAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get(ProxmoxOperations.GetConfig, ProxmoxPaths.Config(node, vmid)), ct);
        // A reply with no object at all is malformed, but single fields may still be absent and
        // come through as null.
        var answer = reply.Object ?? throw Malformed(ProxmoxOperations.GetConfig, reply.Status, ProxmoxProblems.NoConfiguration);
        // Searches all configuration fields for the boot disk, and that disk's key is then used to
        // read its own setting text. The setting text stays null when no disk is found.
        var disk = ProxmoxBootDisk.Find(answer.Fields);
        // The locked flag is true for any non-empty lock text, so a missing or empty field means
        // unlocked.
        return new ProxmoxVmConfig(answer.Text(ProxmoxFields.Description), !string.IsNullOrEmpty(answer.Text(ProxmoxFields.Lock)),
            answer.Text(ProxmoxFields.Tags), answer.Integer(ProxmoxFields.Cores), answer.Integer(ProxmoxFields.Memory), disk, answer.Text(ProxmoxFields.Net0),
            disk is null ? null : answer.Text(disk.Key), answer.Integer(ProxmoxFields.CpuLimit), answer.Integer(ProxmoxFields.CpuUnits));
    }

    /// <inheritdoc />
    public async Task<ProxmoxVmStatus> GetStatusAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get(ProxmoxOperations.GetStatus, ProxmoxPaths.Status(node, vmid)), ct);
        var answer = reply.Object ?? throw Malformed(ProxmoxOperations.GetStatus, reply.Status, ProxmoxProblems.NoStatus);
        // PowerOf turns the status text into Running, Stopped or Other, and the usage numbers stay
        // null when the reply omits them.
        return new ProxmoxVmStatus(PowerOf(answer.Text(ProxmoxFields.Status)), answer.Number(ProxmoxFields.Cpu), answer.Long(ProxmoxFields.Mem),
            answer.Long(ProxmoxFields.MaxMem), answer.Long(ProxmoxFields.MaxDisk));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProxmoxTrafficSample>> GetTrafficAsync(string node, int vmid, CancellationToken ct)
    {
        // Asks for a month of history with averaged samples, passing the timeframe and
        // consolidation function as call arguments.
        var reply = await SendAsync(Get(ProxmoxOperations.GetTraffic, ProxmoxPaths.History(node, vmid),
            Pair(ProxmoxFields.Timeframe, ProxmoxFields.TimeframeMonth), Pair(ProxmoxFields.ConsolidationFunction, ProxmoxFields.Average)), ct);
        var samples = new List<ProxmoxTrafficSample>();
        foreach (var item in reply.Items)
        {
            // A sample without a time is dropped instead of being stored under a guessed time.
            if (item.Long(ProxmoxFields.SampleTime) is not { } seconds)
            {
                continue;
            }
            var inbound = item.Number(ProxmoxFields.NetIn);
            var outbound = item.Number(ProxmoxFields.NetOut);
            // Traffic is the sum of both directions, with a missing direction counted as zero. For
            // example, in 100 and out missing gives 100, while both missing gives null, so an
            // empty sample stays distinct from zero traffic.
            samples.Add(new ProxmoxTrafficSample(seconds, inbound is null && outbound is null ? null : (inbound ?? 0) + (outbound ?? 0)));
        }
        return samples;
    }

    /// <inheritdoc />
    public async Task<int> NextIdAsync(CancellationToken ct)
    {
        var reply = await SendAsync(Get(ProxmoxOperations.NextId, ProxmoxPaths.NextId), ct);
        // The next free id comes back as a bare value, not an object. Anything
        // ProxmoxVmIds.TryParse rejects, including a missing value, is malformed.
        if (!ProxmoxVmIds.TryParse(reply.Value, out var vmid))
        {
            throw Malformed(ProxmoxOperations.NextId, reply.Status, ProxmoxProblems.NoMachineId);
        }
        return vmid;
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> CloneAsync(string node, int templateVmid, ProxmoxCloneOrder order, CancellationToken ct)
    {
        // Every clone asks for a full copy with the given new id and description. The name and
        // placement arguments are added only when they are set.
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair(ProxmoxFields.NewId, ProxmoxVmIds.Format(order.NewVmid)),
            Pair(ProxmoxFields.Full, ProxmoxFields.On),
            Pair(ProxmoxFields.Description, order.Description),
        };
        if (order.Name is { } name)
        {
            arguments.Add(Pair(ProxmoxFields.Name, name));
        }
        // Placement is judged against the template's node, which is also the node the clone call
        // is sent to.
        AddPlacement(arguments, node, order.Placement);
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, ProxmoxOperations.Clone, ProxmoxPaths.Clone(node, templateVmid), arguments), ct);
        // The clone runs as a server-side task, and TaskOf pairs its id with the node so the
        // caller can poll it.
        return TaskOf(node, reply, ProxmoxOperations.Clone);
    }

    /// <inheritdoc />
    public async Task ChangeConfigAsync(string node, int vmid, ProxmoxConfigChange change, CancellationToken ct)
    {
        // Only the settings the change carries are sent, so a null member leaves that setting
        // untouched. A change with nothing set still sends a PUT with no arguments.
        var arguments = new List<KeyValuePair<string, string>>();
        if (change.Cores is { } cores)
        {
            // Invariant culture keeps the number text independent of the host's regional settings.
            arguments.Add(Pair(ProxmoxFields.Cores, cores.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        if (change.MemoryMiB is { } memory)
        {
            arguments.Add(Pair(ProxmoxFields.Memory, memory.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        if (change.Tags is not null)
        {
            arguments.Add(Pair(ProxmoxFields.Tags, change.Tags));
        }
        if (change.CloudInitUser is not null)
        {
            arguments.Add(Pair(ProxmoxFields.CloudInitUser, change.CloudInitUser));
        }
        if (change.CloudInitPassword is not null)
        {
            arguments.Add(Pair(ProxmoxFields.CloudInitPassword, change.CloudInitPassword));
        }
        if (change.SshPublicKey is not null)
        {
            // The key is percent-escaped here, and the form encoding in SendAsync then encodes
            // that escaped text once more.
            arguments.Add(Pair(ProxmoxFields.SshKeys, Uri.EscapeDataString(change.SshPublicKey)));
        }
        if (change.Net0 is not null)
        {
            arguments.Add(Pair(ProxmoxFields.Net0, change.Net0));
        }
        if (change.CpuLimit is { } cpuLimit)
        {
            arguments.Add(Pair(ProxmoxFields.CpuLimit, cpuLimit.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        if (change.CpuUnits is { } cpuUnits)
        {
            arguments.Add(Pair(ProxmoxFields.CpuUnits, cpuUnits.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        // The disk setting is written under its own key, so it is added only when both the key and
        // its spec are present. Either one alone is ignored.
        if (change.DiskKey is not null && change.DiskSpec is not null)
        {
            arguments.Add(Pair(change.DiskKey, change.DiskSpec));
        }
        if (change.IpConfig is not null)
        {
            arguments.Add(Pair(ProxmoxFields.IpConfig0, change.IpConfig));
        }
        if (change.Nameserver is not null)
        {
            arguments.Add(Pair(ProxmoxFields.Nameserver, change.Nameserver));
        }
        if (change.SearchDomain is not null)
        {
            arguments.Add(Pair(ProxmoxFields.SearchDomain, change.SearchDomain));
        }
        await SendAsync(new ProxmoxCall(HttpMethod.Put, ProxmoxOperations.ChangeConfig, ProxmoxPaths.Config(node, vmid), arguments), ct);
    }

    /// <inheritdoc />
    public async Task ResizeDiskAsync(string node, int vmid, string diskKey, long sizeGiB, CancellationToken ct)
    {
        // The size is sent as a whole number followed by the GiB unit suffix, so 20 becomes "20"
        // followed by ProxmoxFields.GibUnit.
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair(ProxmoxFields.Disk, diskKey),
            Pair(ProxmoxFields.Size, sizeGiB.ToString(System.Globalization.CultureInfo.InvariantCulture) + ProxmoxFields.GibUnit),
        };
        // The reply is not examined, so no task id is required here, unlike the calls that go
        // through TaskOf.
        await SendAsync(new ProxmoxCall(HttpMethod.Put, ProxmoxOperations.ResizeDisk, ProxmoxPaths.Resize(node, vmid), arguments), ct);
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> StartAsync(string node, int vmid, CancellationToken ct)
    {
        // Start sends no arguments, and TaskOf throws NoTaskId if the reply carries no task id.
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, ProxmoxOperations.Start, ProxmoxPaths.Start(node, vmid)), ct);
        return TaskOf(node, reply, ProxmoxOperations.Start);
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> ShutdownAsync(string node, int vmid, CancellationToken ct)
    {
        // forceStop powers the machine off if the guest ignores the signal.
        var arguments = new List<KeyValuePair<string, string>> { Pair(ProxmoxFields.Timeout, ProxmoxFields.GuestTimeoutSeconds), Pair(ProxmoxFields.ForceStop, ProxmoxFields.On) };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, ProxmoxOperations.Shutdown, ProxmoxPaths.Shutdown(node, vmid), arguments), ct);
        return TaskOf(node, reply, ProxmoxOperations.Shutdown);
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> RebootAsync(string node, int vmid, CancellationToken ct)
    {
        // The timeout bounds the guest's wait for its own powerdown.
        var arguments = new List<KeyValuePair<string, string>> { Pair(ProxmoxFields.Timeout, ProxmoxFields.GuestTimeoutSeconds) };
        // Unlike shutdown, no force-stop argument is sent here, only the guest timeout.
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, ProxmoxOperations.Reboot, ProxmoxPaths.Reboot(node, vmid), arguments), ct);
        return TaskOf(node, reply, ProxmoxOperations.Reboot);
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> DeleteAsync(string node, int vmid, CancellationToken ct)
    {
        // Every delete turns on both the purge and the unreferenced-disk switches. Whether they
        // travel in the query or in a form follows ProxmoxCall.HasBody, as decided in SendAsync.
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair(ProxmoxFields.Purge, ProxmoxFields.On),
            Pair(ProxmoxFields.DestroyUnreferencedDisks, ProxmoxFields.On),
        };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Delete, ProxmoxOperations.Delete, ProxmoxPaths.Machine(node, vmid), arguments), ct);
        return TaskOf(node, reply, ProxmoxOperations.Delete);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProxmoxSnapshot>> ListSnapshotsAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get(ProxmoxOperations.ListSnapshots, ProxmoxPaths.Snapshots(node, vmid)), ct);
        // The entry named by the CurrentSnapshot constant is skipped. An entry with no name passes
        // this filter, then makes ToSnapshot throw, which fails the whole list.
        return reply.Items
            .Where(item => !string.Equals(item.Text(ProxmoxFields.Name), ProxmoxFields.CurrentSnapshot, StringComparison.Ordinal))
            .Select(item => ToSnapshot(item, reply.Status))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> CreateSnapshotAsync(string node, int vmid, string name, CancellationToken ct)
    {
        // The snapshot name is sent as an argument on a POST to the snapshot collection, while
        // delete and rollback put the name in the path.
        var arguments = new List<KeyValuePair<string, string>> { Pair(ProxmoxFields.SnapName, name) };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, ProxmoxOperations.CreateSnapshot, ProxmoxPaths.Snapshots(node, vmid), arguments), ct);
        return TaskOf(node, reply, ProxmoxOperations.CreateSnapshot);
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> DeleteSnapshotAsync(string node, int vmid, string name, CancellationToken ct)
    {
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Delete, ProxmoxOperations.DeleteSnapshot, ProxmoxPaths.Snapshot(node, vmid, name)), ct);
        return TaskOf(node, reply, ProxmoxOperations.DeleteSnapshot);
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> RollbackSnapshotAsync(string node, int vmid, string name, CancellationToken ct)
    {
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, ProxmoxOperations.RollbackSnapshot, ProxmoxPaths.Rollback(node, vmid, name)), ct);
        return TaskOf(node, reply, ProxmoxOperations.RollbackSnapshot);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProxmoxBackup>> ListBackupsAsync(string node, string storage, int vmid, CancellationToken ct)
    {
        // Query arguments narrow the storage listing to backup content for this one machine.
        var reply = await SendAsync(Get(ProxmoxOperations.ListBackups, ProxmoxPaths.StorageContent(node, storage),
            Pair(ProxmoxFields.Content, ProxmoxFields.ContentBackup), Pair(ProxmoxFields.Vmid, ProxmoxVmIds.Format(vmid))), ct);
        // Each entry must have a volume id or the listing fails; see ToBackup.
        return reply.Items.Select(item => ToBackup(item, reply.Status)).ToList();
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> StartBackupAsync(string node, int vmid, string storage, string notes, CancellationToken ct)
    {
        // Every backup runs in snapshot mode with zstd compression, and the caller's notes go in
        // as the notes template.
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair(ProxmoxFields.Vmid, ProxmoxVmIds.Format(vmid)),
            Pair(ProxmoxFields.Storage, storage),
            Pair(ProxmoxFields.Mode, ProxmoxFields.ModeSnapshot),
            Pair(ProxmoxFields.Compress, ProxmoxFields.CompressZstd),
            Pair(ProxmoxFields.NotesTemplate, notes),
        };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, ProxmoxOperations.StartBackup, ProxmoxPaths.VzDump(node), arguments), ct);
        return TaskOf(node, reply, ProxmoxOperations.StartBackup);
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask?> DeleteBackupAsync(string node, string storage, string volid, CancellationToken ct)
    {
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Delete, ProxmoxOperations.DeleteBackup, ProxmoxPaths.StorageVolume(node, storage, volid)), ct);
        // A delete that answers without a task id counts as finished and returns null, where
        // TaskOf would throw.
        return string.IsNullOrWhiteSpace(reply.Value) ? null : new ProxmoxTask(node, reply.Value!);
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> RestoreBackupAsync(string node, int vmid, string volid, CancellationToken ct)
    {
        // Restore is a POST to the node's machine collection naming the id and the archive volume,
        // with the force switch turned on.
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair(ProxmoxFields.Vmid, ProxmoxVmIds.Format(vmid)),
            Pair(ProxmoxFields.Archive, volid),
            Pair(ProxmoxFields.Force, ProxmoxFields.On),
        };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, ProxmoxOperations.RestoreBackup, ProxmoxPaths.NodeMachines(node), arguments), ct);
        return TaskOf(node, reply, ProxmoxOperations.RestoreBackup);
    }

    /// <inheritdoc />
    public async Task<ProxmoxFirewallOptions> GetFirewallOptionsAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get(ProxmoxOperations.GetFirewallOptions, ProxmoxPaths.FirewallOptions(node, vmid)), ct);
        // The options object is required, and its fields are read by
        // ProxmoxFirewallMapping.OptionsOf.
        return ProxmoxFirewallMapping.OptionsOf(reply.Object
            ?? throw Malformed(ProxmoxOperations.GetFirewallOptions, reply.Status, ProxmoxProblems.NoFirewallOptions));
    }

    /// <inheritdoc />
    public async Task OpenFirewallAsync(string node, int vmid, CancellationToken ct)
    {
        // One PUT enables the firewall and sets both the inbound and outbound policies to accept.
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair(ProxmoxFields.Enable, ProxmoxFields.On),
            Pair(ProxmoxFields.PolicyIn, ProxmoxFields.PolicyAccept),
            Pair(ProxmoxFields.PolicyOut, ProxmoxFields.PolicyAccept),
        };
        await SendAsync(new ProxmoxCall(HttpMethod.Put, ProxmoxOperations.OpenFirewall, ProxmoxPaths.FirewallOptions(node, vmid), arguments), ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProxmoxFirewallEntry>> ListFirewallRulesAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get(ProxmoxOperations.ListFirewallRules, ProxmoxPaths.FirewallRules(node, vmid)), ct);
        // Each rule must carry a position, which is the key DeleteFirewallRuleAsync later uses in
        // its path.
        return reply.Items.Select(item => ToFirewallEntry(item, reply.Status)).ToList();
    }

    /// <inheritdoc />
    public Task AddFirewallRuleAsync(string node, int vmid, VirtualServerFirewallRule rule, CancellationToken ct) =>
        SendAsync(new ProxmoxCall(HttpMethod.Post, ProxmoxOperations.AddFirewallRule, ProxmoxPaths.FirewallRules(node, vmid),
            ProxmoxFirewallMapping.ArgumentsOf(rule)), ct);

    /// <inheritdoc />
    public Task DeleteFirewallRuleAsync(string node, int vmid, int position, CancellationToken ct) =>
        SendAsync(new ProxmoxCall(HttpMethod.Delete, ProxmoxOperations.DeleteFirewallRule, ProxmoxPaths.FirewallRule(node, vmid, position)), ct);

    /// <inheritdoc />
    public async Task<ProxmoxTaskState> GetTaskStateAsync(ProxmoxTask task, CancellationToken ct)
    {
        // The task's status is read from the path built from the ProxmoxTask, which holds the node
        // it was started on.
        var reply = await SendAsync(Get(ProxmoxOperations.GetTask, ProxmoxPaths.TaskStatus(task)), ct);
        var answer = reply.Object ?? throw Malformed(ProxmoxOperations.GetTask, reply.Status, ProxmoxProblems.NoTaskStatus);
        var status = answer.Text(ProxmoxFields.Status);
        // Only two status texts are understood: running returns at once, and stopped goes on to
        // the exit check. Any other text, including a missing status, is malformed.
        if (string.Equals(status, ProxmoxFields.StatusRunning, StringComparison.Ordinal))
        {
            return ProxmoxTaskState.Running;
        }
        if (!string.Equals(status, ProxmoxFields.StatusStopped, StringComparison.Ordinal))
        {
            throw Malformed(ProxmoxOperations.GetTask, reply.Status, ProxmoxProblems.UnknownTaskStatus);
        }
        // A stopped task succeeds only when IsSuccess accepts its exit text, and a missing exit
        // text counts as failed.
        return IsSuccess(answer.Text(ProxmoxFields.ExitStatus)) ? ProxmoxTaskState.Succeeded : ProxmoxTaskState.Failed;
    }

    /// <summary>
    /// Adds the optional clone placement arguments, each one only when it is set. A null placement
    /// adds nothing.
    /// </summary>
    private static void AddPlacement(List<KeyValuePair<string, string>> arguments, string templateNode, ProxmoxPlacement? placement)
    {
        if (placement is null)
        {
            return;
        }
        if (placement.Storage is { } storage)
        {
            arguments.Add(Pair(ProxmoxFields.Storage, storage));
        }
        if (placement.Pool is { } pool)
        {
            arguments.Add(Pair(ProxmoxFields.Pool, pool));
        }
        if (placement.Format is { } format)
        {
            arguments.Add(Pair(ProxmoxFields.Format, format));
        }
        // A placement away from the template's node sends the clone to its target node.
        if (placement.MovesFrom(templateNode) && placement.TargetNode is { } target)
        {
            arguments.Add(Pair(ProxmoxFields.Target, target));
        }
    }

    private static KeyValuePair<string, string> Pair(string name, string value) => new(name, value);

    /// <summary>
    /// Builds a GET call, and the params array lets callers pass zero or more arguments inline.
    /// </summary>
    private static ProxmoxCall Get(string operation, string path, params KeyValuePair<string, string>[] arguments) =>
        new(HttpMethod.Get, operation, path, arguments);

    /// <summary>
    /// Builds the exception for a reply that lacks something the operation needs, keeping the
    /// operation name and HTTP status for the report.
    /// </summary>
    private static ProxmoxApiException Malformed(string operation, int status, string problem) =>
        new(operation, status, problem);

    /// <summary>
    /// Job-starting calls must answer with a non-blank task id in the reply value. A missing, empty
    /// or whitespace-only value throws with the NoTaskId problem.
    /// </summary>
    private static ProxmoxTask TaskOf(string node, ProxmoxReplyWire reply, string operation)
    {
        if (!string.IsNullOrWhiteSpace(reply.Value))
        {
            return new ProxmoxTask(node, reply.Value!);
        }
        throw Malformed(operation, reply.Status, ProxmoxProblems.NoTaskId);
    }

    /// <summary>
    /// The comparison is ordinal, so a type text that differs only in case does not match.
    /// </summary>
    private static bool IsQemu(ProxmoxObjectWire item) => string.Equals(item.Text(ProxmoxFields.Type), ProxmoxFields.TypeQemu, StringComparison.Ordinal);

    /// <summary>
    /// The id and node are required and their absence fails the listing. The name, tags and sizes
    /// stay null when absent.
    /// </summary>
    private static ProxmoxVm ToMachine(ProxmoxObjectWire item, int status)
    {
        var vmid = item.Integer(ProxmoxFields.Vmid) ?? throw Malformed(ProxmoxOperations.ListMachines, status, ProxmoxProblems.EntryWithoutId);
        var node = item.Text(ProxmoxFields.Node) ?? throw Malformed(ProxmoxOperations.ListMachines, status, ProxmoxProblems.EntryWithoutNode);
        return new ProxmoxVm(vmid, node, item.Text(ProxmoxFields.Name), PowerOf(item.Text(ProxmoxFields.Status)), item.Flag(ProxmoxFields.Template),
            item.Text(ProxmoxFields.Tags), item.Integer(ProxmoxFields.MaxCpu), item.Long(ProxmoxFields.MaxMem), item.Long(ProxmoxFields.MaxDisk));
    }

    /// <summary>
    /// A snapshot needs a name. Its time goes through EpochOf, so a missing or out-of-range time
    /// becomes null.
    /// </summary>
    private static ProxmoxSnapshot ToSnapshot(ProxmoxObjectWire item, int status) =>
        new(item.Text(ProxmoxFields.Name) ?? throw Malformed(ProxmoxOperations.ListSnapshots, status, ProxmoxProblems.EntryWithoutKey),
            EpochOf(item.Long(ProxmoxFields.SnapTime)));

    private static ProxmoxFirewallEntry ToFirewallEntry(ProxmoxObjectWire item, int status)
    {
        var position = item.Integer(ProxmoxFields.Position)
            ?? throw Malformed(ProxmoxOperations.ListFirewallRules, status, ProxmoxProblems.EntryWithoutKey);
        return new ProxmoxFirewallEntry(position, ProxmoxFirewallMapping.ManagedRule(item));
    }

    /// <summary>
    /// When the entry lacks a vmid field, the id is recovered from the volume id through
    /// ProxmoxBackup.VmidOfVolume.
    /// </summary>
    private static ProxmoxBackup ToBackup(ProxmoxObjectWire item, int status)
    {
        var volid = item.Text(ProxmoxFields.Volid) ?? throw Malformed(ProxmoxOperations.ListBackups, status, ProxmoxProblems.EntryWithoutKey);
        return new ProxmoxBackup(volid, item.Integer(ProxmoxFields.Vmid) ?? ProxmoxBackup.VmidOfVolume(volid), item.Text(ProxmoxFields.Notes),
            EpochOf(item.Long(ProxmoxFields.CreationTime)), item.Long(ProxmoxFields.VolumeSize));
    }

    /// <summary>
    /// Accepts only positive seconds up to MaxEpochSeconds. Zero, negatives and null become null,
    /// while 86,400 becomes one day after the Unix epoch.
    /// </summary>
    private static DateTimeOffset? EpochOf(long? seconds) =>
        seconds is > 0 and <= MaxEpochSeconds ? DateTimeOffset.FromUnixTimeSeconds(seconds.Value) : null;

    /// <summary>
    /// Any status other than the two known texts, including null, maps to Other.
    /// </summary>
    private static ProxmoxPower PowerOf(string? status) => status switch
    {
        ProxmoxFields.StatusRunning => ProxmoxPower.Running,
        ProxmoxFields.StatusStopped => ProxmoxPower.Stopped,
        _ => ProxmoxPower.Other,
    };

    // vzdump reports WARNINGS on success ("WARNINGS: 1").
    private static bool IsSuccess(string? exitStatus) =>
        exitStatus is not null &&
        (string.Equals(exitStatus, ProxmoxFields.ExitOk, StringComparison.Ordinal) ||
         exitStatus.StartsWith(ProxmoxFields.ExitWarningsPrefix, StringComparison.Ordinal));

    /// <summary>
    /// Sends one call and returns the parsed reply, turning each transport, status and size failure
    /// into a plugin exception.
    /// </summary>
    private async Task<ProxmoxReplyWire> SendAsync(ProxmoxCall call, CancellationToken ct)
    {
        // A bodyless call sends no form, so its arguments ride the query string.
        IReadOnlyList<KeyValuePair<string, string>> arguments = call.HasBody ? [] : call.Arguments;
        // The endpoint builds the full address from its base, the call's path and any query
        // arguments. The message and its form content are disposed when the method exits.
        using var message = new HttpRequestMessage(call.Method, endpoint.BuildUri(call.Path, arguments));
        // Authorization is added to each message, so every call carries it.
        endpoint.Authorize(message);
        message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(JsonMediaType));
        if (call.HasBody)
        {
            // Form content is set only for calls with a body, which is why the arguments were left
            // off the query above.
            message.Content = new FormUrlEncodedContent(call.Arguments);
        }

        try
        {
            // HeadersTimeout bounds only the wait for response headers, and reading the body has
            // its own limit further down.
            using var response = await pluginHttp.SendAsync(http, message, HeadersTimeout, ct);
            // PluginHttp.EnsureFinalHost checks the response against the endpoint's base address
            // before the status is read.
            PluginHttp.EnsureFinalHost(response, endpoint.BaseAddress);
            // Kept as a number so it can go into the exceptions and the parsed reply.
            var status = (int)response.StatusCode;

            // A refused token is reported apart from other faults of the call.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new ProxmoxAccessDeniedException();
            }
            if (!response.IsSuccessStatusCode)
            {
                // Any other non-success status becomes an API exception with UnexpectedStatus, and
                // the body is never read.
                throw new ProxmoxApiException(call.Operation, status, ProxmoxProblems.UnexpectedStatus);
            }

            // Meter while reading, so the limit is known before the memory is paid.
            var body = await pluginHttp.ReadBoundedAsync(response, MaxReplyBytes, BodyTimeout, ct);
            // The bounded bytes are decoded as UTF-8 and parsed, and the reader gets the operation
            // and status so it can report a malformed reply.
            return ProxmoxReplyReader.Read(call.Operation, status, Encoding.UTF8.GetString(body));
        }
        catch (PluginHttpException failure)
        {
            // PluginHttp faults are mapped by kind. A body over the limit becomes
            // ProxmoxReplyTooLargeException carrying the 4 MiB limit, and every other fault
            // becomes ProxmoxUnreachableException for the operation.
            throw failure.Fault == PluginHttpFault.TooLarge
                ? new ProxmoxReplyTooLargeException(MaxReplyBytes)
                : new ProxmoxUnreachableException(call.Operation);
        }
    }
}
