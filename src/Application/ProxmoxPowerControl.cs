using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application
{
    /// <summary>
    /// The power transitions of one machine. Every action first checks that the service owns the machine,
    /// and actions are idempotent for the repeated request.
    /// </summary>
    internal sealed class ProxmoxPowerControl
    {
        private readonly IProxmoxApi _api;
        private readonly ProxmoxWaiter _waiter;
        private readonly ProxmoxInventory _inventory;
        private readonly IProxmoxMarks _marks;
        private readonly ILogger _logger;

        /// <summary>Wires the actions to the platform client, the waiter, the inventory, the mark store, and the log.</summary>
        public ProxmoxPowerControl(
            IProxmoxApi api,
            ProxmoxWaiter waiter,
            ProxmoxInventory inventory,
            IProxmoxMarks marks,
            ILogger logger)
        {
            _api = api;
            _waiter = waiter;
            _inventory = inventory;
            _marks = marks;
            _logger = logger;
        }

        /// <summary>Starts the machine; a machine that already runs is already done, not an error.</summary>
        public async Task<PanelActionResult> StartAsync(PanelService service, CancellationToken ct)
        {
            // An unknown machine and one the service does not own both answer NotFound.
            ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
            if (server is null)
            {
                return PanelActionResult.NotFound();
            }

            // Suspension is checked before the power state, so a suspended machine that runs is
            // refused, not answered as already done.
            if (server.IsSuspended)
            {
                return PanelActionResult.Refused(PanelRefusalReason.Suspended);
            }

            if (server.Vm.Power == ProxmoxPower.Running)
            {
                return PanelActionResult.AlreadyDone();
            }

            // A power state outside Running and Stopped is refused instead of guessing whether a
            // start is safe.
            if (server.Vm.Power == ProxmoxPower.Other)
            {
                return PanelActionResult.Refused(PanelRefusalReason.InvalidPayload);
            }

            await StartMachineAsync(server.Vm.Node, server.Vm.Vmid, ct);
            _logger.LogInformation(ProxmoxLogMessages.Started, server.Vm.Vmid, service.ServiceId);
            return PanelActionResult.Done();
        }

        /// <summary>Stops the machine; a machine that does not run is already done, and stops with no question.</summary>
        public async Task<PanelActionResult> StopAsync(PanelService service, CancellationToken ct)
        {
            ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
            if (server is null)
            {
                return PanelActionResult.NotFound();
            }

            // An explicit stop also drops a restart that an earlier change left pending, even when
            // nothing had to be stopped.
            if (server.Vm.Power == ProxmoxPower.Stopped)
            {
                await _marks.ClearAsync(server.Vm.Vmid, ProxmoxMark.RestartPending, ct);
                return PanelActionResult.AlreadyDone();
            }

            if (server.Vm.Power == ProxmoxPower.Other)
            {
                return PanelActionResult.Refused(PanelRefusalReason.InvalidPayload);
            }

            await EnsureStoppedAsync(server.Vm, ct);
            // This runs only after the stop is confirmed. If the shutdown task fails, the restart
            // mark stays in place.
            await _marks.ClearAsync(server.Vm.Vmid, ProxmoxMark.RestartPending, ct);
            _logger.LogInformation(ProxmoxLogMessages.Stopped, server.Vm.Vmid, service.ServiceId);
            return PanelActionResult.Done();
        }

        /// <summary>Reboots the machine; it must be running, the platform reboots it itself.</summary>
        public async Task<PanelActionResult> RebootAsync(PanelService service, CancellationToken ct)
        {
            ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
            if (server is null)
            {
                return PanelActionResult.NotFound();
            }

            if (server.IsSuspended)
            {
                return PanelActionResult.Refused(PanelRefusalReason.Suspended);
            }

            // Reboot never starts a machine. A stopped machine, or one in an unknown state, is
            // refused.
            if (server.Vm.Power != ProxmoxPower.Running)
            {
                return PanelActionResult.Refused(PanelRefusalReason.InvalidPayload);
            }

            // Done is reported only after the platform's task finishes.
            ProxmoxTask task = await _api.RebootAsync(server.Vm.Node, server.Vm.Vmid, ct);
            await _waiter.WaitForTaskAsync(task, ct);
            _logger.LogInformation(ProxmoxLogMessages.Restarted, server.Vm.Vmid, service.ServiceId);
            return PanelActionResult.Done();
        }

        /// <summary>
        /// Suspends: the mark and a halted machine in one action. The mark goes down first, so a
        /// control client still sees "suspended" while the machine winds down; a second call finds nothing left
        /// to do and answers already done.
        /// </summary>
        public async Task<PanelActionResult> SuspendAsync(PanelService service, CancellationToken ct)
        {
            ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
            if (server is null)
            {
                return PanelActionResult.NotFound();
            }

            // Only the mark together with a stopped machine counts as done. A marked machine that
            // runs again is shut down once more.
            if (server.IsSuspended && server.Vm.Power == ProxmoxPower.Stopped)
            {
                await _marks.ClearAsync(server.Vm.Vmid, ProxmoxMark.RestartPending, ct);
                return PanelActionResult.AlreadyDone();
            }

            if (server.Vm.Power == ProxmoxPower.Other)
            {
                return PanelActionResult.Refused(PanelRefusalReason.InvalidPayload);
            }

            // Setting the mark first keeps the machine reported as suspended during the shutdown.
            // If the stop fails, a retry finds the mark and stops again.
            await _marks.SetAsync(server.Vm.Vmid, ProxmoxMark.Suspended, ct);
            // Dropping the restart mark stops a later change from starting a suspended machine.
            await _marks.ClearAsync(server.Vm.Vmid, ProxmoxMark.RestartPending, ct);
            await EnsureStoppedAsync(server.Vm, ct);
            _logger.LogInformation(ProxmoxLogMessages.Suspended, server.Vm.Vmid, service.ServiceId);
            return PanelActionResult.Done();
        }

        /// <summary>
        /// Unsuspends by removing the mark; a machine that is not suspended is already done.
        /// </summary>
        public async Task<PanelActionResult> UnsuspendAsync(PanelService service, CancellationToken ct)
        {
            ProxmoxServer? server = await _inventory.FindOwnedAsync(service, ct);
            if (server is null)
            {
                return PanelActionResult.NotFound();
            }

            // Only the mark is checked. A machine that is not marked answers already done whatever
            // its power state.
            if (!server.IsSuspended)
            {
                return PanelActionResult.AlreadyDone();
            }

            // Removing the mark does not start the machine. It stays in the power state the
            // suspension left.
            await _marks.ClearAsync(server.Vm.Vmid, ProxmoxMark.Suspended, ct);
            _logger.LogInformation(ProxmoxLogMessages.Unsuspended, server.Vm.Vmid, service.ServiceId);
            return PanelActionResult.Done();
        }

        /// <summary>Brings a machine to the Stopped state and waits for the platform to confirm it.</summary>
        public async Task EnsureStoppedAsync(ProxmoxVm machine, CancellationToken ct)
        {
            // This uses the power state the caller already read, not a fresh status.
            if (machine.Power == ProxmoxPower.Stopped)
            {
                return;
            }

            if (machine.Power == ProxmoxPower.Other)
            {
                // An unknown state throws, so callers never wait on a shutdown that was not sent.
                throw new ProxmoxMachineStateException();
            }

            ProxmoxTask task = await _api.ShutdownAsync(machine.Node, machine.Vmid, ct);
            await _waiter.WaitForTaskAsync(task, ct);
        }

        /// <summary>Starts a machine only when it does not run already.</summary>
        public async Task EnsureRunningAsync(string node, int vmid, CancellationToken ct)
        {
            // A fresh status is read here because a change may have altered the state since the
            // machine was loaded.
            ProxmoxVmStatus status = await _api.GetStatusAsync(node, vmid, ct);
            if (status.Power == ProxmoxPower.Running)
            {
                return;
            }

            await StartMachineAsync(node, vmid, ct);
        }

        /// <summary>The OS reinstall and resize share one stop: mark the machine when it ran, then make sure it stopped.</summary>
        public async Task<bool> StopForChangeAsync(ProxmoxServer server, CancellationToken ct)
        {
            // The mark is written before the stop, so an interrupted change still records that the
            // machine was running.
            if (server.Vm.Power == ProxmoxPower.Running)
            {
                await _marks.SetAsync(server.Vm.Vmid, ProxmoxMark.RestartPending, ct);
            }

            await EnsureStoppedAsync(server.Vm, ct);
            // This uses the power read before the stop. It is true when the machine ran then, or
            // when an earlier interrupted change left the mark.
            return server.Vm.Power == ProxmoxPower.Running || server.IsRestartPending;
        }

        /// <summary>Starts the machine after a change and removes the restart mark; both are a no-op when unset.</summary>
        public async Task StartAfterChangeAsync(ProxmoxServer server, CancellationToken ct)
        {
            // The machine starts first and the mark is cleared after. A failed start leaves the
            // mark in place for a retry.
            await EnsureRunningAsync(server.Vm.Node, server.Vm.Vmid, ct);
            await _marks.ClearAsync(server.Vm.Vmid, ProxmoxMark.RestartPending, ct);
        }

        /// <summary>Starts one machine and waits until the platform confirms it.</summary>
        private async Task StartMachineAsync(string node, int vmid, CancellationToken ct)
        {
            ProxmoxTask task = await _api.StartAsync(node, vmid, ct);
            await _waiter.WaitForTaskAsync(task, ct);
        }
    }
}
