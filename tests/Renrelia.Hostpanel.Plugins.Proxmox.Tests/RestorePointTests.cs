/*
 * Exercises snapshots and backups through the provider against the in-memory node: create, list,
 * restore and delete. It also covers a task that is still running, has failed, or finished without
 * a listed archive. Create builds a named restore-point request for a service, and Point addresses
 * an existing point by id. Snapshot ids are their names; backup ids are archive volume ids taken
 * from Node.Archives. HoldTasks and FinishTasks keep node tasks unfinished across calls, so tests
 * can see repeated calls answer Pending and a different name get refused while the first task
 * runs.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Metadata;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Proxmox.Application;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Tests;

public sealed class RestorePointTests
{
    private readonly Panel _panel = new();

    private ProxmoxVirtualServerProvider Provider => _panel.Provider;

    /// <summary>
    /// Service defaults to 1, the one the tests create a server for.
    /// </summary>
    private VirtualServerRestorePointCreateContext Create(string name, int service = 1) => new(_panel.Server, _panel.Service(service), name);

    /// <summary>
    /// Always addresses service 1.
    /// </summary>
    private VirtualServerRestorePointContext Point(string id) => new(_panel.Server, _panel.Service(), id);

    [Fact]
    public async Task CreateAndListSnapshots_ShowsTheSnapshotWithItsTime()
    {
        await _panel.CreateAsync();

        Assert.Equal(PanelOperationOutcome.Done, (await Provider.CreateSnapshotAsync(Create("before_update"), default)).Outcome);
        // A second snapshot under the same name is AlreadyDone, and the list still holds one
        // entry.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await Provider.CreateSnapshotAsync(Create("before_update"), default)).Outcome);
        var listed = await Provider.ListSnapshotsAsync(_panel.Account(), default);

        var point = Assert.Single(listed.Value!);
        // For a snapshot, the id and the label are both the given name.
        Assert.Equal(("before_update", "before_update"), (point.Id, point.Label));
        Assert.NotNull(point.CreatedAt);
    }

    [Fact]
    public async Task RestoreSnapshot_PutsTheConfigurationBackAndStartsTheServerAgain()
    {
        await _panel.CreateAsync();
        await Provider.CreateSnapshotAsync(Create("before_update"), default);
        // The snapshot holds the small plan's 1 core and 1024 memory; the plan change after it
        // moves the server to large.
        await Provider.ChangePlanAsync(new PanelChangePackageContext(_panel.Server, _panel.Service(), new PanelPackage("large")), default);

        // Restore brings those values back and leaves the server running again.
        Assert.Equal(PanelOperationOutcome.Done, (await Provider.RestoreSnapshotAsync(Point("before_update"), default)).Outcome);
        Assert.Equal(("1", "1024"), (_panel.Config()["cores"], _panel.Config()["memory"]));
        Assert.True(_panel.Node.Machines[100].Running);
    }

    [Fact]
    public async Task DeleteSnapshot_TakesItOffTheList()
    {
        await _panel.CreateAsync();
        await Provider.CreateSnapshotAsync(Create("before_update"), default);

        Assert.Equal(PanelOperationOutcome.Done, (await Provider.DeleteSnapshotAsync(Point("before_update"), default)).Outcome);
        Assert.Empty((await Provider.ListSnapshotsAsync(_panel.Account(), default)).Value!);
    }

    [Fact]
    public async Task CreateAndListBackups_AnswerPendingThenShowTheArchiveUnderItsName()
    {
        await _panel.CreateAsync();

        // Creating a backup answers Pending even with tasks not held; the repeat finds the archive
        // and answers AlreadyDone.
        Assert.Equal(PanelOperationOutcome.Pending, (await Provider.CreateBackupAsync(Create("nightly"), default)).Outcome);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await Provider.CreateBackupAsync(Create("nightly"), default)).Outcome);
        var point = Assert.Single((await Provider.ListBackupsAsync(_panel.Account(), default)).Value!);

        Assert.Equal("nightly", point.Label);
        // The id is the archive volume id on the local backup storage set in Panel, for vmid 100,
        // and the given name becomes the label.
        Assert.StartsWith("local:backup/vzdump-qemu-100-", point.Id);
        Assert.True(point.SizeBytes > 0);
        Assert.NotNull(point.CreatedAt);
    }

    [Fact]
    public async Task RestoreBackup_PutsTheArchivedConfigurationBack()
    {
        await _panel.CreateAsync();
        await Provider.CreateBackupAsync(Create("nightly"), default);
        // The archive's volume id is read from the node and used as the restore point id.
        var id = _panel.Node.Archives.Single().Volid;
        await Provider.ChangePlanAsync(new PanelChangePackageContext(_panel.Server, _panel.Service(), new PanelPackage("large")), default);

        Assert.Equal(PanelOperationOutcome.Done, (await Provider.RestoreBackupAsync(Point(id), default)).Outcome);
        Assert.Equal(("1", "1024"), (_panel.Config()["cores"], _panel.Config()["memory"]));
        Assert.True(_panel.Node.Machines[100].Running);
    }

    [Fact]
    public async Task DeleteBackup_RemovesTheArchive()
    {
        await _panel.CreateAsync();
        await Provider.CreateBackupAsync(Create("nightly"), default);

        Assert.Equal(PanelOperationOutcome.Done, (await Provider.DeleteBackupAsync(Point(_panel.Node.Archives.Single().Volid), default)).Outcome);
        Assert.Empty(_panel.Node.Archives);
    }

    [Fact]
    public async Task WithoutBackupStorage_EveryBackupJobIsNotSupported()
    {
        // With no backup_storage setting, listing and every backup action are answered
        // NotSupported, and no archive is made.
        var panel = new Panel(backupStorage: null);
        await panel.CreateAsync();
        var point = new VirtualServerRestorePointContext(panel.Server, panel.Service(), "local:backup/vzdump-qemu-100-x.vma.zst");

        var list = await panel.Provider.ListBackupsAsync(panel.Account(), default);
        PanelActionResult[] actions =
        [
            await panel.Provider.CreateBackupAsync(new VirtualServerRestorePointCreateContext(panel.Server, panel.Service(), "nightly"), default),
            await panel.Provider.RestoreBackupAsync(point, default),
            await panel.Provider.DeleteBackupAsync(point, default),
        ];

        Assert.Equal(PanelRefusalReason.NotSupported, list.Reason);
        Assert.All(actions, action => Assert.Equal(PanelRefusalReason.NotSupported, action.Reason));
        Assert.Empty(panel.Node.Archives);
    }

    [Fact]
    public async Task BadNames_AreRefusedBeforeAnyLookup()
    {
        // Service 2 has no server, so a lookup would answer not found.
        Assert.Equal(PanelRefusalReason.Unsupported, (await Provider.CreateSnapshotAsync(Create("1st", service: 2), default)).Reason);
        // A snapshot name starting with a digit gives Unsupported, and a backup name in double
        // braces gives OptionNotAllowed.
        Assert.Equal(PanelRefusalReason.OptionNotAllowed, (await Provider.CreateBackupAsync(Create("{{guestname}}", service: 2), default)).Reason);
    }

    [Fact]
    public async Task MissingSnapshot_DeleteIsAlreadyDoneRestoreIsNotFound()
    {
        await _panel.CreateAsync();

        // Deleting a missing snapshot answers AlreadyDone, while restoring one answers NotFound.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await Provider.DeleteSnapshotAsync(Point("gone"), default)).Outcome);
        Assert.Equal(PanelOperationOutcome.NotFound, (await Provider.RestoreSnapshotAsync(Point("gone"), default)).Outcome);
    }

    [Fact]
    public async Task RunningRestore_IsPendingForItsNameAndRefusedForAnother()
    {
        await _panel.CreateAsync();
        await Provider.CreateSnapshotAsync(Create("first"), default);
        await Provider.CreateSnapshotAsync(Create("second"), default);
        await Provider.StopServerAsync(_panel.Account(), default);
        // With tasks held, the restore started by the first call stays unfinished.
        _panel.Node.HoldTasks = true;

        Assert.Equal(PanelOperationOutcome.Pending, (await Provider.RestoreSnapshotAsync(Point("first"), default)).Outcome);
        // A repeat for the same snapshot answers Pending again.
        Assert.Equal(PanelOperationOutcome.Pending, (await Provider.RestoreSnapshotAsync(Point("first"), default)).Outcome);
        // While that restore runs, a restore of another snapshot is refused as Unavailable.
        Assert.Equal(PanelRefusalReason.Unavailable, (await Provider.RestoreSnapshotAsync(Point("second"), default)).Reason);

        _panel.Node.FinishTasks();
        // Once the held task finishes, the same request answers Done.
        Assert.Equal(PanelOperationOutcome.Done, (await Provider.RestoreSnapshotAsync(Point("first"), default)).Outcome);
    }

    [Fact]
    public async Task RunningBackup_IsPendingForItsNameAndRefusedForAnother()
    {
        await _panel.CreateAsync();
        _panel.Node.HoldTasks = true;

        Assert.Equal(PanelOperationOutcome.Pending, (await Provider.CreateBackupAsync(Create("nightly"), default)).Outcome);
        Assert.Equal(PanelOperationOutcome.Pending, (await Provider.CreateBackupAsync(Create("nightly"), default)).Outcome);
        // A backup under another name while nightly runs is refused with NotSupported.
        Assert.Equal(PanelRefusalReason.NotSupported, (await Provider.CreateBackupAsync(Create("weekly"), default)).Reason);
    }

    [Fact]
    public async Task FailedBackupTask_IsRefused()
    {
        await _panel.CreateAsync();
        _panel.Node.HoldTasks = true;
        await Provider.CreateBackupAsync(Create("nightly"), default);
        // The held backup task is finished as failed.
        _panel.Node.FinishTasks(succeed: false);

        // Asking again for the same name is then refused with NotSupported rather than answered
        // Pending.
        Assert.Equal(PanelRefusalReason.NotSupported, (await Provider.CreateBackupAsync(Create("nightly"), default)).Reason);
    }

    [Fact]
    public async Task BackupFinishedBeforeItsArchiveIsListed_IsPendingThenAlreadyDone()
    {
        await _panel.CreateAsync();
        _panel.Node.HoldTasks = true;
        await Provider.CreateBackupAsync(Create("nightly"), default);
        _panel.Node.FinishTasks();
        // Clearing Archives after the task finishes leaves a finished backup whose archive is not
        // listed.
        _panel.Node.Archives.Clear();

        Assert.Equal(PanelOperationOutcome.Pending, (await Provider.CreateBackupAsync(Create("nightly"), default)).Outcome);
        // The first retry answers Pending, and the second answers AlreadyDone although Archives is
        // still empty, so that answer does not depend on the archive being listed.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await Provider.CreateBackupAsync(Create("nightly"), default)).Outcome);
        Assert.Empty(_panel.Node.Archives);
    }
}
