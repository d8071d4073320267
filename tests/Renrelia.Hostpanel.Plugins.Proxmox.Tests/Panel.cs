/*
 * Does the panel side of each test. It builds a ProxmoxVirtualServerProvider from an in-memory
 * configuration, a null logger, a transport that answers from Node, an InMemoryPluginStore and
 * zero-length timings, over a node holding two templates. CreateAsync is the usual way into a
 * test. It creates through the provider and records the returned provisioning reference per
 * service id, which Service and Account then hand back so later calls reach the same machine. Node
 * and Store are exposed so tests can read or change node state directly.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Metadata;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using ProxmoxNode;
using Renrelia.Hostpanel.Plugins.Proxmox.Application;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Tests;

/// <summary>Does the panel's part in the tests: the provider over the node stand-in and a store.</summary>
internal sealed class Panel
{
    /// <summary>
    /// One plan per line: name, cores, memory in MiB, disk in GiB, then optional extras such as the
    /// traffic limit in GiB or a network rate.
    /// </summary>
    public const string Plans = "small,1,1024,10,traffic=100\nlarge,2,2048,20,rate=50";

    /// <summary>
    /// Maps a service id to the provisioning reference its last create returned; an id never
    /// created maps to null.
    /// </summary>
    private readonly Dictionary<int, string?> _references = [];

    public Panel(string plans = Plans, string? backupStorage = "local", string secret = "secret", bool useSsl = true, string tokenId = "panel@pve!hp")
    {
        // Node's property initialiser runs before this body, so the templates can be added here;
        // they make Node.Machines hold two entries before any create.
        Node.AddTemplate(9000, "debian-12", 1, 1024, 8);
        Node.AddTemplate(9001, "ubuntu-24", 1, 1024, 8);
        var settings = new Dictionary<string, string?> { ["plans"] = plans, ["backup_storage"] = backupStorage };
        // The token id and secret are compared with those Node was built with, which is how tests
        // get rejected connections.
        Server = new PanelServerConnection(1, "pve.localhost", null, useSsl, tokenId, secret, new PanelServerSettings());
        // No wait is spent on a task that has not finished: one look, then the timeout.
        Provider = new ProxmoxVirtualServerProvider(
            new ConfigurationBuilder().AddInMemoryCollection(settings).Build(),
            NullLogger<ProxmoxVirtualServerProvider>.Instance,
            new HandlerPanelTransport(Node),
            Store,
            TimeProvider.System,
            new ProxmoxTiming(TimeSpan.Zero, TimeSpan.Zero));
    }

    public ProxmoxNodeStandIn Node { get; } = new("pve", "panel@pve!hp", "secret", "local", "8.4.1");

    public InMemoryPluginStore Store { get; } = new();

    public PanelServerConnection Server { get; }

    public ProxmoxVirtualServerProvider Provider { get; }

    /// <summary>
    /// The reference stays null until CreateAsync has stored one for that id.
    /// </summary>
    public PanelService Service(int id = 1) => new(id, _references.GetValueOrDefault(id));

    public PanelAccountContext Account(int id = 1) => new(Server, Service(id));

    public Dictionary<string, string> Config(int vmid = 100) => Node.Machines[vmid].Config;

    public async Task<PanelOperationOutcome> CreateAsync(
        int service = 1, string name = "web1", string plan = "small", string image = "9000", string? password = "S3cret-pass")
    {
        var result = await Provider.CreateServerAsync(
            new VirtualServerCreateContext(Server, Service(service), name, new PanelPackage(plan), image, password), default);
        if (result.Value is { } instance)
        {
            // Only a result carrying a value updates the reference; a refusal keeps the previous
            // one, and a thrown exception skips this step.
            _references[service] = instance.ProvisioningRef;
        }

        return result.Outcome;
    }
}
