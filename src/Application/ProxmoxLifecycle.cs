using System.Diagnostics.CodeAnalysis;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Metadata;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
/// Carries out a hosting order's ordinary life on a Proxmox VE server. A
/// clone of the chosen template is the whole of what "create" means, and
/// deleting the clone is what terminate means. The rebuild gives the boot
/// disk back by destroying the clone and cloning the template all over
/// again; there is no snapshot to restore and no reinstall to ask for.
/// A lost answer to the delete can look exactly like one that never arrived,
/// and bridging that gap is what the remembered rebuild is for.
/// </summary>
internal sealed class ProxmoxLifecycle(
    IProxmoxApi api,
    ProxmoxWaiter waiter,
    ProxmoxInventory inventory,
    ProxmoxPowerControl power,
    ProxmoxTagWriter tags,
    IProxmoxMarks marks,
    string installation,
    string plansText,
    ProxmoxPlacementSettings placement,
    ProxmoxNetworkSettings network,
    ILogger logger)
{
    private const string RootUser = "root";

    public async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        VirtualServerCreateContext context,
        CancellationToken ct)
    {
        // The name is checked before the lookup, so an invalid name never matches an existing
        // machine.
        if (!ProxmoxNames.IsValid(context.Name))
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerNameInvalid);

        var machines = await api.ListMachinesAsync(ct);
        // A non-template machine that already has this exact name means an earlier create got at
        // least as far as the clone, so the order is resumed and not cloned twice.
        var owned = machines.Where(machine => !machine.IsTemplate && string.Equals(machine.Name, context.Name, StringComparison.Ordinal)).ToList();
        if (owned.Count > 0)
            return await ResumeAsync(owned, context, ct);

        if (!TryAccept(context.Plan.Name, context.RootPassword, out var plan, out var planRefusal))
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(planRefusal);

        if (!ProxmoxVmIds.TryParse(context.ImageId, out var templateVmid))
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerImageNotFound);
        var template = ProxmoxInventory.FindTemplate(machines, templateVmid);
        if (template is null)
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerImageNotFound);

        if (!ProxmoxPlacementSettings.OptionsAreValid(context.ProductOptions))
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerInvalidConfiguration);
        var target = placement.WithOptions(context.ProductOptions).Read();
        var provisioning = new ProxmoxProvisioning(plan.Sizing, plan.EffectiveLimits, network.Read());

        // The identifier is not reserved, so something may take it between
        // the order and the clone; then Proxmox refuses the clone.
        var vmid = await api.NextIdAsync(ct);
        var order = new ProxmoxCloneOrder(vmid, context.Name, ProxmoxMarkers.Description(installation, context.Service.ServiceId), target);
        var task = await api.CloneAsync(template.Node, template.Vmid, order, ct);
        // The clone task has to finish before the new identifier has a configuration to change.
        await waiter.WaitForTaskAsync(task, ct);

        // The clone's node comes from the placement, falling back to the template's node.
        await FinishAsync(target.NodeOf(template.Node), vmid, provisioning, context.RootPassword, context.SshPublicKey, ct);
        logger.LogInformation(ProxmoxLogMessages.Created, vmid, context.Service.ServiceId);
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(Instance(vmid));
    }

    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(VirtualServerRebuildContext context, CancellationToken ct)
    {
        if (!ProxmoxVmIds.TryParse(context.ImageId, out var templateVmid))
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerImageNotFound);
        if (!ProxmoxRootPasswords.IsAcceptable(context.RootPassword))
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerPasswordRejected);

        // A reference that does not parse cannot name a machine, so there is nothing to rebuild.
        if (!ProxmoxVmIds.TryParse(context.Service.ProvisioningRef, out var vmid))
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.NotFound();

        var machines = await api.ListMachinesAsync(ct);
        // Only the machine with this identifier is considered, and it counts only if it is marked
        // as this service's.
        var server = await inventory.FindOwnedAmongAsync(machines.Where(candidate => candidate.Vmid == vmid), context.Service.ServiceId, ct);
        var intent = await marks.ReadRebuildAsync(vmid, ct);
        // The template is looked up before branching, and a missing one matters only on the paths
        // that clone.
        var template = ProxmoxInventory.FindTemplate(machines, templateVmid);

        // With no machine but an intent on record, an earlier delete went through and only the
        // clone is left to do. Without an intent the service has nothing to rebuild. The
        // suspension check below needs a machine, so this path skips it.
        if (server is null)
            return intent is null ? ValueResult<VirtualServerRootPassword, PanelRefusalReason>.NotFound() : await CarryOnDeletedAsync(template, vmid, intent, context, ct);

        if (server.IsSuspended)
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerIsSuspended);

        // A not-ready machine with a remembered intent is a clone an earlier rebuild made but
        // never finished, so it is finished rather than deleted again. A ready machine goes
        // through a full replace even when an intent is still on record, and that intent is
        // overwritten.
        if (!server.IsReady && intent is not null)
        {
            // The work had reached the delete when the order stopped: what is
            // left is the clone, sized as the order remembered it, and its
            // installation marker is how it is known as this service's.
            var provisioning = ProvisioningFor(intent.Sizing);
            // A rebuild carries no SSH key, so none is passed on.
            await GuardRebuildAsync(vmid, context.Service.ServiceId,
                () => FinishAsync(server.Vm.Node, vmid, provisioning, context.RootPassword, null, ct));
        }
        else
        {
            // Only the full replace clones, so only it needs the template. Finishing an existing
            // clone goes ahead even when the image is gone.
            if (template is null)
                return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerImageNotFound);
            await ReplaceAsync(server, template, context, ct);
        }

        return await RebuiltAsync(vmid, context.Service.ServiceId, ct);
    }

    public async Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct)
    {
        var plan = FindPlan(context.Package.Name);
        if (plan is null)
            return PanelActionResult.Refused(PanelRefusalReason.VirtualServerPlanNotFound);

        var server = await inventory.FindOwnedAsync(context.Service, ct);
        if (server is null)
            return PanelActionResult.NotFound();
        if (server.IsSuspended)
            return PanelActionResult.Refused(PanelRefusalReason.VirtualServerIsSuspended);

        var boot = BootDiskOf(server.Config);
        // The disk only ever grows. A plan with a smaller disk leaves the current disk as it is.
        var growDisk = boot.SizeBytes < plan.DiskBytes;
        // Cores and MemoryMiB are nullable here, so a configuration that states neither never
        // compares equal, and that counts as a size change.
        var sizeMatches = server.Config.Cores == plan.Cores && server.Config.MemoryMiB == plan.MemoryMiB;
        // No network settings are passed, so a plan change rewrites the throttles in net0 but no
        // addressing.
        var limitsChange = LimitChange(server.Config, plan.EffectiveLimits, ProxmoxNetwork.None);
        // A pending restart means an earlier change stopped the machine and did not start it
        // again. Even with nothing else to change, the call is then not done yet.
        if (!growDisk && sizeMatches && limitsChange.IsEmpty && !server.IsRestartPending)
            return PanelActionResult.AlreadyDone();

        if (growDisk)
            await api.ResizeDiskAsync(server.Vm.Node, server.Vm.Vmid, boot.Key, ProxmoxSizes.ToGiBCeiling(plan.DiskBytes), ct);
        if (!sizeMatches || !limitsChange.IsEmpty)
        {
            // When only limits differ, cores and memory stay null and are not rewritten.
            var change = sizeMatches
                ? limitsChange
                : limitsChange with { Cores = plan.Cores, MemoryMiB = plan.MemoryMiB };
            await ChangeWhileStoppedAsync(server, change, ct);
        }
        else if (server.IsRestartPending)
        {
            await power.StartAfterChangeAsync(server, ct);
        }
        logger.LogInformation(ProxmoxLogMessages.PlanChanged, server.Vm.Vmid, context.Service.ServiceId);
        return PanelActionResult.Done();
    }

    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelChangePasswordContext context,
        CancellationToken ct)
    {
        if (!ProxmoxRootPasswords.IsAcceptable(context.NewPassword))
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerPasswordRejected);

        var server = await inventory.FindOwnedAsync(context.Service, ct);
        if (server is null)
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.NotFound();
        if (server.IsSuspended)
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerIsSuspended);

        // The password goes in through the cloud-init settings, and a machine that was stopped
        // stays stopped with it.
        var change = new ProxmoxConfigChange(CloudInitPassword: context.NewPassword, CloudInitUser: RootUser);
        await ChangeWhileStoppedAsync(server, change, ct);
        logger.LogInformation(ProxmoxLogMessages.PasswordChanged, server.Vm.Vmid, context.Service.ServiceId);
        // Nothing is generated, so no password is handed back.
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Done(new VirtualServerRootPassword(null));
    }

    public async Task<PanelActionResult> TerminateAsync(PanelTerminateContext context, CancellationToken ct)
    {
        var server = await inventory.FindOwnedAsync(context.Service, ct);
        if (server is null)
        {
            // A machine destroyed by hand leaves the record of what it held
            // behind with it; the rebuild that never came is gone with it.
            if (ProxmoxVmIds.TryParse(context.Service.ProvisioningRef, out var ownerless))
                await marks.ClearAllAsync(ownerless, ct);
            return PanelActionResult.AlreadyDone();
        }

        // Destroying — the moment the machine and its disks are gone for
        // good — cannot be told apart from running when the state could not
        // be established, so nothing is done about that moment.
        if (server.Vm.Power == ProxmoxPower.Other)
            return PanelActionResult.Refused(PanelRefusalReason.VirtualServerInvalidConfiguration);

        // The machine is stopped before it is deleted.
        await power.EnsureStoppedAsync(server.Vm, ct);
        await DeleteAsync(server.Vm, ct);
        // Marks are cleared only after the delete has finished, so a failed delete keeps them for
        // a retry.
        await marks.ClearAllAsync(server.Vm.Vmid, ct);
        logger.LogInformation(ProxmoxLogMessages.Terminated, server.Vm.Vmid, context.Service.ServiceId);
        return PanelActionResult.Done();
    }

    private async Task ReplaceAsync(ProxmoxServer server, ProxmoxVm template, VirtualServerRebuildContext context, CancellationToken ct)
    {
        // Sizing and name are captured while the old machine can still be read. SizingOf throws on
        // an unreadable configuration before anything is stopped or destroyed.
        var intent = new ProxmoxRebuildIntent(SizingOf(server), server.Vm.Name);
        // The rebuild takes the base placement without the product options that create applies.
        var target = placement.Read();
        var provisioning = ProvisioningFor(intent.Sizing);
        await power.EnsureStoppedAsync(server.Vm, ct);

        // Written before the delete: a failure that cannot be read any more
        // defeats the reason the intent exists, and one written in vain is
        // flipped back the moment the work finishes.
        await marks.RecordRebuildAsync(server.Vm.Vmid, intent, ct);
        await GuardRebuildAsync(server.Vm.Vmid, context.Service.ServiceId,
            async () =>
            {
                // The new clone reuses the deleted machine's identifier, so the service's
                // reference to it keeps pointing at the rebuilt machine.
                await DeleteAsync(server.Vm, ct);
                await CloneAndFinishAsync(template, server.Vm.Vmid, intent, provisioning, target, context, ct);
            });
    }

    private async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> CarryOnDeletedAsync(
        ProxmoxVm? template,
        int vmid,
        ProxmoxRebuildIntent intent,
        VirtualServerRebuildContext context,
        CancellationToken ct)
    {
        if (template is null)
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerImageNotFound);
        var target = placement.Read();
        var provisioning = ProvisioningFor(intent.Sizing);
        await GuardRebuildAsync(vmid, context.Service.ServiceId,
            () => CloneAndFinishAsync(template, vmid, intent, provisioning, target, context, ct));
        return await RebuiltAsync(vmid, context.Service.ServiceId, ct);
    }

    private async Task CloneAndFinishAsync(
        ProxmoxVm template,
        int vmid,
        ProxmoxRebuildIntent intent,
        ProxmoxProvisioning provisioning,
        ProxmoxPlacement placement,
        VirtualServerRebuildContext context,
        CancellationToken ct)
    {
        var description = ProxmoxMarkers.Description(installation, context.Service.ServiceId);
        // The old machine's name is reused from the intent, because the rebuild order carries no
        // name.
        var order = new ProxmoxCloneOrder(vmid, intent.Name, description, placement);
        var task = await api.CloneAsync(template.Node, template.Vmid, order, ct);
        await waiter.WaitForTaskAsync(task, ct);

        // The new machine has none of the old one's tags, so the Renrelia
        // mark is written afresh as part of the work.
        await FinishAsync(placement.NodeOf(template.Node), vmid, provisioning, context.RootPassword, null, ct);
    }

    private async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuiltAsync(int vmid, int serviceId, CancellationToken ct)
    {
        // The intent is cleared only here, after the work succeeded. Any failure before this
        // leaves it for the next attempt.
        await marks.ClearRebuildAsync(vmid, ct);
        logger.LogInformation(ProxmoxLogMessages.Rebuilt, vmid, serviceId);
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Done(new VirtualServerRootPassword(null));
    }

    /// <summary>
    /// Turns an error part-way through a rebuild's delete and clone into one
    /// that says the base server is gone. Cancellation is left alone:
    /// whatever stopped here may have succeeded on the node, so nothing is
    /// cleaned up and the record of what was being rebuilt waits for the
    /// next attempt.
    /// </summary>
    private async Task GuardRebuildAsync(int vmid, int serviceId, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
            logger.LogError(ProxmoxLogMessages.RebuildIncomplete, vmid, serviceId);
            throw;
        }
        catch (Exception exception)
        {
            logger.LogError(ProxmoxLogMessages.RebuildIncomplete, vmid, serviceId);
            throw new ProxmoxRebuildIncompleteException(vmid, serviceId, exception);
        }
    }

    /// <summary>
    /// Carries on with a creation an earlier attempt began — either by
    /// creating the machine or by a host retry after the plugin had written
    /// one — whose machine is still empty when its configuration is missing.
    /// The plan that order was made against is read again from the catalogue,
    /// and the root password accompanies the retry, so finishing narrows
    /// nothing of either.
    /// </summary>
    private async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> ResumeAsync(IReadOnlyList<ProxmoxVm> holders, VirtualServerCreateContext context, CancellationToken ct)
    {
        var server = await inventory.FindOwnedAmongAsync(holders, context.Service.ServiceId, ct);

        // Other machines share the name, but none carries this service's
        // mark; claiming one or creating another beside them would each be
        // a betrayal, so the name is refused.
        if (server is null)
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(PanelRefusalReason.VirtualServerNameInvalid);

        // A ready machine is reported as done without checking the plan or password again.
        if (!server.IsReady)
        {
            if (!TryAccept(context.Plan.Name, context.RootPassword, out var plan, out var refusal))
                return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(refusal);
            var provisioning = new ProxmoxProvisioning(plan.Sizing, plan.EffectiveLimits, network.Read());
            await FinishAsync(server.Vm.Node, server.Vm.Vmid, provisioning, context.RootPassword, context.SshPublicKey, ct);
        }

        // The result is AlreadyDone even when this call had to finish the machine.
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.AlreadyDone(Instance(server.Vm.Vmid));
    }

    /// <summary>
    /// Gives the clone the machine the order asked for; provisioning a clone
    /// moves its root password and key on for the very first boot.
    /// </summary>
    private async Task FinishAsync(string node, int vmid, ProxmoxProvisioning provisioning, string? password, string? sshPublicKey, CancellationToken ct)
    {
        var sizing = provisioning.Sizing;
        // The clone holds a lock until its task settles, and the configuration read here is the
        // one after the lock is released.
        var config = await waiter.WaitForUnlockAsync(node, vmid, ct);
        var boot = BootDiskOf(config);
        // The disk is only grown and never shrunk to the plan's size.
        if (boot.SizeBytes < sizing.DiskBytes)
            await api.ResizeDiskAsync(node, vmid, boot.Key, ProxmoxSizes.ToGiBCeiling(sizing.DiskBytes), ct);

        var change = LimitChange(config, provisioning.Limits, provisioning.Network) with
        {
            Cores = sizing.Cores,
            MemoryMiB = sizing.MemoryMiB,
            CloudInitUser = RootUser,
            CloudInitPassword = password,
            SshPublicKey = sshPublicKey,
        };
        await api.ChangeConfigAsync(node, vmid, change, ct);
        await power.EnsureRunningAsync(node, vmid, ct);
        // The tag goes on last, so a machine that carries it has already been resized, configured
        // and started.
        await tags.AddAsync(node, vmid, config.Tags, ProxmoxMarkers.ManagedTag(installation), ct);
    }

    /// <summary>
    /// The sizing's catalogued limits, network and first-boot settings, so
    /// the machine carries to a clone just as it carries into one.
    /// </summary>
    private ProxmoxProvisioning ProvisioningFor(ProxmoxSizing sizing)
    {
        // MemoryMiB is widened to bytes in long arithmetic because 2048 MiB times 1048576 is
        // 2147483648, one past int.MaxValue. When no catalogued plan matches the remembered
        // sizing, the clone gets no limits rather than a refusal.
        var plan = ProxmoxPlanCatalogue.Parse(plansText).MatchPlan(sizing.Cores, sizing.MemoryMiB * ProxmoxSizes.BytesPerMiB, sizing.DiskBytes);
        return new ProxmoxProvisioning(sizing, plan?.EffectiveLimits ?? ProxmoxPlanLimits.None, network.Read());
    }

    /// <summary>
    /// The change that takes the plan's limits up exactly as the machine
    /// holds them now: rebuilt from its own network line and disk entry, and
    /// a limit Proxmox already states unchanged stated unchanged. Proxmox VE
    /// stores a throttle above zero; the plan writes none as zero, so a zero
    /// limit here is the catalogue's reset and is as much a change as any
    /// other.
    /// </summary>
    private static ProxmoxConfigChange LimitChange(ProxmoxVmConfig config, ProxmoxPlanLimits limits, ProxmoxNetwork network)
    {
        var net0 = config.Net0 is null ? null : ProxmoxNetworkInterface.With(config.Net0, network, limits.NetRateMBps);
        var bootSpec = config.BootDiskSpec is null ? null : ProxmoxDiskLimits.With(config.BootDiskSpec, limits);
        // Each null in the change means the value already matches and is left alone.
        var cpuLimit = limits.CpuLimit == config.CpuLimit ? null : limits.CpuLimit;
        var cpuUnits = limits.CpuUnits == config.CpuUnits ? null : limits.CpuUnits;
        // Comparison is ordinal, so a line that differs only in spacing or case still counts as
        // changed.
        var netChanged = net0 is not null && !string.Equals(net0, config.Net0, StringComparison.Ordinal) ? net0 : null;
        // The disk key is sent only together with a changed spec.
        var diskChanged = bootSpec is not null && !string.Equals(bootSpec, config.BootDiskSpec, StringComparison.Ordinal);
        return new ProxmoxConfigChange(
            Net0: netChanged,
            DiskKey: diskChanged ? config.BootDisk?.Key : null,
            DiskSpec: diskChanged ? bootSpec : null,
            CpuLimit: cpuLimit,
            CpuUnits: cpuUnits,
            IpConfig: network.IpConfig,
            Nameserver: network.Nameserver,
            SearchDomain: network.SearchDomain);
    }

    /// <summary>
    /// Stops the machine only if it is running, applies the change, and
    /// starts it again afterwards only if it had been running — a cold
    /// machine stays cold.
    /// </summary>
    private async Task ChangeWhileStoppedAsync(ProxmoxServer server, ProxmoxConfigChange change, CancellationToken ct)
    {
        // Whether to start again afterwards is the stop's answer about whether the machine had
        // been running.
        var restart = await power.StopForChangeAsync(server, ct);
        await api.ChangeConfigAsync(server.Vm.Node, server.Vm.Vmid, change, ct);
        if (restart)
            await power.StartAfterChangeAsync(server, ct);
    }

    private async Task DeleteAsync(ProxmoxVm machine, CancellationToken ct)
    {
        var task = await api.DeleteAsync(machine.Node, machine.Vmid, ct);
        await waiter.WaitForTaskAsync(task, ct);
    }

    private ProxmoxPlan? FindPlan(string name) => ProxmoxPlanCatalogue.Parse(plansText).Find(name);

    /// <summary>
    /// A plan offered by its name only sizes anything while the catalogue
    /// still states it; the name is what the customer chose, and only numbers
    /// the operator wrote are ever acted on.
    /// </summary>
    private bool TryAccept(
        string planName,
        string? password,
        [NotNullWhen(true)] out ProxmoxPlan? plan,
        out PanelRefusalReason reason)
    {
        plan = FindPlan(planName);
        reason = default;
        // The plan is checked before the password, so an unknown plan is reported even when the
        // password is also unacceptable.
        if (plan is null)
        {
            reason = PanelRefusalReason.VirtualServerPlanNotFound;
            return false;
        }

        if (!ProxmoxRootPasswords.IsAcceptable(password))
        {
            reason = PanelRefusalReason.VirtualServerPasswordRejected;
            return false;
        }

        return true;
    }

    /// <summary>
    /// A configuration with no readable boot disk throws instead of guessing a disk to resize.
    /// </summary>
    private static ProxmoxDisk BootDiskOf(ProxmoxVmConfig config) => config.BootDisk
        ?? throw new ProxmoxConfigUnreadableException(ProxmoxConfigUnreadableException.NoBootDisk);

    private static ProxmoxSizing SizingOf(ProxmoxServer server)
    {
        var disk = BootDiskOf(server.Config);
        return new ProxmoxSizing(
            server.Config.Cores ?? throw new ProxmoxConfigUnreadableException(ProxmoxConfigUnreadableException.NoSize),
            server.Config.MemoryMiB ?? throw new ProxmoxConfigUnreadableException(ProxmoxConfigUnreadableException.NoSize),
            disk.SizeBytes);
    }

    private static VirtualServerInstance Instance(int vmid) => new VirtualServerInstance(ProxmoxVmIds.Format(vmid));
}
