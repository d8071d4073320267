// Stands in for one Proxmox VE node and its REST API under /api2/json/: an HttpMessageHandler
// that answers the plug-in's requests from machines, templates, snapshots, backups, firewall
// rules and tasks it keeps in memory. No hypervisor runs behind it; a task's work is done on
// this state when the task finishes.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace ProxmoxNode;

/// <summary>A Proxmox VE node held in memory, reached through HTTP requests.</summary>
public sealed class ProxmoxNodeStandIn : HttpMessageHandler
{
    private const string ApiRoot = "/api2/json/";
    private const int FirstVmid = 100;

    private readonly string _authorization;
    private readonly string _version;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, NodeTask> _tasks = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private int _taskCount;

    /// <summary>Creates the node with its name, the API token it accepts, its backup storage and version.</summary>
    public ProxmoxNodeStandIn(string node, string tokenId, string secret, string storage, string version, TimeProvider? time = null)
    {
        Node = node;
        Storage = storage;
        _authorization = "PVEAPIToken=" + tokenId + "=" + secret;
        _version = version;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The node's name.</summary>
    public string Node { get; }

    /// <summary>The storage backups can be written to.</summary>
    public string Storage { get; }

    /// <summary>The machines and templates, by vmid.</summary>
    public SortedDictionary<int, Machine> Machines { get; } = [];

    /// <summary>The backup archives on the storage.</summary>
    public List<Archive> Archives { get; } = [];

    /// <summary>While true, tasks stay running until <see cref="FinishTasks"/>.</summary>
    public bool HoldTasks { get; set; }

    /// <summary>Adds a template with a boot disk of the given size.</summary>
    public void AddTemplate(int vmid, string name, int cores, int memoryMiB, int diskGiB) =>
        Machines[vmid] = new Machine(Node)
        {
            Config =
            {
                ["name"] = name,
                ["template"] = "1",
                ["cores"] = Text(cores),
                ["memory"] = Text(memoryMiB),
                ["boot"] = "order=scsi0;net0",
                ["scsi0"] = $"local-lvm:base-{Text(vmid)}-disk-0,size={Text(diskGiB)}G",
                ["net0"] = "virtio=BC:24:11:00:00:01,bridge=vmbr0",
            },
        };

    /// <summary>What the current status of a machine, by vmid, reports as in use: CPU fraction and memory.</summary>
    public Dictionary<int, (double Cpu, long Memory)> Figures { get; } = [];

    /// <summary>The traffic history of a machine, by vmid: samples in bytes per second.</summary>
    public Dictionary<int, List<(long Time, double? In, double? Out)>> Traffic { get; } = [];

    /// <summary>Finishes every held task, doing its work, or failing it without doing any.</summary>
    public void FinishTasks(bool succeed = true)
    {
        lock (_gate)
        {
            foreach (var task in _tasks.Values.Where(task => task.ExitStatus is null))
            {
                Finish(task, succeed);
            }
        }
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
        HttpResponseMessage response;
        if (!request.Headers.TryGetValues("Authorization", out var values) || values.SingleOrDefault() != _authorization)
        {
            response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }
        else
        {
            var arguments = Arguments(request.RequestUri!.Query.TrimStart('?'));
            // Both query and body are read only as form fields, so a JSON request body, which
            // Proxmox VE also accepts, is not understood here. A body field replaces a query field
            // of the same name.
            foreach (var pair in Arguments(body))
            {
                arguments[pair.Key] = pair.Value;
            }

            lock (_gate)
            {
                response = Answer(request.Method, request.RequestUri.AbsolutePath, arguments);
            }
        }

        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Answer(HttpMethod method, string path, Dictionary<string, string> arguments)
    {
        if (!path.StartsWith(ApiRoot, StringComparison.Ordinal))
        {
            return Fail(HttpStatusCode.NotImplemented, "no such path");
        }

        var parts = path[ApiRoot.Length..].Split('/').Select(Uri.UnescapeDataString).ToArray();
        try
        {
            // No query filter is read for cluster/resources: it always lists just the qemu
            // machines and templates. Proxmox VE also lists nodes and storages unless a type
            // filter is given.
            return (method.Method, parts) switch
            {
                ("GET", ["version"]) => Ok(new Dictionary<string, object?> { ["version"] = _version }),
                ("GET", ["cluster", "resources"]) => Ok(Machines.Select(Resource).ToList()),
                ("GET", ["cluster", "nextid"]) => Ok(Text(Enumerable.Range(FirstVmid, int.MaxValue - FirstVmid).First(id => !Machines.ContainsKey(id)))),
                ("POST", ["nodes", _, "vzdump"]) => Backup(arguments),
                ("GET", ["nodes", _, "storage", var storage, "content"]) => Ok(ArchivesOn(storage, arguments).Select(Listing).ToList()),
                ("DELETE", ["nodes", var node, "storage", var storage, "content", var volid]) =>
                    Started(node, "imgdel", 0, () => Archives.RemoveAll(archive => archive.Storage == storage && archive.Volid == volid) > 0 ? null : "volume does not exist"),
                ("POST", ["nodes", var node, "qemu"]) => Restore(node, arguments),
                ("GET", ["nodes", _, "tasks", var upid, "status"]) => TaskStatus(upid),
                (_, ["nodes", var node, "qemu", var id, .. var rest]) => MachineCall(method.Method, node, int.Parse(id, CultureInfo.InvariantCulture), rest, arguments),
                _ => Fail(HttpStatusCode.NotImplemented, "no such path"),
            };
        }
        catch (NodeException error)
        {
            return Fail(HttpStatusCode.InternalServerError, error.Message);
        }
    }

    private HttpResponseMessage MachineCall(string method, string node, int vmid, string[] rest, Dictionary<string, string> arguments)
    {
        if (!Machines.TryGetValue(vmid, out var machine) || machine.Node != node)
        {
            throw new NodeException($"Configuration file 'nodes/{node}/qemu-server/{vmid}.conf' does not exist");
        }

        switch (method, rest)
        {
            case ("GET", ["config"]):
                return Ok(machine.Config.ToDictionary(pair => pair.Key, pair => (object?)pair.Value));
            case ("PUT", ["config"]):
                Unlocked(machine);
                // Every argument is stored as a config key as sent. Unlike Proxmox VE, unknown
                // keys are not refused, and a delete argument is kept as a key named delete
                // instead of removing the keys it lists.
                foreach (var (key, value) in arguments)
                {
                    machine.Config[key] = value;
                }

                return Ok(null);
            case ("GET", ["status", "current"]):
                var status = new Dictionary<string, object?>
                {
                    ["vmid"] = vmid,
                    ["status"] = machine.Running ? "running" : "stopped",
                    ["maxmem"] = long.Parse(machine.Config["memory"], CultureInfo.InvariantCulture) << 20,
                    ["maxdisk"] = machine.DiskBytes,
                };
                // cpu and mem are reported only for machines with Figures, while Proxmox VE always
                // reports them, as zero for a stopped machine.
                if (Figures.TryGetValue(vmid, out var figures))
                {
                    status["cpu"] = figures.Cpu;
                    status["mem"] = figures.Memory;
                }

                return Ok(status);
            case ("GET", ["rrddata"]):
                // The timeframe argument, which Proxmox VE requires, is ignored. Every stored
                // sample comes back, oldest first, with only time, netin and netout.
                return Ok(Traffic.GetValueOrDefault(vmid, []).OrderBy(sample => sample.Time)
                    .Select(sample => new Dictionary<string, object?> { ["time"] = sample.Time, ["netin"] = sample.In, ["netout"] = sample.Out })
                    .ToList());
            case ("POST", ["clone"]):
                return Clone(machine, node, vmid, arguments);
            case ("PUT", ["resize"]):
                Resize(machine, arguments["disk"], arguments["size"]);
                return Ok(null);
            case ("POST", ["status", var action]):
                return Started(node, "qm" + action, vmid, () => Power(vmid, action));
            case ("DELETE", []):
                return Started(node, "qmdestroy", vmid, () =>
                    Machines[vmid].Running ? "VM is running - destroy failed" : Removed(vmid));
            case ("GET", ["snapshot"]):
                return Ok(machine.Snapshots
                    .Select(snapshot => new Dictionary<string, object?> { ["name"] = snapshot.Name, ["snaptime"] = snapshot.Time })
                    .Append(new Dictionary<string, object?> { ["name"] = "current", ["running"] = machine.Running ? 1 : 0 })
                    .ToList());
            case ("POST", ["snapshot"]):
                var name = arguments["snapname"];
                return Started(node, "qmsnapshot", vmid, () =>
                {
                    if (machine.Snapshots.Any(snapshot => snapshot.Name == name))
                    {
                        return $"snapshot name '{name}' already used";
                    }

                    machine.Snapshots.Add(new Snapshot(name, Now(), new Dictionary<string, string>(machine.Config)));
                    return null;
                });
            case ("DELETE", ["snapshot", var snapshotName]):
                return Started(node, "qmdelsnapshot", vmid, () =>
                    machine.Snapshots.RemoveAll(snapshot => snapshot.Name == snapshotName) > 0 ? null : $"snapshot '{snapshotName}' does not exist");
            case ("POST", ["snapshot", var snapshotName, "rollback"]):
                return Started(node, "qmrollback", vmid, () =>
                {
                    var snapshot = machine.Snapshots.Find(candidate => candidate.Name == snapshotName);
                    if (snapshot is null)
                    {
                        return $"snapshot '{snapshotName}' does not exist";
                    }

                    machine.Config = new Dictionary<string, string>(snapshot.Config);
                    machine.Running = false;
                    return null;
                });
            case ("GET", ["firewall", "options"]):
                return Ok(machine.FirewallOptions.ToDictionary(pair => pair.Key, pair => (object?)pair.Value));
            case ("PUT", ["firewall", "options"]):
                foreach (var (key, value) in arguments)
                {
                    machine.FirewallOptions[key] = value;
                }

                return Ok(null);
            case ("GET", ["firewall", "rules"]):
                return Ok(machine.Rules.Select((rule, position) =>
                    new Dictionary<string, object?>(rule.Select(pair => KeyValuePair.Create(pair.Key, (object?)pair.Value))) { ["pos"] = position }).ToList());
            case ("POST", ["firewall", "rules"]):
                // A new rule is appended at the end here, while Proxmox VE puts a newly created
                // rule at position 0. So rules posted one by one list in the opposite order on a
                // real node.
                machine.Rules.Add(new Dictionary<string, string>(arguments));
                return Ok(null);
            case ("DELETE", ["firewall", "rules", var position]):
                var index = int.Parse(position, CultureInfo.InvariantCulture);
                if (index >= machine.Rules.Count)
                {
                    throw new NodeException($"no rule at position {position}");
                }

                machine.Rules.RemoveAt(index);
                return Ok(null);
            default:
                return Fail(HttpStatusCode.NotImplemented, "no such path");
        }
    }

    private HttpResponseMessage Clone(Machine template, string node, int vmid, Dictionary<string, string> arguments)
    {
        var newId = int.Parse(arguments["newid"], CultureInfo.InvariantCulture);
        if (Machines.ContainsKey(newId))
        {
            throw new NodeException($"unable to create VM {newId}: config file already exists");
        }

        var config = new Dictionary<string, string>(template.Config) { ["lock"] = "clone" };
        config.Remove("template");
        // description is read as required, and without it a KeyNotFoundException escapes
        // SendAsync, while Proxmox VE treats the description as optional.
        config["description"] = arguments["description"];
        if (arguments.TryGetValue("name", out var name))
        {
            config["name"] = name;
        }

        Machines[newId] = new Machine(arguments.GetValueOrDefault("target") ?? node) { Config = config };
        return Started(node, "qmclone", vmid, () =>
        {
            config.Remove("lock");
            return null;
        }, failed: () => Machines.Remove(newId));
    }

    private static void Resize(Machine machine, string disk, string size)
    {
        Unlocked(machine);
        var spec = machine.Config[disk];
        var current = SizeOf(spec);
        var wanted = size.StartsWith('+') ? current + Bytes(size[1..]) : Bytes(size);
        if (wanted < current)
        {
            throw new NodeException("shrinking disks is not supported");
        }

        machine.Config[disk] = string.Join(',', spec.Split(',')
            .Select(part => part.StartsWith("size=", StringComparison.Ordinal) ? "size=" + Text(wanted >> 30) + "G" : part));
    }

    private string? Power(int vmid, string action)
    {
        var machine = Machines[vmid];
        // Only start, shutdown and reboot are handled. Any other action Proxmox VE offers under
        // status/, such as stop, suspend or resume, ends its task with "VM not running", even on a
        // running machine.
        switch (action)
        {
            case "start" when !machine.Running:
                machine.Running = true;
                return null;
            case "shutdown" when machine.Running:
                machine.Running = false;
                return null;
            case "reboot" when machine.Running:
                return null;
            case "start":
                return "VM already running";
            default:
                return "VM not running";
        }
    }

    private string? Removed(int vmid)
    {
        Machines.Remove(vmid);
        return null;
    }

    private HttpResponseMessage Backup(Dictionary<string, string> arguments)
    {
        // The node in the path is ignored, and the task runs under the machine's own node. The
        // storage argument is required here, while Proxmox VE falls back to a default storage.
        var vmid = int.Parse(arguments["vmid"], CultureInfo.InvariantCulture);
        var storage = KnownStorage(arguments["storage"]);
        var machine = Machines.TryGetValue(vmid, out var found) ? found : throw new NodeException($"VM {vmid} does not exist");
        var notes = arguments.GetValueOrDefault("notes-template");
        return Started(machine.Node, "vzdump", vmid, () =>
        {
            var now = _time.GetUtcNow();
            var config = new Dictionary<string, string>(machine.Config);
            Archives.Add(new Archive(
                storage,
                $"{storage}:backup/vzdump-qemu-{Text(vmid)}-{now:yyyy_MM_dd-HH_mm_ss}.vma.zst",
                vmid,
                notes,
                now.ToUnixTimeSeconds(),
                Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(config)),
                config));
            return null;
        });
    }

    private HttpResponseMessage Restore(string node, Dictionary<string, string> arguments)
    {
        var vmid = int.Parse(arguments["vmid"], CultureInfo.InvariantCulture);
        var volid = arguments["archive"];
        if (Machines.ContainsKey(vmid) && arguments.GetValueOrDefault("force") != "1")
        {
            throw new NodeException($"unable to restore VM {vmid} - VM {vmid} already exists on node '{node}'");
        }

        return Started(node, "qmrestore", vmid, () =>
        {
            var archive = Archives.Find(candidate => candidate.Volid == volid);
            if (archive is null)
            {
                return $"volume '{volid}' does not exist";
            }

            if (Machines.TryGetValue(vmid, out var existing) && existing.Running)
            {
                return $"unable to restore VM {vmid} - VM is running";
            }

            Machines[vmid] = new Machine(node) { Config = new Dictionary<string, string>(archive.Config) };
            return null;
        });
    }

    private IEnumerable<Archive> ArchivesOn(string storage, Dictionary<string, string> arguments)
    {
        var known = KnownStorage(storage);
        return Archives.Where(archive => archive.Storage == known
            && (!arguments.TryGetValue("vmid", out var vmid) || Text(archive.Vmid) == vmid));
    }

    private string KnownStorage(string storage) =>
        storage == Storage ? storage : throw new NodeException($"storage '{storage}' does not exist");

    private HttpResponseMessage Started(string node, string type, int vmid, Func<string?> work, Action? failed = null)
    {
        // This UPID holds a hexadecimal counter where a Proxmox VE UPID has pid, process start and
        // start time fields. Code that reads its fields by position therefore gets other values
        // than on a real node.
        var upid = $"UPID:{node}:{++_taskCount:X8}:{type}:{Text(vmid)}:panel@pve:";
        var task = new NodeTask(node, type, work, failed);
        _tasks[upid] = task;
        if (!HoldTasks)
        {
            Finish(task, succeed: true);
        }

        return Ok(upid);
    }

    private static void Finish(NodeTask task, bool succeed)
    {
        var error = succeed ? task.Work() : "task failed";
        if (error is not null)
        {
            task.Failed?.Invoke();
        }

        task.ExitStatus = error ?? "OK";
    }

    private HttpResponseMessage TaskStatus(string upid)
    {
        var task = _tasks.TryGetValue(upid, out var found) ? found : throw new NodeException($"no such task '{upid}'");
        var status = new Dictionary<string, object?>
        {
            ["upid"] = upid,
            ["node"] = task.Node,
            ["type"] = task.Type,
            ["status"] = task.ExitStatus is null ? "running" : "stopped",
        };
        if (task.ExitStatus is not null)
        {
            status["exitstatus"] = task.ExitStatus;
        }

        return Ok(status);
    }

    private static Dictionary<string, object?> Resource(KeyValuePair<int, Machine> entry) => new()
    {
        ["id"] = "qemu/" + Text(entry.Key),
        ["type"] = "qemu",
        ["vmid"] = entry.Key,
        ["node"] = entry.Value.Node,
        ["name"] = entry.Value.Config.GetValueOrDefault("name"),
        ["status"] = entry.Value.Running ? "running" : "stopped",
        ["template"] = entry.Value.Config.GetValueOrDefault("template") == "1" ? 1 : 0,
        ["tags"] = entry.Value.Config.GetValueOrDefault("tags"),
        ["maxcpu"] = int.Parse(entry.Value.Config["cores"], CultureInfo.InvariantCulture),
        ["maxmem"] = long.Parse(entry.Value.Config["memory"], CultureInfo.InvariantCulture) << 20,
        ["maxdisk"] = entry.Value.DiskBytes,
    };

    private static Dictionary<string, object?> Listing(Archive archive) => new()
    {
        ["volid"] = archive.Volid,
        ["vmid"] = archive.Vmid,
        ["notes"] = archive.Notes,
        ["ctime"] = archive.Time,
        ["size"] = archive.SizeBytes,
        ["content"] = "backup",
        ["format"] = "vma.zst",
    };

    private static void Unlocked(Machine machine)
    {
        if (machine.Config.TryGetValue("lock", out var held))
        {
            throw new NodeException($"VM is locked ({held})");
        }
    }

    private long Now() => _time.GetUtcNow().ToUnixTimeSeconds();

    private static Dictionary<string, string> Arguments(string text) =>
        text.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(
                pair => Uri.UnescapeDataString(pair[0].Replace('+', ' ')),
                pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty,
                StringComparer.Ordinal);

    internal static long SizeOf(string spec) =>
        spec.Split(',').Where(part => part.StartsWith("size=", StringComparison.Ordinal)).Select(part => Bytes(part[5..])).FirstOrDefault();

    private static long Bytes(string size) =>
        long.Parse(size.TrimEnd('K', 'M', 'G', 'T'), CultureInfo.InvariantCulture) << (size[^1] switch
        {
            'K' => 10,
            'M' => 20,
            'G' => 30,
            'T' => 40,
            _ => 0,
        });

    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static HttpResponseMessage Ok(object? data) => Json(HttpStatusCode.OK, new Dictionary<string, object?> { ["data"] = data });

    private static HttpResponseMessage Fail(HttpStatusCode status, string message) =>
        Json(status, new Dictionary<string, object?> { ["data"] = null, ["message"] = message });

    private static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status)
    {
        Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
    };

