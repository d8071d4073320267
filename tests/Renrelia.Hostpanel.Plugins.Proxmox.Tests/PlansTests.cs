/*
 * Checks that ListPlans turns the plans setting into VirtualServerPlan records, and that a
 * malformed line raises ProxmoxSettingException naming its line number.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Tests;

public sealed class PlansTests
{
    /// <summary>
    /// Each call builds its own Panel with the given plans text, so the setting is the only thing
    /// that differs.
    /// </summary>
    private static Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(string plans)
    {
        var panel = new Panel(plans);
        return panel.Provider.ListPlansAsync(new VirtualServerCatalogContext(panel.Server), default);
    }

    [Fact]
    public async Task ListPlans_AnswersEveryPlanOfTheSettingInBytes()
    {
        var result = await ListPlansAsync("small,1,1024,10\nlarge,4,8192,80,traffic=500");

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        // Memory is MiB shifted by 20 and disk GiB shifted by 30, so 8192 becomes 8589934592
        // bytes; the traffic extra does not appear in the record.
        Assert.Equal(
            [new VirtualServerPlan("small", 1, 1024L << 20, 10L << 30), new VirtualServerPlan("large", 4, 8192L << 20, 80L << 30)],
            result.Value);
    }

    [Fact]
    public async Task ListPlans_NamesTheLineOfAPlanWithThreeParts()
    {
        var error = await Assert.ThrowsAsync<ProxmoxSettingException>(() => ListPlansAsync("small,1,1024,10\n\nbroken,2,2048"));

        Assert.StartsWith("Line 3 of the plans setting does not have four parts.", error.Message);
    }
}
