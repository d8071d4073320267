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

    private const string JsonMediaType = "application/json";

    /// <summary>The largest plausible Unix second — 9999-12-31; a timestamp above it is treated as unset.</summary>
    private const long MaxEpochSeconds = 253402300799;

    /// <inheritdoc />
    public async Task<string> GetVersionAsync(CancellationToken ct)
    {
        var reply = await SendAsync(Get("GetVersion", "version"), ct);
        var version = reply.Object?.Text("version")
            ?? throw Malformed("GetVersion", reply.Status, "the answer holds no version");
        return version;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProxmoxVm>> ListMachinesAsync(CancellationToken ct)
    {
        var reply = await SendAsync(Get("ListMachines", "cluster/resources",
            Pair("type", "vm")), ct);
        // Only entries whose type is exactly qemu are kept. All other entries in the answer are
        // dropped.
        return reply.Items
            .Where(IsQemu)
            .Select(item => ToMachine(item, reply.Status))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<ProxmoxVmConfig> GetConfigAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get("GetConfig", ProxmoxPaths.Config(node, vmid)), ct);
        var answer = reply.Object ?? throw Malformed("GetConfig", reply.Status, "the answer holds no configuration");
        var disk = ProxmoxBootDisk.Find(answer.Fields);
        // Any non-empty lock value marks the machine as locked. The disk's value is read only when
        // a boot disk was found, so a configuration without one gives null for both.
        return new ProxmoxVmConfig(answer.Text("description"), !string.IsNullOrEmpty(answer.Text("lock")),
            answer.Text("tags"), answer.Integer("cores"), answer.Integer("memory"), disk, answer.Text("net0"),
            disk is null ? null : answer.Text(disk.Key), answer.Integer("cpulimit"), answer.Integer("cpuunits"));
    }

    /// <inheritdoc />
    public async Task<ProxmoxVmStatus> GetStatusAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get("GetStatus", ProxmoxPaths.Status(node, vmid)), ct);
        var answer = reply.Object ?? throw Malformed("GetStatus", reply.Status, "the answer holds no status");
        return new ProxmoxVmStatus(PowerOf(answer.Text("status")), answer.Number("cpu"), answer.Long("mem"),
            answer.Long("maxmem"), answer.Long("maxdisk"));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProxmoxTrafficSample>> GetTrafficAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get("GetTraffic", ProxmoxPaths.History(node, vmid),
            Pair("timeframe", "month"), Pair("cf", "AVERAGE")), ct);
        var samples = new List<ProxmoxTrafficSample>();
        foreach (var item in reply.Items)
        {
            // An entry without a time is skipped rather than failing the whole series.
            if (item.Long("time") is not { } seconds)
            {
                continue;
            }
            var inbound = item.Number("netin");
            var outbound = item.Number("netout");
            // A sample with neither counter keeps null traffic. With only one counter, the missing
            // side counts as zero: netin 100 and no netout give 100.
            samples.Add(new ProxmoxTrafficSample(seconds, inbound is null && outbound is null ? null : (inbound ?? 0) + (outbound ?? 0)));
        }
        return samples;
    }

    /// <inheritdoc />
    public async Task<int> NextIdAsync(CancellationToken ct)
    {
        var reply = await SendAsync(Get("NextId", "cluster/nextid"), ct);
        // The id is taken from the answer's bare value, not from a field of an object.
        if (!ProxmoxVmIds.TryParse(reply.Value, out var vmid))
        {
            throw Malformed("NextId", reply.Status, "the answer holds no machine id");
        }
        return vmid;
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> CloneAsync(string node, int templateVmid, ProxmoxCloneOrder order, CancellationToken ct)
    {
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair("newid", ProxmoxVmIds.Format(order.NewVmid)),
            Pair("full", "1"),
            Pair("description", order.Description),
        };
        // The name is sent only when given, while the description is always sent.
        if (order.Name is { } name)
        {
            arguments.Add(Pair("name", name));
        }
        AddPlacement(arguments, node, order.Placement);
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, "Clone", ProxmoxPaths.Clone(node, templateVmid), arguments), ct);
        return TaskOf(node, reply, "Clone");
    }

    /// <inheritdoc />
    public async Task ChangeConfigAsync(string node, int vmid, ProxmoxConfigChange change, CancellationToken ct)
    {
        // Only the fields set on the change are sent. A change with nothing set still sends a PUT,
        // with no arguments.
        var arguments = new List<KeyValuePair<string, string>>();
        if (change.Cores is { } cores)
        {
            // Invariant culture keeps the digits and the minus sign free of the host's culture
            // settings. The same holds for every number formatted this way below.
            arguments.Add(Pair("cores", cores.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        if (change.MemoryMiB is { } memory)
        {
            arguments.Add(Pair("memory", memory.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        if (change.Tags is not null)
        {
            arguments.Add(Pair("tags", change.Tags));
        }
        if (change.CloudInitUser is not null)
        {
            arguments.Add(Pair("ciuser", change.CloudInitUser));
        }
        if (change.CloudInitPassword is not null)
        {
            arguments.Add(Pair("cipassword", change.CloudInitPassword));
        }
        if (change.SshPublicKey is not null)
        {
            // The key is percent-encoded here and then again by the form encoding, so it travels
            // encoded twice. Removing either step changes the text the server decodes.
            arguments.Add(Pair("sshkeys", Uri.EscapeDataString(change.SshPublicKey)));
        }
        if (change.Net0 is not null)
        {
            arguments.Add(Pair("net0", change.Net0));
        }
        if (change.CpuLimit is { } cpuLimit)
        {
            arguments.Add(Pair("cpulimit", cpuLimit.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        if (change.CpuUnits is { } cpuUnits)
        {
            arguments.Add(Pair("cpuunits", cpuUnits.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        // The disk is written only when both its key and its spec are set. Either one alone is
        // ignored.
        if (change.DiskKey is not null && change.DiskSpec is not null)
        {
            arguments.Add(Pair(change.DiskKey, change.DiskSpec));
        }
        if (change.IpConfig is not null)
        {
            arguments.Add(Pair("ipconfig0", change.IpConfig));
        }
        if (change.Nameserver is not null)
        {
            arguments.Add(Pair("nameserver", change.Nameserver));
        }
        if (change.SearchDomain is not null)
        {
            arguments.Add(Pair("searchdomain", change.SearchDomain));
        }
        await SendAsync(new ProxmoxCall(HttpMethod.Put, "ChangeConfig", ProxmoxPaths.Config(node, vmid), arguments), ct);
    }

    /// <inheritdoc />
    public async Task ResizeDiskAsync(string node, int vmid, string diskKey, long sizeGiB, CancellationToken ct)
    {
        // The size goes out as whole GiB with a G suffix, so 40 becomes "40G".
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair("disk", diskKey),
            Pair("size", sizeGiB.ToString(System.Globalization.CultureInfo.InvariantCulture) + "G"),
        };
        await SendAsync(new ProxmoxCall(HttpMethod.Put, "ResizeDisk", ProxmoxPaths.Resize(node, vmid), arguments), ct);
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> StartAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, "Start", ProxmoxPaths.Start(node, vmid)), ct);
        return TaskOf(node, reply, "Start");
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> ShutdownAsync(string node, int vmid, CancellationToken ct)
    {
        // forceStop powers the machine off if the guest ignores the signal.
        var arguments = new List<KeyValuePair<string, string>> { Pair("timeout", "30"), Pair("forceStop", "1") };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, "Shutdown", ProxmoxPaths.Shutdown(node, vmid), arguments), ct);
        return TaskOf(node, reply, "Shutdown");
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> RebootAsync(string node, int vmid, CancellationToken ct)
    {
        // The timeout bounds the guest's wait for its own powerdown.
        var arguments = new List<KeyValuePair<string, string>> { Pair("timeout", "30") };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, "Reboot", ProxmoxPaths.Reboot(node, vmid), arguments), ct);
        return TaskOf(node, reply, "Reboot");
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> DeleteAsync(string node, int vmid, CancellationToken ct)
    {
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair("purge", "1"),
            Pair("destroy-unreferenced-disks", "1"),
        };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Delete, "Delete", ProxmoxPaths.Machine(node, vmid), arguments), ct);
        return TaskOf(node, reply, "Delete");
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProxmoxSnapshot>> ListSnapshotsAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get("ListSnapshots", ProxmoxPaths.Snapshots(node, vmid)), ct);
        return reply.Items
            .Where(item => !string.Equals(item.Text("name"), "current", StringComparison.Ordinal))
            .Select(item => ToSnapshot(item, reply.Status))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> CreateSnapshotAsync(string node, int vmid, string name, CancellationToken ct)
    {
        var arguments = new List<KeyValuePair<string, string>> { Pair("snapname", name) };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, "CreateSnapshot", ProxmoxPaths.Snapshots(node, vmid), arguments), ct);
        return TaskOf(node, reply, "CreateSnapshot");
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> DeleteSnapshotAsync(string node, int vmid, string name, CancellationToken ct)
    {
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Delete, "DeleteSnapshot", ProxmoxPaths.Snapshot(node, vmid, name)), ct);
        return TaskOf(node, reply, "DeleteSnapshot");
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> RollbackSnapshotAsync(string node, int vmid, string name, CancellationToken ct)
    {
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, "RollbackSnapshot", ProxmoxPaths.Rollback(node, vmid, name)), ct);
        return TaskOf(node, reply, "RollbackSnapshot");
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProxmoxBackup>> ListBackupsAsync(string node, string storage, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get("ListBackups", ProxmoxPaths.StorageContent(node, storage),
            Pair("content", "backup"), Pair("vmid", ProxmoxVmIds.Format(vmid))), ct);
        return reply.Items.Select(item => ToBackup(item, reply.Status)).ToList();
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> StartBackupAsync(string node, int vmid, string storage, string notes, CancellationToken ct)
    {
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair("vmid", ProxmoxVmIds.Format(vmid)),
            Pair("storage", storage),
            Pair("mode", "snapshot"),
            Pair("compress", "zstd"),
            Pair("notes-template", notes),
        };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, "StartBackup", ProxmoxPaths.VzDump(node), arguments), ct);
        return TaskOf(node, reply, "StartBackup");
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask?> DeleteBackupAsync(string node, string storage, string volid, CancellationToken ct)
    {
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Delete, "DeleteBackup", ProxmoxPaths.StorageVolume(node, storage, volid)), ct);
        // Unlike TaskOf, an answer without a task id is not a fault here. The caller gets null and
        // has no task to wait on.
        return string.IsNullOrWhiteSpace(reply.Value) ? null : new ProxmoxTask(node, reply.Value!);
    }

    /// <inheritdoc />
    public async Task<ProxmoxTask> RestoreBackupAsync(string node, int vmid, string volid, CancellationToken ct)
    {
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair("vmid", ProxmoxVmIds.Format(vmid)),
            Pair("archive", volid),
            Pair("force", "1"),
        };
        var reply = await SendAsync(new ProxmoxCall(HttpMethod.Post, "RestoreBackup", ProxmoxPaths.NodeMachines(node), arguments), ct);
        return TaskOf(node, reply, "RestoreBackup");
    }

    /// <inheritdoc />
    public async Task<ProxmoxFirewallOptions> GetFirewallOptionsAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get("GetFirewallOptions", ProxmoxPaths.FirewallOptions(node, vmid)), ct);
        return ProxmoxFirewallMapping.OptionsOf(reply.Object
            ?? throw Malformed("GetFirewallOptions", reply.Status, "the answer holds no firewall options"));
    }

    /// <inheritdoc />
    public async Task OpenFirewallAsync(string node, int vmid, CancellationToken ct)
    {
        var arguments = new List<KeyValuePair<string, string>>
        {
            Pair("enable", "1"),
            Pair("policy_in", "ACCEPT"),
            Pair("policy_out", "ACCEPT"),
        };
        await SendAsync(new ProxmoxCall(HttpMethod.Put, "OpenFirewall", ProxmoxPaths.FirewallOptions(node, vmid), arguments), ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProxmoxFirewallEntry>> ListFirewallRulesAsync(string node, int vmid, CancellationToken ct)
    {
        var reply = await SendAsync(Get("ListFirewallRules", ProxmoxPaths.FirewallRules(node, vmid)), ct);
        return reply.Items.Select(item => ToFirewallEntry(item, reply.Status)).ToList();
    }

    /// <inheritdoc />
    public Task AddFirewallRuleAsync(string node, int vmid, VirtualServerFirewallRule rule, CancellationToken ct) =>
        SendAsync(new ProxmoxCall(HttpMethod.Post, "AddFirewallRule", ProxmoxPaths.FirewallRules(node, vmid),
            ProxmoxFirewallMapping.ArgumentsOf(rule)), ct);

    /// <inheritdoc />
    public Task DeleteFirewallRuleAsync(string node, int vmid, int position, CancellationToken ct) =>
        SendAsync(new ProxmoxCall(HttpMethod.Delete, "DeleteFirewallRule", ProxmoxPaths.FirewallRule(node, vmid, position)), ct);

    /// <inheritdoc />
    public async Task<ProxmoxTaskState> GetTaskStateAsync(ProxmoxTask task, CancellationToken ct)
    {
        var reply = await SendAsync(Get("GetTask", ProxmoxPaths.TaskStatus(task)), ct);
        var answer = reply.Object ?? throw Malformed("GetTask", reply.Status, "the answer holds no task status");
        var status = answer.Text("status");
        if (string.Equals(status, "running", StringComparison.Ordinal))
        {
            return ProxmoxTaskState.Running;
        }
        // Any status other than running or stopped, including none at all, is treated as a
        // malformed answer rather than guessed.
        if (!string.Equals(status, "stopped", StringComparison.Ordinal))
        {
            throw Malformed("GetTask", reply.Status, "the task status is neither running nor stopped");
        }
        // A stopped task with no exit status counts as failed. Only OK or a text starting with
        // WARNINGS, matched case-sensitively, counts as success.
        return IsSuccess(answer.Text("exitstatus")) ? ProxmoxTaskState.Succeeded : ProxmoxTaskState.Failed;
    }

    private static void AddPlacement(List<KeyValuePair<string, string>> arguments, string templateNode, ProxmoxPlacement? placement)
    {
        // Without a placement, the clone carries no storage, pool, format or target arguments.
        if (placement is null)
        {
            return;
        }
        if (placement.Storage is { } storage)
        {
            arguments.Add(Pair("storage", storage));
        }
        if (placement.Pool is { } pool)
        {
            arguments.Add(Pair("pool", pool));
        }
        if (placement.Format is { } format)
        {
            arguments.Add(Pair("format", format));
        }
        // A placement away from the template's node sends the clone to its target node.
        if (placement.MovesFrom(templateNode) && placement.TargetNode is { } target)
        {
            arguments.Add(Pair("target", target));
        }
    }

    private static KeyValuePair<string, string> Pair(string name, string value) => new(name, value);

    private static ProxmoxCall Get(string operation, string path, params KeyValuePair<string, string>[] arguments) =>
        new(HttpMethod.Get, operation, path, arguments);

    /// <summary>
    /// The status passed in is that of an answer that already passed the status checks, so the
    /// fault lies in its shape.
    /// </summary>
    private static ProxmoxApiException Malformed(string operation, int status, string problem) =>
        new(operation, status, problem);

    private static ProxmoxTask TaskOf(string node, ProxmoxReplyWire reply, string operation)
    {
        // A blank or whitespace-only id counts as missing, so every task returned carries a usable
        // id.
        if (!string.IsNullOrWhiteSpace(reply.Value))
        {
            return new ProxmoxTask(node, reply.Value!);
        }
        throw Malformed(operation, reply.Status, "the answer holds no task id");
    }

    private static bool IsQemu(ProxmoxObjectWire item) => string.Equals(item.Text("type"), "qemu", StringComparison.Ordinal);

    private static ProxmoxVm ToMachine(ProxmoxObjectWire item, int status)
    {
        // One entry without a vmid or a node fails the whole listing rather than being skipped.
        var vmid = item.Integer("vmid") ?? throw Malformed("ListMachines", status, "an entry holds no machine id");
        var node = item.Text("node") ?? throw Malformed("ListMachines", status, "an entry holds no node");
        return new ProxmoxVm(vmid, node, item.Text("name"), PowerOf(item.Text("status")), item.Flag("template"),
            item.Text("tags"), item.Integer("maxcpu"), item.Long("maxmem"), item.Long("maxdisk"));
    }

    /// <summary>
    /// A missing name fails the whole listing, as a missing position or volume does in the firewall
    /// and backup readers.
    /// </summary>
    private static ProxmoxSnapshot ToSnapshot(ProxmoxObjectWire item, int status) =>
        new(item.Text("name") ?? throw Malformed("ListSnapshots", status, "an entry holds no name, volume or position"),
            EpochOf(item.Long("snaptime")));

    private static ProxmoxFirewallEntry ToFirewallEntry(ProxmoxObjectWire item, int status)
    {
        var position = item.Integer("pos")
            ?? throw Malformed("ListFirewallRules", status, "an entry holds no name, volume or position");
        return new ProxmoxFirewallEntry(position, ProxmoxFirewallMapping.ManagedRule(item));
    }

    private static ProxmoxBackup ToBackup(ProxmoxObjectWire item, int status)
    {
        var volid = item.Text("volid") ?? throw Malformed("ListBackups", status, "an entry holds no name, volume or position");
        // When the entry lacks a vmid, it falls back to the one ProxmoxBackup.VmidOfVolume derives
        // from the volume id.
        return new ProxmoxBackup(volid, item.Integer("vmid") ?? ProxmoxBackup.VmidOfVolume(volid), item.Text("notes"),
            EpochOf(item.Long("ctime")), item.Long("size"));
    }

    /// <summary>
    /// Zero, negative values and anything past MaxEpochSeconds become null instead of a time.
    /// FromUnixTimeSeconds would throw above that bound, for example on 253402300800.
    /// </summary>
    private static DateTimeOffset? EpochOf(long? seconds) =>
        seconds is > 0 and <= MaxEpochSeconds ? DateTimeOffset.FromUnixTimeSeconds(seconds.Value) : null;

    /// <summary>
    /// Anything but the exact lowercase running or stopped, null included, maps to Other.
    /// </summary>
    private static ProxmoxPower PowerOf(string? status) => status switch
    {
        "running" => ProxmoxPower.Running,
        "stopped" => ProxmoxPower.Stopped,
        _ => ProxmoxPower.Other,
    };

    // vzdump reports WARNINGS on success ("WARNINGS: 1").
    private static bool IsSuccess(string? exitStatus) =>
        exitStatus is not null &&
        (string.Equals(exitStatus, "OK", StringComparison.Ordinal) ||
         exitStatus.StartsWith("WARNINGS", StringComparison.Ordinal));

    private async Task<ProxmoxReplyWire> SendAsync(ProxmoxCall call, CancellationToken ct)
    {
        // A bodyless call sends no form, so its arguments ride the query string.
        IReadOnlyList<KeyValuePair<string, string>> arguments = call.HasBody ? [] : call.Arguments;
        // Disposing the message also disposes the form content attached below.
        using var message = new HttpRequestMessage(call.Method, endpoint.BuildUri(call.Path, arguments));
        endpoint.Authorize(message);
        message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(JsonMediaType));
        if (call.HasBody)
        {
            message.Content = new FormUrlEncodedContent(call.Arguments);
        }

        try
        {
            // HeadersTimeout bounds only the wait for headers. Reading the body is bounded
            // separately by BodyTimeout.
            using var response = await pluginHttp.SendAsync(http, message, HeadersTimeout, ct);
            // The final host is checked against the endpoint's base address before the status or
            // any byte of the body is looked at.
            global::Hostpanel.Sdk.Plugins.Http.PluginHttp.EnsureFinalHost(response, endpoint.BaseAddress);
            var status = (int)response.StatusCode;

            // A refused token is reported apart from other faults of the call.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new ProxmoxAccessDeniedException();
            }
            // This check must stay after the 401 and 403 test. Both codes also fail it, and here
            // they would lose their own exception and surface as a plain ProxmoxApiException.
            if (!response.IsSuccessStatusCode)
            {
                throw new ProxmoxApiException(call.Operation, status, "unexpected status");
            }

            // Meter while reading, so the limit is known before the memory is paid.
            var body = await pluginHttp.ReadBoundedAsync(response, MaxReplyBytes, BodyTimeout, ct);
            // The body is read only after the status checks pass, so a failing answer is never
            // buffered. Encoding.UTF8 turns invalid byte sequences into replacement characters
            // rather than throwing.
            return ProxmoxReplyReader.Read(call.Operation, status, Encoding.UTF8.GetString(body));
        }
        catch (PluginHttpException failure)
        {
            // Only a TooLarge fault keeps its own meaning. Every other fault raised by the HTTP
            // layer is reported as the server being unreachable for this operation.
            throw failure.Fault == PluginHttpFault.TooLarge
                ? new ProxmoxReplyTooLargeException(MaxReplyBytes)
                : new ProxmoxUnreachableException(call.Operation);
        }
    }
}
