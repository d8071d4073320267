// The example host does the panel's part and no more: it reads its settings file, sets up the
// Proxmox VE node stand-in, creates the real ProxmoxVirtualServerProvider over the stand-in
// transport and an in-memory store, then makes one provider call for each job line read from
// standard input and prints what the provider answered. Log lines go to standard error.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Metadata;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ProxmoxNode;
using Renrelia.Hostpanel.Plugins.Proxmox.Application;

// Reads the settings file named by the first argument, or settings.json in the application's base
// directory, and fills the node from its Node section: templates, usage figures and traffic
// samples. The Server section becomes the one PanelServerConnection every job uses, and the Plugin
// section configures the provider. RunAsync splits each job line on spaces and dispatches it on
// its first word, and the answer is printed as JSON after an echo of the line. The only state kept
// between lines is references: create records the provisioning reference it gets, and later jobs
// naming the same service number hand it back, so a service's jobs must come after its create.
var settings = new ConfigurationBuilder()
    .AddJsonFile(Path.GetFullPath(args.FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "settings.json")))
    .Build();

var nodeSettings = settings.GetSection("Node");
var node = new ProxmoxNodeStandIn(
    nodeSettings["Name"]!, nodeSettings["TokenId"]!, nodeSettings["Secret"]!, nodeSettings["Storage"]!, nodeSettings["Version"]!);
foreach (var template in nodeSettings.GetSection("Templates").GetChildren())
{
    // Number throws on a missing or non-integer value, and because this setup runs outside the job
    // loop's try, such a setting ends the host before any job runs.
    node.AddTemplate(Number(template["Vmid"]), template["Name"]!, Number(template["Cores"]), Number(template["MemoryMiB"]), Number(template["DiskGiB"]));
}

foreach (var figures in nodeSettings.GetSection("Figures").GetChildren())
{
    // A later entry with the same Vmid replaces an earlier one, because the indexer overwrites.
    node.Figures[Number(figures["Vmid"])] = (double.Parse(figures["Cpu"]!, CultureInfo.InvariantCulture), long.Parse(figures["MemoryBytes"]!, CultureInfo.InvariantCulture));
}

foreach (var sample in nodeSettings.GetSection("Traffic").GetChildren())
{
    // The first sample for a vmid stores a new empty list and takes it, since the assignment
    // expression yields the list itself; later samples with that vmid then add to the same
    // history.
    var samples = node.Traffic.TryGetValue(Number(sample["Vmid"]), out var kept) ? kept : node.Traffic[Number(sample["Vmid"])] = [];
    // In and Out may be left out and become null rates, but Time must be present.
    samples.Add((long.Parse(sample["Time"]!, CultureInfo.InvariantCulture), Rate(sample["In"]), Rate(sample["Out"])));
}

var serverSettings = settings.GetSection("Server");
// A missing Port becomes null rather than reaching Number, while UseSsl must be present and be
// true or false for bool.Parse; setting values that are null become empty strings.
var server = new PanelServerConnection(
    Number(serverSettings["Id"]),
    serverSettings["Hostname"]!,
    serverSettings["Port"] is { } port ? Number(port) : null,
    bool.Parse(serverSettings["UseSsl"]!),
    serverSettings["Username"],
    serverSettings["ApiToken"],
    new PanelServerSettings(serverSettings.GetSection("Settings").GetChildren().ToDictionary(setting => setting.Key, setting => setting.Value ?? string.Empty)));

// With the threshold at Trace, every console log line goes to standard error, so standard output
// holds only the echoes and results.
using var logs = LoggerFactory.Create(builder => builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
var provider = new ProxmoxVirtualServerProvider(
    settings.GetSection("Plugin"), logs.CreateLogger<ProxmoxVirtualServerProvider>(), new HandlerPanelTransport(node), new InMemoryPluginStore());

// The provisioning reference create answered, by service number, as the panel keeps it.
var references = new Dictionary<int, string?>();
// Enums in the results print by name instead of by number.
var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Lines that are blank or start with # are skipped without an echo; a # later in a line is
    // just part of a word.
    if (words.Length == 0 || words[0].StartsWith('#'))
    {
        continue;
    }

    Console.WriteLine("> " + line);
    try
    {
        // The answer is typed as object, so the serializer writes the members of its runtime type.
        Console.WriteLine(JsonSerializer.Serialize(await RunAsync(words), json));
    }
    catch (Exception error)
    {
        // Missing words, numbers that do not parse and exceptions from the provider each end up as
        // one error line, and the loop goes on to the next job.
        Console.WriteLine($"error: {error.GetType().Name}: {error.Message}");
    }
}

