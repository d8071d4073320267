using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Proxmox.Application;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Tests;

public sealed class PlansTests
{
    private static ProxmoxVirtualServerProvider Provider(string plans) => new(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["plans"] = plans }).Build(),
        NullLogger<ProxmoxVirtualServerProvider>.Instance,
        new HandlerPanelTransport(new HttpClientHandler()),
        new InMemoryPluginStore());

    private static VirtualServerCatalogContext Catalog() =>
        new(new PanelServerConnection(1, "localhost", null, true, null, null, new PanelServerSettings()));

    [Fact]
    public async Task ListPlans_AnswersEveryPlanOfTheSettingInBytes()
    {
        var result = await Provider("small,1,1024,10\nlarge,4,8192,80,traffic=500").ListPlansAsync(Catalog(), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal(
            [new VirtualServerPlan("small", 1, 1024L << 20, 10L << 30), new VirtualServerPlan("large", 4, 8192L << 20, 80L << 30)],
            result.Value);
    }

    [Fact]
    public async Task ListPlans_NamesTheLineOfAPlanWithThreeParts()
    {
        var error = await Assert.ThrowsAsync<ProxmoxSettingException>(
            () => Provider("small,1,1024,10\n\nbroken,2,2048").ListPlansAsync(Catalog(), default));

        Assert.StartsWith("Line 3 of the plans setting does not have four parts.", error.Message);
    }
}
