using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application
{
    /// <summary>
    /// The read-only reads and the connection test: every method observes the platform without changing it.
    /// </summary>
    internal sealed class ProxmoxReports
    {
        /// <summary>The page size of one account listing.</summary>
        public const int ServersPerPage = 50;

        /// <summary>The scale between a fraction and a percentage.</summary>
        private const double PercentFactor = 100.0;

        /// <summary>The failure message when a device reports a power state the plugin does not know.</summary>
        private const string UnknownPowerMessage = "The power state is not one the plugin knows.";

        /// <summary>The lowest percentage a usage report carries.</summary>
        private const double MinPercent = 0.0;

        /// <summary>The highest percentage a usage report carries.</summary>
        private const double MaxPercent = 100.0;

        private readonly IProxmoxApi _api;
        private readonly ProxmoxInventory _inventory;
        private readonly IProxmoxMarks _marks;
        private readonly string _installation;
        private readonly string _plansText;
        private readonly TimeProvider _time;
        private readonly ILogger _logger;

        /// <summary>
        /// Wires the reads to the platform client, the inventory, the mark store, the installation's tag namespace,
        /// the plan text, the clock, and the log.
        /// </summary>
        public ProxmoxReports(
            IProxmoxApi api,
            ProxmoxInventory inventory,
            IProxmoxMarks marks,
            string installation,
            string plansText,
            TimeProvider time,
            ILogger logger)
        {
            _api = api;
            _inventory = inventory;
            _marks = marks;
            _installation = installation;
            _plansText = plansText;
            _time = time;
            _logger = logger;
        }

        /// <summary>The boot images the panel offers: the platform's templates, ordered by their identifier.</summary>
        public async Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(CancellationToken ct)
        {
            IReadOnlyList<ProxmoxVm> machines = await _api.ListMachinesAsync(ct);
            List<VirtualServerImage> images = [.. machines
                .Where(machine => machine.IsTemplate)
                .OrderBy(machine => machine.Vmid)
                .Select(machine => new VirtualServerImage(ProxmoxVmIds.Format(machine.Vmid), DisplayName(machine)))];
            return ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Done(images);
        }

        /// <summary>
        /// One page of the accounts this module manages: the tag namespace the operator chose keeps unrelated
        /// machines out, and the platform's <c>vmid</c> order gives the keyset cursor a stable order.
        /// </summary>
        public async Task<PanelAccountListResult> ListServersAsync(string? cursor, CancellationToken ct)
        {
            // With no cursor, every positive vmid qualifies, so the first page starts at the
            // lowest.
            int after = 0;
            // A malformed cursor is refused rather than silently restarting from the first page.
            if (cursor is not null && !ProxmoxVmIds.TryParse(cursor, out after))
            {
                return PanelAccountListResult.Refused(PanelRefusalReason.InvalidPayload);
            }

            // The plan text is parsed on every listing, so each page matches against the current
            // plans.
            ProxmoxPlanCatalogue catalogue = ProxmoxPlanCatalogue.Parse(_plansText);
            IReadOnlyList<ProxmoxVm> machines = await _api.ListMachinesAsync(ct);
            List<ProxmoxVm> window = [.. machines
                .Where(machine => ProxmoxMarkers.IsManaged(machine.Tags, _installation) && machine.Vmid > after)
                .OrderBy(machine => machine.Vmid)
                .Take(ServersPerPage + 1)];

            List<PanelAccount> accounts = [];
            foreach (ProxmoxVm machine in window.Take(ServersPerPage))
            {
                // This is one mark read per account, so up to 50 per page.
                bool suspended = await _marks.IsSetAsync(machine.Vmid, ProxmoxMark.Suspended, ct);
                accounts.Add(new PanelAccount(
                    ProxmoxVmIds.Format(machine.Vmid),
                    machine.Name,
                    suspended ? PanelAccountStatus.Suspended : PanelAccountStatus.Active,
                    catalogue.Match(machine.Cores, machine.MemoryBytes, machine.DiskBytes),
                    null));
            }

            // The cursor is the last vmid returned, not the extra one. The next page filters on
            // vmid greater than it. For example, with 51 in the window, vmids 101–150 are
            // returned, next is "150", and the following page starts at 151.
            string? next = window.Count > ServersPerPage ? ProxmoxVmIds.Format(window[ServersPerPage - 1].Vmid) : null;
            return PanelAccountListResult.Page(accounts, next);
        }

        /// <summary>
        /// The live figures of one machine: CPU in percent, memory used and its limit, the disk limit, and the
        /// traffic the platform reports against the limit of the matching plan.
        /// </summary>
        public async Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetUsageAsync(
            PanelService service,
            CancellationToken ct)
        {
            ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
            if (server is null)
            {
                return ValueResult<VirtualServerUsage, PanelRefusalReason>.NotFound();
            }

            ProxmoxVmStatus status = await _api.GetStatusAsync(server.Vm.Node, server.Vm.Vmid, ct);
            // Traffic may be null when the platform reports none. The report then carries no
            // traffic figure.
            long? traffic = ProxmoxTraffic.TotalBytes(await _api.GetTrafficAsync(server.Vm.Node, server.Vm.Vmid, ct));
            ProxmoxPlan? plan = ProxmoxPlanCatalogue.Parse(_plansText)
                .MatchPlan(server.Config.Cores, server.Config.MemoryMiB * ProxmoxSizes.BytesPerMiB, server.Config.BootDisk?.SizeBytes);
            return ValueResult<VirtualServerUsage, PanelRefusalReason>.Done(new VirtualServerUsage(
                PowerStateOf(server, status),
                PercentOf(status.CpuFraction),
                status.MemoryUsedBytes,
                status.MemoryLimitBytes,
                null,
                status.DiskLimitBytes,
                traffic,
                plan?.EffectiveLimits.TrafficBytes,
                _time.GetUtcNow()));
        }

        /// <summary>
        /// Whether the panel reaches the platform and its token reads this installation: a successful read is the
        /// only evidence, a refused token answers AccessDenied, and any other failure answers OutOfService.
        /// </summary>
        public async Task<PanelConnectionTestResult> TestAsync(int serverId, CancellationToken ct)
        {
            try
            {
                string version = await _api.GetVersionAsync(ct);
                // This uses the same tag rule as the listing, so the count equals the accounts the
                // pages would return.
                int managed = (await _api.ListMachinesAsync(ct)).Count(machine =>
                    ProxmoxMarkers.IsManaged(machine.Tags, _installation));
                return PanelConnectionTestResult.Connected(version, managed);
            }
            catch (ProxmoxAccessDeniedException)
            {
                return PanelConnectionTestResult.Failed(PanelConnectionOutcome.AccessDenied);
            }
            catch (Exception error) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(
                    ProxmoxLogMessages.ConnectionTestFailed, serverId, error.GetType().Name);
                return PanelConnectionTestResult.Failed(PanelConnectionOutcome.OutOfService);
            }
        }

        /// <summary>The machine's name, falling back to its identifier where the platform stores none.</summary>
        private static string DisplayName(ProxmoxVm machine) =>
            string.IsNullOrWhiteSpace(machine.Name) ? ProxmoxVmIds.Format(machine.Vmid) : machine.Name;

        /// <summary>The power state a suspended, locked, or otherwise reported machine answers.</summary>
        private static VirtualServerPowerState? PowerStateOf(ProxmoxServer server, ProxmoxVmStatus status)
        {
            // Precedence runs suspended, then locked, then the platform's power state.
            if (server.IsSuspended)
            {
                return VirtualServerPowerState.Suspended;
            }

            if (server.Config.IsLocked)
            {
                return VirtualServerPowerState.Locked;
            }

            return status.Power switch
            {
                ProxmoxPower.Running => VirtualServerPowerState.Running,
                ProxmoxPower.Stopped => VirtualServerPowerState.Stopped,
                ProxmoxPower.Other => null,
                _ => throw new InvalidOperationException(UnknownPowerMessage),
            };
        }

        /// <summary>A fraction as a percentage, clamped to zero to one hundred; none where the platform reports none.</summary>
        private static double? PercentOf(double? fraction) =>
            fraction is { } value ? Math.Clamp(value * PercentFactor, MinPercent, MaxPercent) : null;
    }
}