    private sealed class NodeException(string message) : Exception(message);

    private sealed class NodeTask(string node, string type, Func<string?> work, Action? failed)
    {
        public string Node { get; } = node;

        public string Type { get; } = type;

        public Func<string?> Work { get; } = work;

        public Action? Failed { get; } = failed;

        public string? ExitStatus { get; set; }
    }
}

/// <summary>A machine or template on the node.</summary>
public sealed class Machine(string node)
{
    /// <summary>The node it lives on.</summary>
    public string Node { get; } = node;

    /// <summary>Its configuration, by Proxmox key.</summary>
    public Dictionary<string, string> Config { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Whether it runs.</summary>
    public bool Running { get; set; }

    /// <summary>Snapshots, oldest first.</summary>
    public List<Snapshot> Snapshots { get; } = [];

    /// <summary>The firewall options that are set.</summary>
    public Dictionary<string, string> FirewallOptions { get; } = new(StringComparer.Ordinal);

    /// <summary>The firewall rules in order.</summary>
    public List<Dictionary<string, string>> Rules { get; } = [];

    /// <summary>The size of the disk the boot order starts from.</summary>
    public long DiskBytes =>
        Config.TryGetValue("boot", out var boot)
        && boot.Replace("order=", string.Empty).Split(';').FirstOrDefault(Config.ContainsKey) is { } disk
            ? ProxmoxNodeStandIn.SizeOf(Config[disk])
            : 0;
}

/// <summary>A snapshot and the configuration it keeps.</summary>
public sealed record Snapshot(string Name, long Time, Dictionary<string, string> Config);

/// <summary>A backup archive and the configuration it carries.</summary>
public sealed record Archive(string Storage, string Volid, int Vmid, string? Notes, long Time, long SizeBytes, Dictionary<string, string> Config);
