/*
 * Connects the panel's virtual-server, snapshot, backup, firewall and provisioning plugin calls to
 * a Proxmox VE node. Most public operations pass the server connection and a delegate to RunAsync
 * or RunActionAsync. That delegate calls one part of a ProxmoxSession (Lifecycle, Power,
 * Snapshots, Backups, Firewall or Reports), and SessionForAsync builds a new session for each
 * call. RunAsync turns a missing API client, or a rejected token on an unchanged session, into a
 * NotApplicable refusal of the caller's own result type. RunActionAsync also reports a task
 * timeout as pending. Plan listing and console requests never contact the node, and a setting on
 * the server connection overrides plugin configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure;
using Renrelia.Hostpanel.Plugins.Proxmox.Infrastructure.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

/// <summary>
/// Provisions and manages virtual servers on a Proxmox VE node.
/// </summary>
public sealed class ProxmoxVirtualServerProvider
    : ProvisioningProviderBase,
      IVirtualServerListPlugin,
      IVirtualServerPlugin,
      IProvisioningPlugin,
      IVirtualServerSnapshotPlugin,
      IVirtualServerBackupPlugin,
      IVirtualServerFirewallPlugin
{
    /// <summary>Stable plugin identifier.</summary>
    public const string PluginId = "proxmox";

    /// <summary>
    /// Builds one IProxmoxApi per call from the server connection. A null result means no usable
    /// client, which RunAsync answers as a refusal and TestServerConnectionAsync as invalid
    /// credentials.
    /// </summary>
    private readonly IProxmoxApiFactory _apis;
    /// <summary>
    /// The same plugin store backs both the installation store created in the constructor and the
    /// per-server mark store that SessionForAsync creates for each session.
    /// </summary>
    private readonly IPluginStore _store;
    /// <summary>
    /// Supplies the installation id that SessionForAsync awaits and passes into every session it
    /// builds.
    /// </summary>
    private readonly IProxmoxInstallation _installation;
    /// <summary>
    /// Clock handed to each session. The public constructor passes TimeProvider.System, and the
    /// internal one lets a caller supply a different clock.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// When null, timing is derived from the task-timeout configuration each time a session is
    /// built. When set, it is used as given and that configuration is ignored.
    /// </summary>
    private readonly ProxmoxTiming? _timing;

    /// <summary>Creates the provider over the panel transport.</summary>
    public ProxmoxVirtualServerProvider(
        IConfiguration configuration,
        ILogger<ProxmoxVirtualServerProvider> logger,
        IPanelTransport transport,
        IPluginStore store)
        : this(configuration, logger, new ProxmoxApiFactory(transport), store,
               TimeProvider.System, timing: null)
    {
    }

    /// <summary>
    /// Same wiring as the public constructor, including a ProxmoxApiFactory over the transport, but
    /// the caller chooses the clock and can fix the timing instead of reading it from
    /// configuration.
    /// </summary>
    internal ProxmoxVirtualServerProvider(
        IConfiguration configuration,
        ILogger<ProxmoxVirtualServerProvider> logger,
        IPanelTransport transport,
        IPluginStore store,
        TimeProvider time,
        ProxmoxTiming? timing)
        : this(configuration, logger, new ProxmoxApiFactory(transport), store, time, timing)
    {
    }

    /// <summary>
    /// Both other constructors chain here. It is the only one that accepts an IProxmoxApiFactory
    /// directly, and it registers PluginId with the base so GetConfig and Logger are available.
    /// </summary>
    private ProxmoxVirtualServerProvider(
        IConfiguration configuration,
        ILogger<ProxmoxVirtualServerProvider> logger,
        IProxmoxApiFactory apis,
        IPluginStore store,
        TimeProvider time,
        ProxmoxTiming? timing)
        : base(PluginId, configuration, logger)
    {
        _apis = apis;
        _store = store;
        // The installation store is built over the injected plugin store instead of being injected
        // itself, so installation data and per-server marks share one storage backend.
        _installation = new ProxmoxInstallationStore(store);
        _time = time;
        _timing = timing;
    }

    // --- virtual client lifecycle ------------------------------------------

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(
        VirtualServerCreateContext context, CancellationToken ct) =>
        RunAsync(
            context.Server,
            ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused,
            session => session.Lifecycle.CreateAsync(context, ct),
            ct);

    /// <inheritdoc />
    public Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Power.StartAsync(context.Service, ct), ct);

    /// <inheritdoc />
    public Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Power.StopAsync(context.Service, ct), ct);

    /// <inheritdoc />
    public Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Power.RebootAsync(context.Service, ct), ct);

    /// <inheritdoc />
    public Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Power.SuspendAsync(context.Service, ct), ct);

    /// <inheritdoc />
    public Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Power.UnsuspendAsync(context.Service, ct), ct);

    /// <inheritdoc />
    public Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Lifecycle.TerminateAsync(context, ct), ct);

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(
        VirtualServerRebuildContext context, CancellationToken ct) =>
        RunAsync(
            context.Server,
            ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused,
            session => session.Lifecycle.RebuildAsync(context, ct),
            ct);

    /// <inheritdoc />
    public Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Lifecycle.ChangePlanAsync(context, ct), ct);

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelChangePasswordContext context, CancellationToken ct) =>
        RunAsync(
            context.Server,
            ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused,
            session => session.Lifecycle.ResetRootPasswordAsync(context, ct),
            ct);

    // --- console, reports, connection --------------------------------------

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(
        PanelAccountContext context, CancellationToken ct) =>
        Task.FromResult(ValueResult<VirtualServerConsole, PanelRefusalReason>.NotSupported());

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListSnapshotsAsync(
        PanelAccountContext context, CancellationToken ct) =>
        RunAsync(
            context.Server,
            ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>.Refused,
            session => session.Snapshots.ListAsync(context.Service, ct),
            ct);

    /// <inheritdoc />
    public Task<PanelActionResult> CreateSnapshotAsync(
        VirtualServerRestorePointCreateContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Snapshots.CreateAsync(context.Service, context.Name, ct), ct);

    /// <inheritdoc />
    public Task<PanelActionResult> RestoreSnapshotAsync(
        VirtualServerRestorePointContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Snapshots.RestoreAsync(context.Service, context.RestorePointId, ct), ct);

    /// <inheritdoc />
    public Task<PanelActionResult> DeleteSnapshotAsync(
        VirtualServerRestorePointContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Snapshots.DeleteAsync(context.Service, context.RestorePointId, ct), ct);

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListBackupsAsync(
        PanelAccountContext context, CancellationToken ct) =>
        RunAsync(
            context.Server,
            ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>.Refused,
            session => session.Backups.ListAsync(context.Service, ct),
            ct);

    /// <inheritdoc />
    public Task<PanelActionResult> CreateBackupAsync(
        VirtualServerRestorePointCreateContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Backups.CreateAsync(context.Service, context.Name, ct), ct);

    /// <inheritdoc />
    public Task<PanelActionResult> RestoreBackupAsync(
        VirtualServerRestorePointContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Backups.RestoreAsync(context.Service, context.RestorePointId, ct), ct);

    /// <inheritdoc />
    public Task<PanelActionResult> DeleteBackupAsync(
        VirtualServerRestorePointContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Backups.DeleteAsync(context.Service, context.RestorePointId, ct), ct);

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>> GetFirewallRulesAsync(
        PanelAccountContext context, CancellationToken ct) =>
        RunAsync(
            context.Server,
            ValueResult<IReadOnlyList<VirtualServerFirewallRule>, PanelRefusalReason>.Refused,
            session => session.Firewall.GetRulesAsync(context.Service, ct),
            ct);

    /// <inheritdoc />
    public Task<PanelActionResult> SetFirewallRulesAsync(
        VirtualServerFirewallContext context, CancellationToken ct) =>
        RunActionAsync(context.Server, session => session.Firewall.SetRulesAsync(context.Service, context.Rules, ct), ct);

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(
        PanelAccountContext context, CancellationToken ct) =>
        RunAsync(
            context.Server,
            ValueResult<VirtualServerUsage, PanelRefusalReason>.Refused,
            session => session.Reports.GetUsageAsync(context.Service, ct),
            ct);

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        RunAsync(
            context.Server,
            ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Refused,
            session => session.Reports.ListImagesAsync(ct),
            ct);

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        // The plans are read from the panel setting, not the node, so the list
        // answers locally and without credentials.
        Task.FromResult(ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Done(
            ProxmoxPlanCatalogue
                .Parse(PlansText(context.Server))
                .Plans
                .Select(plan => new VirtualServerPlan(plan.Name, plan.Cores, plan.MemoryBytes, plan.DiskBytes))
                .ToList()));

    /// <inheritdoc />
    public async Task<PanelConnectionTestResult> TestServerConnectionAsync(
        PanelTestConnectionContext context, CancellationToken ct)
    {
        // Builds a session the same way RunAsync does, but handles the result itself because the
        // connection test has its own result type with a credentials outcome.
        ProxmoxSession? session = await SessionForAsync(context.Server, ct);

        // A null session, meaning the factory produced no API client, is reported as
        // InvalidCredentials. Otherwise the node test runs with this connection's server id.
        return session is null
            ? PanelConnectionTestResult.Failed(PanelConnectionOutcome.InvalidCredentials)
            : await session.Reports.TestAsync(context.Server.ServerId, ct);
    }

    /// <inheritdoc />
    public Task<PanelAccountListResult> ListServersAsync(
        PanelListAccountsContext context, CancellationToken ct) =>
        RunAsync(
            context.Server,
            PanelAccountListResult.Refused,
            session => session.Reports.ListServersAsync(context.Cursor, ct),
            ct);

    // --- the session around one operation ----------------------------------

    /// <summary>
    /// Runs an operation that answers with a <see cref="PanelActionResult"/>.
    /// </summary>
    private Task<PanelActionResult> RunActionAsync(
        PanelServerConnection server,
        Func<ProxmoxSession, Task<PanelActionResult>> act,
        CancellationToken ct) =>
        RunAsync(
            server,
            PanelActionResult.Refused,
            async session =>
            {
                // Only ProxmoxTimeoutException is caught here. Any other exception leaves this
                // lambda and reaches RunAsync, where an access-denied exception can still become a
                // refusal.
                try
                {
                    // The delegate's own result is returned unchanged, so success and any failure
                    // the session reports pass straight through to the panel.
                    return await act(session);
                }
                catch (ProxmoxTimeoutException)
                {
                    // The operation was accepted and has not finished in time:
                    // it is reported as pending rather than failed.
                    return PanelActionResult.Pending();
                }
            },
            ct);

    /// <summary>
    /// Runs an operation against the configured hypervisor. When the token is
    /// rejected the operation is refused rather than failed, the same as an
    /// operation whose credentials were never set.
    /// </summary>
    private async Task<TResult> RunAsync<TResult>(
        PanelServerConnection server,
        Func<PanelRefusalReason, TResult> refused,
        Func<ProxmoxSession, Task<TResult>> act,
        CancellationToken ct)
    {
        // A new session is built for every operation, so changed server settings or configuration
        // take effect on the next call without restarting the plugin.
        ProxmoxSession? session = await SessionForAsync(server, ct);

        // Null happens only when the API factory returned no client, for example when the
        // connection carries nothing it can use.
        if (session is null)
        {
            // The caller supplies the refusal factory, such as PanelActionResult.Refused or
            // ValueResult<...>.Refused. That lets this one generic method produce the right result
            // type for each public operation.
            return refused(PanelRefusalReason.NotApplicable);
        }

        // The exception filter is tested before the catch runs. If session.HasChanged is true, the
        // access-denied exception is not caught and propagates to the caller instead of becoming a
        // refusal.
        try
        {
            // Whatever the operation returns, including a pending result produced by
            // RunActionAsync, is returned as is.
            return await act(session);
        }
        catch (ProxmoxAccessDeniedException) when (!session.HasChanged)
        {
            // The warning records only the server id with the token-not-accepted message, and then
            // the call is refused.
            Logger.LogWarning(
                ProxmoxLogMessages.TokenNotAccepted,
                server.ServerId);

            // A rejected token gives the same NotApplicable refusal as a missing client, so the
            // caller cannot tell the two cases apart from the result alone.
            return refused(PanelRefusalReason.NotApplicable);
        }
    }

    /// <summary>
    /// Returns null only when no API client can be created. Otherwise it gathers timing, placement,
    /// network, plan, backup and installation data into a session that lives for one operation.
    /// </summary>
    private async Task<ProxmoxSession?> SessionForAsync(PanelServerConnection server, CancellationToken ct)
    {
        // Checked before any settings are read or the installation id is awaited, so a connection
        // without a client costs no store access.
        IProxmoxApi? api = _apis.Create(server);

        if (api is null)
        {
            return null;
        }

        // Timing given at construction wins; otherwise it is read from the setting.
        ProxmoxTiming timing = _timing ?? ProxmoxTiming.FromSetting(GetConfig(ProxmoxConfigKeys.TaskTimeoutSeconds));

        // Every placement value goes through SettingOf, so a value missing on the server
        // connection falls back to the plugin configuration key of the same name.
        var placement = new ProxmoxPlacementSettings(
            SettingOf(server, ProxmoxConfigKeys.CloneStorage),
            SettingOf(server, ProxmoxConfigKeys.ClonePool),
            SettingOf(server, ProxmoxConfigKeys.CloneTargetNode),
            SettingOf(server, ProxmoxConfigKeys.CloneFormat));

        // Network values are read only from the server connection, with no configuration fallback,
        // so any key the connection lacks reaches the session as whatever Get returns for it.
        var network = new ProxmoxNetworkSettings(
            server.Settings.Get(ProxmoxConfigKeys.NetworkBridge),
            server.Settings.Get(ProxmoxConfigKeys.NetworkVlan),
            server.Settings.Get(ProxmoxConfigKeys.NetworkFirewall),
            server.Settings.Get(ProxmoxConfigKeys.NetworkIpv4),
            server.Settings.Get(ProxmoxConfigKeys.NetworkIpv6),
            server.Settings.Get(ProxmoxConfigKeys.NetworkNameserver),
            server.Settings.Get(ProxmoxConfigKeys.NetworkSearchDomain));

        // Marks are scoped by server id inside the shared plugin store, so sessions for different
        // servers read and write separate mark sets.
        var marks = new ProxmoxMarkStore(_store, server.ServerId);
        // Awaited on every session build. The installation store decides whether the id is read
        // from or created in the store.
        string installation = await _installation.IdAsync(ct);

        // The plan text and backup storage passed here also use the server-then-configuration
        // fallback, and the same logger instance is shared by every session.
        return new ProxmoxSession(
            api,
            marks,
            installation,
            PlansText(server),
            placement,
            network,
            SettingOf(server, ProxmoxConfigKeys.BackupStorage),
            _time,
            timing,
            Logger);
    }

    /// <summary>The plan table read from the panel setting.</summary>
    private string PlansText(PanelServerConnection server) => SettingOf(server, ProxmoxConfigKeys.Plans);

    /// <summary>
    /// The server's setting wins, and configuration is consulted only when Get returns null. An
    /// empty string on the connection counts as set and is passed on as empty, not replaced.
    /// </summary>
    private string SettingOf(PanelServerConnection server, string key) =>
        server.Settings.Get(key) ?? GetConfig(key);
}
