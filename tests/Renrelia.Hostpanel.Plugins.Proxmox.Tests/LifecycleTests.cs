/*
 * Exercises the provider's server lifecycle through Panel. Each test creates a server on the
 * in-memory node, then drives the provider with contexts built from Panel.Server and
 * Panel.Service(). It checks both the answered outcome and the machine's config and power flag on
 * the node. The first clone always lands at vmid 100, so tests read Node.Machines[100] directly.
 * HoldTasks and FinishTasks leave node tasks unfinished, so the zero-wait timing gives up at once;
 * the test then completes them and calls again to see how the provider resumes.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Metadata;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Tests;

public sealed class LifecycleTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts from its own node and
    /// store.
    /// </summary>
    private readonly Panel _panel = new();

    [Fact]
    public async Task Create_ClonesTheTemplateSizedToThePlanStartsAndTagsIt()
    {
        // The large plan is 2 cores, 2048 memory, 20 disk and rate=50, so the clone of template
        // 9000 must show those values; small would give 1, 1024 and 10G.
        Assert.Equal(PanelOperationOutcome.Done, await _panel.CreateAsync(plan: "large"));

        var config = _panel.Config();
        // Name and password come from the create context; ciuser is root although no user is
        // passed in.
        Assert.Equal(("web1", "2", "2048", "root", "S3cret-pass"), (config["name"], config["cores"], config["memory"], config["ciuser"], config["cipassword"]));
        // The disk keeps the template's base volume, and only its size changes to the plan's 20G.
        Assert.Equal("local-lvm:base-9000-disk-0,size=20G", config["scsi0"]);
        Assert.Contains("rate=50", config["net0"]);
        // Only the prefix of the tag is asserted; the rest is left open.
        Assert.StartsWith("hostpanel-", config["tags"]);
        // Create also starts the machine, so the other tests begin from a running server.
        Assert.True(_panel.Node.Machines[100].Running);
    }

    [Fact]
    public async Task StartStopAndReboot_FollowThePowerState()
    {
        await _panel.CreateAsync();
        var account = _panel.Account();

        // Create left the server running, so Start is AlreadyDone.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await _panel.Provider.StartServerAsync(account, default)).Outcome);
        Assert.Equal(PanelOperationOutcome.Done, (await _panel.Provider.RebootServerAsync(account, default)).Outcome);
        Assert.Equal(PanelOperationOutcome.Done, (await _panel.Provider.StopServerAsync(account, default)).Outcome);
        Assert.False(_panel.Node.Machines[100].Running);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await _panel.Provider.StopServerAsync(account, default)).Outcome);
        // Reboot of a stopped server is refused with InvalidPayload rather than starting it or
        // answering AlreadyDone.
        Assert.Equal(new PanelActionResult(PanelOperationOutcome.Refused, PanelRefusalReason.InvalidPayload), await _panel.Provider.RebootServerAsync(account, default));
        Assert.Equal(PanelOperationOutcome.Done, (await _panel.Provider.StartServerAsync(account, default)).Outcome);
        Assert.True(_panel.Node.Machines[100].Running);
    }

    [Fact]
    public async Task SuspendAndUnsuspend_StopTheServerAndHoldStartsUntilLifted()
    {
        await _panel.CreateAsync();
        var account = _panel.Account();

        // Suspend takes a PanelSuspendContext instead of an account context, and it also powers
        // the machine off.
        Assert.Equal(PanelOperationOutcome.Done, (await _panel.Provider.SuspendServerAsync(new PanelSuspendContext(_panel.Server, _panel.Service()), default)).Outcome);
        Assert.False(_panel.Node.Machines[100].Running);
        // While suspended, Start is refused with reason Suspended until Unsuspend is called.
        Assert.Equal(new PanelActionResult(PanelOperationOutcome.Refused, PanelRefusalReason.Suspended), await _panel.Provider.StartServerAsync(account, default));

        Assert.Equal(PanelOperationOutcome.Done, (await _panel.Provider.UnsuspendServerAsync(account, default)).Outcome);
        // A second Unsuspend finds nothing to lift and answers AlreadyDone.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await _panel.Provider.UnsuspendServerAsync(account, default)).Outcome);
        // Unsuspend does not power the server on, which is why Start now answers Done and not
        // AlreadyDone.
        Assert.Equal(PanelOperationOutcome.Done, (await _panel.Provider.StartServerAsync(account, default)).Outcome);
    }

    [Fact]
    public async Task Terminate_DeletesTheMachineAndItsMarks()
    {
        await _panel.CreateAsync();
        // Suspending first gives Terminate a suspension to remove along with the machine.
        await _panel.Provider.SuspendServerAsync(new PanelSuspendContext(_panel.Server, _panel.Service()), default);

        Assert.Equal(PanelOperationOutcome.Done, (await _panel.Provider.TerminateServerAsync(new PanelTerminateContext(_panel.Server, _panel.Service()), default)).Outcome);
        Assert.False(_panel.Node.Machines.ContainsKey(100));
        // With machine 100 already gone, Terminate answers AlreadyDone.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await _panel.Provider.TerminateServerAsync(new PanelTerminateContext(_panel.Server, _panel.Service()), default)).Outcome);

        // The next server takes the same id and carries no suspension over.
        await _panel.CreateAsync(name: "web2");
        // Create starts the server, so it is stopped first; a suspension left on service 1 would
        // make the following Start answer Refused instead of Done.
        await _panel.Provider.StopServerAsync(_panel.Account(), default);
        Assert.Equal(PanelOperationOutcome.Done, (await _panel.Provider.StartServerAsync(_panel.Account(), default)).Outcome);
    }

    [Fact]
    public async Task Rebuild_ClonesTheNewImageUnderTheSameIdAndName()
    {
        await _panel.CreateAsync();

        // Image 9001 and a new password are sent, while the plan stays small, so the new disk is
        // sized 10G.
        var result = await _panel.Provider.RebuildServerAsync(new VirtualServerRebuildContext(_panel.Server, _panel.Service(), "9001", "N3w-pass"), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        var config = _panel.Config();
        Assert.Equal(("web1", "N3w-pass", "local-lvm:base-9001-disk-0,size=10G"), (config["name"], config["cipassword"], config["scsi0"]));
        Assert.True(_panel.Node.Machines[100].Running);
    }

    [Fact]
    public async Task ChangePlan_GrowsTheDiskAndResizesARunningServer()
    {
        await _panel.CreateAsync();

        // Moves the server from the small plan it was created with to large.
        var result = await _panel.Provider.ChangePlanAsync(new PanelChangePackageContext(_panel.Server, _panel.Service(), new PanelPackage("large")), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        var config = _panel.Config();
        Assert.Equal(("2", "2048", "local-lvm:base-9000-disk-0,size=20G"), (config["cores"], config["memory"], config["scsi0"]));
        // The resize leaves a running server running.
        Assert.True(_panel.Node.Machines[100].Running);
        // A second change to the same plan finds cores, memory and disk already matching and
        // answers AlreadyDone.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await _panel.Provider.ChangePlanAsync(new PanelChangePackageContext(_panel.Server, _panel.Service(), new PanelPackage("large")), default)).Outcome);
    }

    [Fact]
    public async Task ResetRootPassword_WritesItAndKeepsAStoppedServerStopped()
    {
        await _panel.CreateAsync();
        // The server is stopped so the test can show the reset does not start it.
        await _panel.Provider.StopServerAsync(_panel.Account(), default);

        var result = await _panel.Provider.ResetRootPasswordAsync(new PanelChangePasswordContext(_panel.Server, _panel.Service(), "An0ther-pass"), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal("An0ther-pass", _panel.Config()["cipassword"]);
        Assert.False(_panel.Node.Machines[100].Running);
    }

    [Fact]
    public async Task Create_ResumesAnOrderWhoseCloneAlreadyExists()
    {
        // With tasks held, the clone never finishes within the zero timing, so CreateAsync throws
        // ProxmoxTimeoutException and Panel records no reference for service 1.
        _panel.Node.HoldTasks = true;
        await Assert.ThrowsAsync<ProxmoxTimeoutException>(() => _panel.CreateAsync());
        // Completing the held clone leaves machine 100 in place for the retry to find.
        _panel.Node.FinishTasks();
        _panel.Node.HoldTasks = false;

        // The provider is called directly to read result.Value, with the same name, plan, image
        // and password as the first attempt.
        var result = await _panel.Provider.CreateServerAsync(
            new VirtualServerCreateContext(_panel.Server, _panel.Service(), "web1", new PanelPackage("small"), "9000", "S3cret-pass"), default);

        Assert.Equal(PanelOperationOutcome.AlreadyDone, result.Outcome);
        Assert.Equal("100", result.Value!.ProvisioningRef);
        // The retry adopts machine 100 instead of cloning again, and the steps after the clone
        // (disk size and tag) are carried out.
        Assert.Equal(1, _panel.Node.Machines.Count(machine => machine.Value.Config.GetValueOrDefault("name") == "web1"));
        Assert.Equal("local-lvm:base-9000-disk-0,size=10G", _panel.Config()["scsi0"]);
        Assert.StartsWith("hostpanel-", _panel.Config()["tags"]);
    }

    [Fact]
    public async Task Rebuild_CarriesOnAfterItsDeleteWentThrough()
    {
        await _panel.CreateAsync();
        // The server is stopped before the rebuild begins.
        await _panel.Provider.StopServerAsync(_panel.Account(), default);
        var rebuild = new VirtualServerRebuildContext(_panel.Server, _panel.Service(), "9001", "N3w-pass");
        _panel.Node.HoldTasks = true;
        // With tasks held, the rebuild gives up partway and throws
        // ProxmoxRebuildIncompleteException.
        await Assert.ThrowsAsync<ProxmoxRebuildIncompleteException>(() => _panel.Provider.RebuildServerAsync(rebuild, default));
        _panel.Node.FinishTasks();
        _panel.Node.HoldTasks = false;
        // Finishing the held tasks completes the delete of the old machine, so no machine 100
        // exists between the two calls.
        Assert.False(_panel.Node.Machines.ContainsKey(100));

        // The same rebuild is sent again and, with the old machine gone, clones image 9001 under
        // id 100 and name web1.
        var result = await _panel.Provider.RebuildServerAsync(rebuild, default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal(("web1", "local-lvm:base-9001-disk-0,size=10G"), (_panel.Config()["name"], _panel.Config()["scsi0"]));
    }

    [Theory]
    [InlineData("-web1", "small", "S3cret-pass", "9000", PanelRefusalReason.VirtualServerNameInvalid)]
    [InlineData("web1", "huge", "S3cret-pass", "9000", PanelRefusalReason.VirtualServerPlanNotFound)]
    [InlineData("web1", "small", " ", "9000", PanelRefusalReason.VirtualServerPasswordRejected)]
    [InlineData("web1", "small", "S3cret-pass", "9005", PanelRefusalReason.VirtualServerImageNotFound)]
    public async Task Create_RefusesWhatItCannotBuild(string name, string plan, string password, string image, PanelRefusalReason reason)
    {
        var result = await _panel.Provider.CreateServerAsync(
            new VirtualServerCreateContext(_panel.Server, _panel.Service(), name, new PanelPackage(plan), image, password), default);

        Assert.Equal((PanelOperationOutcome.Refused, reason), (result.Outcome, result.Reason));
        // Only the two templates remain, so no clone was started for any refused request.
        Assert.Equal(2, _panel.Node.Machines.Count);
    }

    [Fact]
    public async Task SuspendedServer_RefusesRebuildPlanChangeAndPasswordReset()
    {
        await _panel.CreateAsync();
        await _panel.Provider.SuspendServerAsync(new PanelSuspendContext(_panel.Server, _panel.Service()), default);

        var rebuild = await _panel.Provider.RebuildServerAsync(new VirtualServerRebuildContext(_panel.Server, _panel.Service(), "9001", "N3w-pass"), default);
        var plan = await _panel.Provider.ChangePlanAsync(new PanelChangePackageContext(_panel.Server, _panel.Service(), new PanelPackage("large")), default);
        var password = await _panel.Provider.ResetRootPasswordAsync(new PanelChangePasswordContext(_panel.Server, _panel.Service(), "An0ther-pass"), default);

        Assert.All([rebuild.Reason, plan.Reason, password.Reason], reason => Assert.Equal(PanelRefusalReason.VirtualServerIsSuspended, reason));
        // Cores stays at the small plan's 1, showing the refused plan change wrote nothing.
        Assert.Equal("1", _panel.Config()["cores"]);
    }

    [Fact]
    public async Task RefusedToken_AnswersNotApplicable()
    {
        // The node was built with secret "secret", so this token's secret does not match.
        var panel = new Panel(secret: "wrong");

        // Service 1 is given reference 100 by hand; no server is created in this test.
        var result = await panel.Provider.StartServerAsync(new PanelAccountContext(panel.Server, new PanelService(1, "100")), default);

        // A rejected token is answered as a NotApplicable refusal rather than thrown.
        Assert.Equal(new PanelActionResult(PanelOperationOutcome.Refused, PanelRefusalReason.NotApplicable), result);
    }

    [Fact]
    public async Task TaskThatDoesNotFinishInTime_AnswersPending()
    {
        await _panel.CreateAsync();
        _panel.Node.HoldTasks = true;

        var result = await _panel.Provider.StopServerAsync(_panel.Account(), default);

        // Unlike create, which throws, a held Stop task comes back as Pending.
        Assert.Equal(PanelOperationOutcome.Pending, result.Outcome);
    }
}
