// Stands in for the hosting panel's SDK: the server connection, the service, the contexts of the
// provisioning calls, the action result and the transport the panel hands a plug-in.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Metadata;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The settings the panel keeps for a server, by key.</summary>
public sealed class PanelServerSettings(IReadOnlyDictionary<string, string>? values = null)
{
    /// <summary>The value under the key, or null when the server has none.</summary>
    public string? Get(string key) => values is not null && values.TryGetValue(key, out var value) ? value : null;
}

/// <summary>How the panel reaches one server.</summary>
public sealed record PanelServerConnection(
    int ServerId,
    string Hostname,
    int? Port,
    bool UseSsl,
    string? Username,
    string? ApiToken,
    PanelServerSettings Settings);

/// <summary>Builds the address a server is reached at.</summary>
public static class PanelServerAddress
{
    /// <summary>
    /// The https address of the server's host, on its own port or else the default one; null when
    /// it names no host.
    /// </summary>
    /// <exception cref="ArgumentException">The host name is not one an address can hold.</exception>
    public static Uri? BaseUri(PanelServerConnection server, int defaultPort)
    {
        if (string.IsNullOrWhiteSpace(server.Hostname))
        {
            return null;
        }

        if (Uri.CheckHostName(server.Hostname) == UriHostNameType.Unknown)
        {
            throw new ArgumentException("The host name is not one an address can hold.", nameof(server));
        }

        return new UriBuilder(Uri.UriSchemeHttps, server.Hostname, server.Port ?? defaultPort).Uri;
    }
}

/// <summary>The HTTP transport the panel owns; every request of a plug-in goes through it.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient(PanelServerConnection server);
}

/// <summary>A transport that hands out clients over the message handler it is given.</summary>
public sealed class HandlerPanelTransport(HttpMessageHandler handler) : IPanelTransport
{
    public HttpClient CreateClient(PanelServerConnection server) => new(handler, disposeHandler: false);
}

/// <summary>A customer's service and the reference the plug-in gave it.</summary>
public sealed record PanelService(int ServiceId, string? ProvisioningRef);

/// <summary>One account of a listing.</summary>
public sealed record PanelAccount(
    string ProvisioningRef,
    string Name,
    PanelAccountStatus Status,
    string? PlanName,
    string? Address);

/// <summary>What an action answered.</summary>
public sealed record PanelActionResult(PanelOperationOutcome Outcome, PanelRefusalReason? Reason = null)
{
    public static PanelActionResult Done() => new(PanelOperationOutcome.Done);

    public static PanelActionResult AlreadyDone() => new(PanelOperationOutcome.AlreadyDone);

    public static PanelActionResult Pending() => new(PanelOperationOutcome.Pending);

    public static PanelActionResult NotFound() => new(PanelOperationOutcome.NotFound);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOperationOutcome.Refused, reason);
}

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePackageContext(PanelServerConnection Server, PanelService Service, PanelPackage Package);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service, string NewPassword);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

public sealed record PanelListAccountsContext(PanelServerConnection Server, string? Cursor);

/// <summary>The calls every provisioning plug-in answers.</summary>
public interface IProvisioningPlugin
{
    Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct);

    Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct);

    Task<PanelConnectionTestResult> TestServerConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);
}
