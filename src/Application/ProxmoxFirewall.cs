/*
 * Reads and replaces the firewall rules of the VM that the inventory finds as the service's own.
 * SetRulesAsync normalizes and checks the wanted rules, finds the server, and refuses it when
 * suspended. It then turns on the NIC-level filter and the guest's firewall options where they are
 * off. Next it diffs the rules now applied against the wanted ones through ProxmoxFirewallPlan,
 * deleting before adding. It reports AlreadyDone only when none of these steps wrote anything.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>The firewall of a plugin-owned server (<see cref="ProxmoxInventory"/>).</summary>
internal sealed class ProxmoxFirewall
{
    private readonly IProxmoxApi _api;
    private readonly ILogger _logger;
    private readonly ProxmoxInventory _inventory;

    public ProxmoxFirewall(IProxmoxApi api, ProxmoxInventory inventory, ILogger logger)
    {
        _api = api;
        _inventory = inventory;
        _logger = logger;
    }

    /// <summary>The firewall rules applied to the service's server.</summary>
    public async Task<ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>> GetRulesAsync(
        PanelService service, CancellationToken ct)
    {
        // A null here covers both a ProvisioningRef that does not parse as a VM id and a VM
        // without the service's marker; both become NotFound.
        ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
        if (server is null)
        {
            return ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>.NotFound();
        }

        IReadOnlyList<ProxmoxFirewallEntry> entries = await _api.ListFirewallRulesAsync(server.Vm.Node, server.Vm.Vmid, ct);

        // Entries with no rule are dropped, and the rest are normalized the same way SetRulesAsync
        // normalizes its input, so rules read back compare like the ones that were set.
        return ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>.Done(
            entries.Select(entry => entry.Rule)
                .OfType<VirtualServerFirewallRule>()
                .Select(ProxmoxFirewallPlan.Normalize)
                .ToList());
    }

    /// <summary>Replaces the firewall rules of the service's server with the given ones.</summary>
    public async Task<PanelActionResult> SetRulesAsync(
        PanelService service, IReadOnlyList<VirtualServerFirewallRule> rules, CancellationToken ct)
    {
        // Normalizing and checking come before any API call, so invalid input is refused even when
        // the server does not exist.
        var wanted = rules.Select(ProxmoxFirewallPlan.Normalize).ToList();
        if (ProxmoxFirewallRuleCheck.AreValid(wanted) is false)
        {
            return PanelActionResult.Refused(PanelRefusalReason.InvalidInput);
        }

        ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
        if (server is null)
        {
            return PanelActionResult.NotFound();
        }

        if (server.IsSuspended)
        {
            return PanelActionResult.Refused(PanelRefusalReason.Suspended);
        }

        // Each helper returns true only when it made a write; both results feed the AlreadyDone
        // check below.
        bool changedInterface = await EnsureInterfaceFilteredAsync(server, ct);
        bool changedOptions = await EnsureOpenPoliciesAsync(server, ct);

        IReadOnlyList<ProxmoxFirewallEntry> applied = await _api.ListFirewallRulesAsync(server.Vm.Node, server.Vm.Vmid, ct);
        // The plan's delete positions refer to this listing, so it is read after the interface and
        // option writes and just before the deletes.
        ProxmoxFirewallPlan plan = ProxmoxFirewallPlan.Between(applied, wanted);

        foreach (int position in plan.Delete)
        {
            await _api.DeleteFirewallRuleAsync(server.Vm.Node, server.Vm.Vmid, position, ct);
        }

        foreach (VirtualServerFirewallRule rule in plan.Add)
        {
            await _api.AddFirewallRuleAsync(server.Vm.Node, server.Vm.Vmid, rule, ct);
        }

        // For example, an already filtered NIC, open options and an empty plan give AlreadyDone
        // rather than Done.
        if (!changedInterface && !changedOptions && plan.IsEmpty)
        {
            return PanelActionResult.AlreadyDone();
        }

        _logger.LogInformation(ProxmoxLogMessages.FirewallChanged, server.Vm.Vmid, service.ServiceId);
        return PanelActionResult.Done();
    }

    /// <summary>Adds the interface-level filter if the NIC's own <c>firewall</c> is off.</summary>
    private async Task<bool> EnsureInterfaceFilteredAsync(ProxmoxServer server, CancellationToken ct)
    {
        // With no net0 there is no interface to filter, so this counts as no change.
        string? net0 = server.Config.Net0;
        if (net0 is null)
        {
            return false;
        }

        string filtered = ProxmoxNetworkInterface.WithFirewall(net0);
        // An equal string means the NIC's firewall was already on, so no config write is needed.
        if (string.Equals(filtered, net0, StringComparison.Ordinal))
        {
            return false;
        }

        await _api.ChangeConfigAsync(server.Vm.Node, server.Vm.Vmid, new ProxmoxConfigChange(Net0: filtered), ct);
        return true;
    }

    /// <summary>Opens the guest's firewall options if they are not open yet.</summary>
    private async Task<bool> EnsureOpenPoliciesAsync(ProxmoxServer server, CancellationToken ct)
    {
        ProxmoxFirewallOptions options = await _api.GetFirewallOptionsAsync(server.Vm.Node, server.Vm.Vmid, ct);
        if (options.IsOpen)
        {
            return false;
        }

        await _api.OpenFirewallAsync(server.Vm.Node, server.Vm.Vmid, ct);
        return true;
    }
}
