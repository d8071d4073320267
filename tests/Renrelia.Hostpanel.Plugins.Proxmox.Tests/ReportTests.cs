/*
 * Covers what the provider reads back from the node: firewall rules, usage and traffic, template
 * images, the connection test and the paged server list. Tests create a server through Panel. They
 * then either write state through the provider or place it directly on Node's Machines, Figures
 * and Traffic, and compare what the provider reports. The three rule records are static so the
 * same values can be sent and then compared for equality after reading back.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Tests;

public sealed class ReportTests
{
    private readonly Panel _panel = new();

    /// <summary>
    /// A single port with a source range and a comment.
    /// </summary>
    private static readonly VirtualServerFirewallRule Ssh = new(
        VirtualServerFirewallDirection.In, VirtualServerFirewallAction.Accept, VirtualServerFirewallProtocol.Tcp, 22, null, "203.0.113.0/24", "ssh");

    /// <summary>
    /// A port range from 8000 to 8080 with no address or comment.
    /// </summary>
    private static readonly VirtualServerFirewallRule Web = new(
        VirtualServerFirewallDirection.In, VirtualServerFirewallAction.Accept, VirtualServerFirewallProtocol.Tcp, 8000, 8080, null, null);

    /// <summary>
    /// Outbound ICMP drop with no ports.
    /// </summary>
    private static readonly VirtualServerFirewallRule NoPing = new(
        VirtualServerFirewallDirection.Out, VirtualServerFirewallAction.Drop, VirtualServerFirewallProtocol.Icmp, null, null, null, null);

    private Task<PanelActionResult> SetRulesAsync(params VirtualServerFirewallRule[] rules) =>
        _panel.Provider.SetFirewallRulesAsync(new VirtualServerFirewallContext(_panel.Server, _panel.Service(), rules), default);

    [Fact]
    public async Task SetFirewallRules_FiltersTheInterfaceOpensThePoliciesAndReplacesTheRules()
    {
        await _panel.CreateAsync();
        // These rules are replaced, not added to: after Ssh and Web only two rules remain.
        await SetRulesAsync(NoPing);

        Assert.Equal(PanelOperationOutcome.Done, (await SetRulesAsync(Ssh, Web)).Outcome);
        // Sending the same rules again finds them in place and answers AlreadyDone.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await SetRulesAsync(Ssh, Web)).Outcome);

        var machine = _panel.Node.Machines[100];
        Assert.Contains("firewall=1", machine.Config["net0"]);
        Assert.Equal(("1", "ACCEPT", "ACCEPT"), (machine.FirewallOptions["enable"], machine.FirewallOptions["policy_in"], machine.FirewallOptions["policy_out"]));
        Assert.Equal(2, machine.Rules.Count);
    }

    [Fact]
    public async Task GetFirewallRules_AnswersThemInTheirOrder()
    {
        await _panel.CreateAsync();
        await SetRulesAsync(Ssh, Web, NoPing);

        var rules = await _panel.Provider.GetFirewallRulesAsync(_panel.Account(), default);

        // Rules come back in the order they were set and equal to the sent records, comment
        // included.
        Assert.Equal([Ssh, Web, NoPing], rules.Value);
    }

    [Fact]
    public async Task SetFirewallRules_RefusesABadAddress()
    {
        await _panel.CreateAsync();

        // An octet of 300 makes the address invalid; the request is refused with InvalidInput and
        // no rule is written.
        var result = await SetRulesAsync(Ssh with { Address = "203.0.113.300" });

        Assert.Equal(PanelRefusalReason.InvalidInput, result.Reason);
        Assert.Empty(_panel.Node.Machines[100].Rules);
    }

    [Fact]
    public async Task GetFirewallRules_LeavesOutRulesThePanelDoesNotManage()
    {
        await _panel.CreateAsync();
        // Written straight to the node, these five rules are filtered on reading: the disabled
        // one, the one logged at info, the one with a source port and ICMP with a port are left
        // out, while log=nolog is kept.
        _panel.Node.Machines[100].Rules.AddRange(
        [
            new() { ["type"] = "in", ["action"] = "ACCEPT", ["proto"] = "tcp", ["dport"] = "80", ["enable"] = "0" },
            new() { ["type"] = "in", ["action"] = "ACCEPT", ["proto"] = "tcp", ["dport"] = "80", ["log"] = "info" },
            new() { ["type"] = "in", ["action"] = "ACCEPT", ["proto"] = "tcp", ["dport"] = "80", ["sport"] = "1024" },
            new() { ["type"] = "in", ["action"] = "ACCEPT", ["proto"] = "icmp", ["dport"] = "8" },
            new() { ["type"] = "in", ["action"] = "ACCEPT", ["proto"] = "tcp", ["dport"] = "80", ["log"] = "nolog" },
        ]);

        var rules = await _panel.Provider.GetFirewallRulesAsync(_panel.Account(), default);

        var rule = Assert.Single(rules.Value!);
        Assert.Equal(80, rule.PortFrom);
    }

    [Fact]
    public async Task Usage_ReportsTheFiguresAndTheTrafficAgainstThePlan()
    {
        await _panel.CreateAsync();
        // CPU 0.25 is expected as 25 percent, with 512 MiB used.
        _panel.Node.Figures[100] = (0.25, 512L << 20);
        // The gap from 150 to 180 counts nothing; every other interval counts at the rate of the sample that starts it.
        _panel.Node.Traffic[100] = [(120, 100, 100), (0, 10, 0), (180, 50, 0), (60, 300, 200), (150, null, null)];

        var usage = (await _panel.Provider.GetServerUsageAsync(_panel.Account(), default)).Value!;

        // Sorted by time, the samples are 0, 60, 120, 150 and 180, and each rate is in plus out.
        // So 0 to 60 counts 60 times 10, 60 to 120 counts 60 times 500, and 120 to 150 counts 30
        // times 200; 180 is last, giving 36600 bytes. The limits come from the small plan, with
        // traffic=100 becoming 100L << 30.
        Assert.Equal(
            (VirtualServerPowerState.Running, 25.0, 512L << 20, 1024L << 20, 10L << 30, 60 * 10 + 60 * 500 + 30 * 200, 100L << 30),
            (usage.PowerState, usage.CpuPercent, usage.MemoryUsedBytes, usage.MemoryLimitBytes, usage.DiskLimitBytes, usage.TrafficBytes, usage.TrafficLimitBytes));
    }

    [Fact]
    public async Task Usage_ReportsNoTrafficWhereNoneWasMeasured()
    {
        await _panel.CreateAsync();
        // The only interval starts at the null sample, and 60 is the last sample, so nothing was
        // measured.
        _panel.Node.Traffic[100] = [(0, null, null), (60, 100, 100)];

        var usage = (await _panel.Provider.GetServerUsageAsync(_panel.Account(), default)).Value!;

        Assert.Null(usage.TrafficBytes);
        // No figures were placed for machine 100, and CPU comes back null too.
        Assert.Null(usage.CpuPercent);
    }

    [Fact]
    public async Task ListImages_AnswersTheTemplatesByVmid()
    {
        await _panel.CreateAsync();

        var images = await _panel.Provider.ListImagesAsync(new VirtualServerCatalogContext(_panel.Server), default);

        // Only the two templates are listed, keyed by their vmid as a string; server 100 is not.
        Assert.Equal([new VirtualServerImage("9000", "debian-12"), new VirtualServerImage("9001", "ubuntu-24")], images.Value);
    }

    [Fact]
    public async Task ConnectionTest_AnswersTheVersionAndTheManagedCount()
    {
        await _panel.CreateAsync();

        var result = await _panel.Provider.TestServerConnectionAsync(new PanelTestConnectionContext(_panel.Server), default);

        // 8.4.1 is the version Node was built with, and the count is 1 for the single created
        // server, with templates not counted.
        Assert.Equal(new PanelConnectionTestResult(PanelConnectionOutcome.Connected, "8.4.1", 1), result);
    }

    [Theory]
    [InlineData(true, "panel@pve!hp", "wrong", PanelConnectionOutcome.AccessDenied)]
    [InlineData(false, "panel@pve!hp", "secret", PanelConnectionOutcome.InvalidCredentials)]
    [InlineData(true, "panel@pve", "secret", PanelConnectionOutcome.InvalidCredentials)]
    public async Task ConnectionTest_TellsWhatKeptItOut(bool useSsl, string tokenId, string secret, PanelConnectionOutcome outcome)
    {
        var panel = new Panel(secret: secret, useSsl: useSsl, tokenId: tokenId);

        var result = await panel.Provider.TestServerConnectionAsync(new PanelTestConnectionContext(panel.Server), default);

        Assert.Equal(outcome, result.Outcome);
    }

    [Fact]
    public async Task ListServers_PagesFiftyAtATimeWithTheLastVmidAsCursor()
    {
        // The 51 servers take vmids 100 to 150.
        for (var service = 1; service <= 51; service++)
        {
            await _panel.CreateAsync(service, "web" + service);
        }

        // The suspension of the last server shows up as its account status.
        await _panel.Provider.SuspendServerAsync(new PanelSuspendContext(_panel.Server, _panel.Service(51)), default);

        var first = await _panel.Provider.ListServersAsync(new PanelListAccountsContext(_panel.Server, null), default);
        var second = await _panel.Provider.ListServersAsync(new PanelListAccountsContext(_panel.Server, first.Next), default);

        // The first page holds 50 and its cursor is its last vmid, 149; the second holds only 150
        // and has no cursor.
        Assert.Equal((50, "149"), (first.Accounts.Count, first.Next));
        Assert.Equal(new PanelAccount("150", "web51", PanelAccountStatus.Suspended, "small", null), Assert.Single(second.Accounts));
        Assert.Null(second.Next);
        // A cursor that is not a vmid is refused with InvalidPayload.
        Assert.Equal(PanelRefusalReason.InvalidPayload, (await _panel.Provider.ListServersAsync(new PanelListAccountsContext(_panel.Server, "x"), default)).Reason);
    }

    [Fact]
    public async Task ListServers_NamesThePlanWhoseSizesTheMachineMatches()
    {
        await _panel.CreateAsync(1, "grown");
        await _panel.CreateAsync(2, "resized");
        // A disk grown to 15G still names small, whose disk is 10G, while 3 cores names no plan,
        // so that account's plan is null.
        _panel.Config(100)["scsi0"] = "local-lvm:vm-100-disk-0,size=15G";
        _panel.Config(101)["cores"] = "3";

        var accounts = (await _panel.Provider.ListServersAsync(new PanelListAccountsContext(_panel.Server, null), default)).Accounts;

        Assert.Equal(["small", null], accounts.Select(account => account.PlanName));
    }
}