async Task<object> RunAsync(string[] words)
{
    var ct = CancellationToken.None;
    // The second word counts as a service number only when it is an integer. For example, "start
    // 7" after "create 7 …" passes PanelService(7, reference), and the reference is null if no
    // create for 7 succeeded. Otherwise service and account stay null.
    var service = words.Length > 1 && int.TryParse(words[1], out var number) ? new PanelService(number, references.GetValueOrDefault(number)) : null;
    var account = service is null ? null : new PanelAccountContext(server, service);
    switch (words[0])
    {
        case "create":
            // The words are create, service, name, plan, image and root password, with an optional
            // SSH key as the seventh word. A password or key cannot contain a space.
            var created = await provider.CreateServerAsync(
                new VirtualServerCreateContext(server, service!, words[2], new PanelPackage(words[3]), words[4], words[5], words.ElementAtOrDefault(6)), ct);
            if (created.Value is { } instance)
            {
                // Only a create that returns a value records a reference, and a later successful
                // create for the same number replaces it.
                references[service!.ServiceId] = instance.ProvisioningRef;
            }

            return created;
        case "start": return await provider.StartServerAsync(account!, ct);
        case "stop": return await provider.StopServerAsync(account!, ct);
        case "reboot": return await provider.RebootServerAsync(account!, ct);
        case "suspend": return await provider.SuspendServerAsync(new PanelSuspendContext(server, service!), ct);
        case "unsuspend": return await provider.UnsuspendServerAsync(account!, ct);
        case "terminate": return await provider.TerminateServerAsync(new PanelTerminateContext(server, service!), ct);
        case "rebuild": return await provider.RebuildServerAsync(new VirtualServerRebuildContext(server, service!, words[2], words[3]), ct);
        case "change-plan": return await provider.ChangePlanAsync(new PanelChangePackageContext(server, service!, new PanelPackage(words[2])), ct);
        case "reset-password": return await provider.ResetRootPasswordAsync(new PanelChangePasswordContext(server, service!, words[2]), ct);
        case "console": return await provider.CreateConsoleSessionAsync(account!, ct);
        case "list-snapshots": return await provider.ListSnapshotsAsync(account!, ct);
        case "create-snapshot": return await provider.CreateSnapshotAsync(new VirtualServerRestorePointCreateContext(server, service!, words[2]), ct);
        case "restore-snapshot": return await provider.RestoreSnapshotAsync(new VirtualServerRestorePointContext(server, service!, words[2]), ct);
        case "delete-snapshot": return await provider.DeleteSnapshotAsync(new VirtualServerRestorePointContext(server, service!, words[2]), ct);
        case "list-backups": return await provider.ListBackupsAsync(account!, ct);
        case "create-backup": return await provider.CreateBackupAsync(new VirtualServerRestorePointCreateContext(server, service!, words[2]), ct);
        case "restore-backup": return await provider.RestoreBackupAsync(new VirtualServerRestorePointContext(server, service!, words[2]), ct);
        case "delete-backup": return await provider.DeleteBackupAsync(new VirtualServerRestorePointContext(server, service!, words[2]), ct);
        case "get-firewall": return await provider.GetFirewallRulesAsync(account!, ct);
        // Each word after the service number is one rule. So a rule cannot contain a space, and
        // "set-firewall 7" with no more words sends an empty list.
        case "set-firewall": return await provider.SetFirewallRulesAsync(new VirtualServerFirewallContext(server, service!, words[2..].Select(Rule).ToList()), ct);
        case "usage": return await provider.GetServerUsageAsync(account!, ct);
        case "images": return await provider.ListImagesAsync(new VirtualServerCatalogContext(server), ct);
        case "plans": return await provider.ListPlansAsync(new VirtualServerCatalogContext(server), ct);
        case "test":
            // The connection an administrator entered can be tested: test <token id> <secret> [nossl].
            var tested = words.Length < 3 ? server : server with { Username = words[1], ApiToken = words[2], UseSsl = words.ElementAtOrDefault(3) != "nossl" };
            return await provider.TestServerConnectionAsync(new PanelTestConnectionContext(tested), ct);
        // The optional second word is passed as the second argument of PanelListAccountsContext,
        // or null when absent.
        case "servers": return await provider.ListServersAsync(new PanelListAccountsContext(server, words.ElementAtOrDefault(1)), ct);
        // An unknown job is answered with a string, so it prints as a JSON string and not as an
        // error line.
        default: return $"unknown job '{words[0]}'";
    }
}

// A rule is written direction,action,protocol,ports,address,comment: for example
// in,accept,tcp,22,203.0.113.0/24,ssh or in,accept,tcp,8000-8080 or out,drop,icmp.
static VirtualServerFirewallRule Rule(string text)
{
    var parts = text.Split(',');
    // For in,accept,tcp,8000-8080 the fourth part splits into [8000, 8080], giving PortFrom 8000
    // and PortTo 8080. A single port 22 gives PortFrom 22 and PortTo null, and an empty or absent
    // fourth part leaves both null. Parts after the sixth and range pieces after the second are
    // ignored, and enum names match in any case.
    var ports = parts.ElementAtOrDefault(3) is { Length: > 0 } range ? range.Split('-') : [];
    return new VirtualServerFirewallRule(
        Enum.Parse<VirtualServerFirewallDirection>(parts[0], ignoreCase: true),
        Enum.Parse<VirtualServerFirewallAction>(parts[1], ignoreCase: true),
        Enum.Parse<VirtualServerFirewallProtocol>(parts[2], ignoreCase: true),
        ports.Length > 0 ? Number(ports[0]) : null,
        ports.Length > 1 ? Number(ports[1]) : null,
        parts.ElementAtOrDefault(4) is { Length: > 0 } address ? address : null,
        parts.ElementAtOrDefault(5) is { Length: > 0 } comment ? comment : null);
}

// int.Parse throws ArgumentNullException for null, so a missing required setting or word fails
// here.
static int Number(string? text) => int.Parse(text!, CultureInfo.InvariantCulture);

// Unlike Number, a missing value is allowed and becomes null.
static double? Rate(string? text) => text is null ? null : double.Parse(text, CultureInfo.InvariantCulture);
