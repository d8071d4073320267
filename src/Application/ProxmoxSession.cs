using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
///     One panel request's view of the module.
/// </summary>
/// <remarks>
///     Wires the lifecycle, power, snapshot, backup, firewall and reports components over a
///     single change tracker. A mutation is therefore known the moment it is started.
/// </remarks>
internal sealed class ProxmoxSession
{
    public ProxmoxSession(IProxmoxApi api, IProxmoxMarks storedMarks, string installation, string plansText,
        ProxmoxPlacementSettings placement, ProxmoxNetworkSettings network, string backupStorageText,
        TimeProvider time, ProxmoxTiming timing, ILogger logger)
    {
        // The tracker is handed to every component in place of the raw api, so their node calls go
        // through it.
        var changes = _changes = new ProxmoxChangeTracker(api);
        // Marks are wrapped too, so a mark write counts as a change even when no node call follows
        // it.
        var marks = new ProxmoxTrackedMarks(storedMarks, changes);
        var waiter = new ProxmoxWaiter(changes, time, timing);
        var inventory = new ProxmoxInventory(changes, marks, installation);
        var writer = new ProxmoxTagWriter(changes);

        // Built before Lifecycle and the restorer, which both take it.
        Power = new ProxmoxPowerControl(changes, waiter, inventory, marks, logger);
        Lifecycle = new ProxmoxLifecycle(changes, waiter, inventory, Power, writer, marks, installation,
            plansText, placement, network, logger);
        // Snapshots and Backups share this restorer, so a rollback and a backup restore on one
        // server see the same restore marks.
        var restorer = new ProxmoxRestorer(changes, marks, waiter, Power);
        Snapshots = new ProxmoxSnapshots(changes, waiter, inventory, restorer, logger);
        Backups = new ProxmoxBackups(changes, waiter, inventory, marks, restorer, backupStorageText, logger);
        Firewall = new ProxmoxFirewall(changes, inventory, logger);
        Reports = new ProxmoxReports(changes, inventory, marks, installation, plansText, time, logger);
    }

    /// <summary>True when the request started a mutation on the node.</summary>
    public bool HasChanged => _changes.HasChanged;

    private readonly ProxmoxChangeTracker _changes;

    /// <summary>Power control.</summary>
    public ProxmoxPowerControl Power { get; }

    /// <summary>Server lifecycle.</summary>
    public ProxmoxLifecycle Lifecycle { get; }

    /// <summary>Rollback snapshots.</summary>
    public ProxmoxSnapshots Snapshots { get; }

    /// <summary>Proxmox VE backups.</summary>
    public ProxmoxBackups Backups { get; }

    /// <summary>Firewall.</summary>
    public ProxmoxFirewall Firewall { get; }

    /// <summary>Reports.</summary>
    public ProxmoxReports Reports { get; }
}
