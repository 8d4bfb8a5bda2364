/*
 * Tests drive tool update preparation against a LoopbackServer that serves GitHub-style release
 * JSON and zipped downloads. InstallMaa installs a MAA tool, points both GitHub URLs at the
 * server, and seeds an older resource version.json, so the served releases look newer. The
 * coordinator tests check that an out-of-date MAA is updated only once, that a missing tool is
 * dropped from the round with a failed history record, and that a pending update whose backup is
 * gone blocks the round before any request is made. The resource tests inject faults at named
 * points through FaultHook and check that a failed or interrupted update leaves or restores the
 * old resources.
 */
using System.IO.Compression;
using System.Text;
using GachaOps.Core.Adapters;
using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Tests;

public class UpdateTests
{
    /// <summary>
    /// The two version.json bodies differ only in last_updated: the older one is written locally
    /// and the newer one is inside the served resource zip.
    /// </summary>
    const string OldResources = """{"last_updated":"2026-11-01"}""", NewResources = """{"last_updated":"2026-12-01"}""";

    static byte[] Zip(params (string Name, string Text)[] files)
    {
        var buffer = new MemoryStream();
        // ZipArchive writes the central directory when it is disposed, so ToArray must run after
        // this using block ends; MemoryStream.ToArray still works after the archive closes the
        // stream.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var entry = new StreamWriter(archive.CreateEntry(name).Open())) entry.Write(text);
        return buffer.ToArray();
    }

    /// <summary>A release site with MAA v5.9.0 and resources of 2026-12-01.</summary>
    static LoopbackServer ReleaseServer() => new(path => path switch
    {
        _ when path.EndsWith("/MaaAssistantArknights/releases/latest") => LoopbackServer.Text("""{"tag_name":"v5.9.0"}"""),
        _ when path.EndsWith("/MaaResource/releases/latest") => LoopbackServer.Text("""{"tag_name":"2026-12-01"}"""),
        _ when path.Contains("/MaaAssistantArknights/releases/download/v5.9.0/") => (200, Zip(("MAA", "new program"))),
        _ when path.Contains("/MaaResource/releases/download/2026-12-01/") => (200, Zip(("resource/version.json", NewResources), ("resource/stages.json", "{}"))),
        _ => (404, [])
    });

    static AppSettings InstallMaa(LoopbackServer server)
    {
        // Update checks before a run are turned on, and both the API and site URLs point at the
        // local server, so every release lookup and download goes to it.
        var settings = StandInTools.Install((ToolId.Maa, "finish")) with { CheckToolUpdatesBeforeRun = true, GitHubApiUrl = server.Url, GitHubSiteUrl = server.Url };
        Directory.CreateDirectory(ResourceFolder(settings));
        File.WriteAllText(Path.Combine(ResourceFolder(settings), "version.json"), OldResources);
        return settings;
    }

    /// <summary>
    /// Resources sit in a resource folder next to the MAA executable, which matches the resource/
    /// prefix of the entries in the served zip.
    /// </summary>
    static string ResourceFolder(AppSettings settings) => Path.Combine(Path.GetDirectoryName(settings.MaaPath)!, "resource");

    [Fact]
    public async Task Preparation_updates_an_out_of_date_maa_once()
    {
        using var server = ReleaseServer();
        var settings = InstallMaa(server);
        var coordinator = new ToolUpdateCoordinator(TestFolder.Create());
        var activity = new List<ToolUpdateActivityPhase>();
        // Each reported phase is collected so that the order in which distinct phases first appear
        // can be checked afterwards.
        coordinator.UpdateActivityChanged += update => activity.Add(update.Phase);

        var first = await coordinator.PrepareAsync(StandInTools.Adapters, settings.WorkflowTasks!, settings, default, default);
        Assert.True(first.Succeeded);
        Assert.Empty(first.Warnings);
        Assert.Equal(["MAA v5.9.0", "MAA 资源 2026-12-01"], first.UpdatedItems);
        Assert.Equal("new program", File.ReadAllText(settings.MaaPath));
        Assert.Equal(NewResources, File.ReadAllText(Path.Combine(ResourceFolder(settings), "version.json")));
        Assert.Equal([ToolUpdateActivityPhase.Checking, ToolUpdateActivityPhase.Updating], activity.Distinct());

        // The installed program and resources now match the server, so a second preparation finds
        // nothing to update and the single task stays runnable.
        var second = await coordinator.PrepareAsync(StandInTools.Adapters, settings.WorkflowTasks!, settings, default, default);
        Assert.Empty(second.UpdatedItems);
        Assert.Empty(second.Warnings);
        Assert.Single(second.RunnableTasks);
    }

    [Fact]
    public async Task A_missing_tool_is_not_runnable_and_the_other_tool_is()
    {
        var settings = StandInTools.Install((ToolId.BetterGi, "finish"), (ToolId.MaaEnd, "finish"));
        // Adding a suffix makes the MaaEnd path point at nothing while BetterGi stays installed.
        settings = settings with { MaaEndPath = settings.MaaEndPath + ".missing" };
        var prepared = await new ToolUpdateCoordinator(TestFolder.Create()).PrepareAsync(StandInTools.Adapters, settings.WorkflowTasks!, settings, default, default);
        // Preparation still succeeds; the missing tool shows up only as a failed history record
        // tied to this preparation's WorkflowRunId.
        Assert.True(prepared.Succeeded);
        Assert.Equal([ToolId.BetterGi], prepared.RunnableTasks.Select(task => task.ToolId));
        var record = Assert.Single(prepared.HistoryRecords);
        Assert.Equal((ToolId.MaaEnd, RunState.Failed, prepared.WorkflowRunId), (record.ToolId, record.State, record.WorkflowRunId!.Value));
        Assert.Contains("找不到 MaaEnd", record.Message);
    }

    [Fact]
    public async Task A_pending_update_without_its_backup_blocks_the_round()
    {
        using var server = ReleaseServer();
        var settings = InstallMaa(server);
        var dataRoot = TestFolder.Create();
        // The persisted pending update names a backup folder that was never created, so it cannot
        // be restored.
        new ToolUpdateStateStore(dataRoot).Save(new ToolUpdatePersistentState { Pending = new("v5.9.0", Path.Combine(dataRoot, "gone")) });
        var prepared = await new ToolUpdateCoordinator(dataRoot).PrepareAsync(StandInTools.Adapters, settings.WorkflowTasks!, settings, default, default);
        Assert.False(prepared.Succeeded);
        Assert.Contains("无法恢复", prepared.BlockReason);
        // No requests reached the server, which shows that the round is blocked before any update
        // check.
        Assert.Empty(server.Requests);
    }

    /// <summary>
    /// Each updater gets its own fresh data folder, and FaultHook throws an IOException at any
    /// point listed in failAt.
    /// </summary>
    static MaaResourceUpdater Resources(LoopbackServer server, params MaaResourceUpdateFaultPoint[] failAt) => new(
        new GitHubReleaseClient(new HttpClient(), server.Url), new HttpClient(), server.Url, TestFolder.Create())
    {
        FaultHook = point => { if (failAt.Contains(point)) throw new IOException("fault at " + point); }
    };

    [Fact]
    public async Task A_resource_update_failed_after_writing_leaves_the_old_resources()
    {
        using var server = ReleaseServer();
        var settings = InstallMaa(server);
        // The fault comes after the new files are written, yet the update reports failure instead
        // of throwing, and the resource folder keeps the old version.json without the new
        // stages.json.
        var resources = Resources(server, MaaResourceUpdateFaultPoint.AfterResourceFileWrite);
        var result = await resources.UpdateAsync(settings.MaaPath, await resources.CheckAsync(settings.MaaPath, default), default);
        Assert.False(result.Succeeded);
        Assert.Equal(OldResources, File.ReadAllText(Path.Combine(ResourceFolder(settings), "version.json")));
        Assert.False(File.Exists(Path.Combine(ResourceFolder(settings), "stages.json")));
    }

    [Fact]
    public async Task Recovery_after_a_stop_between_backup_and_commit_restores_the_old_resources()
    {
        using var server = ReleaseServer();
        var settings = InstallMaa(server);
        // The stop is a failure before the commit whose rollback fails too.
        var resources = Resources(server, MaaResourceUpdateFaultPoint.BeforeCommit, MaaResourceUpdateFaultPoint.DuringRollback);
        var plan = await resources.CheckAsync(settings.MaaPath, default);
        // With the rollback also failing, UpdateAsync throws and leaves the new version.json in
        // place, which is the state that recovery has to repair.
        await Assert.ThrowsAsync<IOException>(() => resources.UpdateAsync(settings.MaaPath, plan, default));
        Assert.Equal(NewResources, File.ReadAllText(Path.Combine(ResourceFolder(settings), "version.json")));

        Assert.Equal(MaaResourceRecoveryKind.RolledBack, (await resources.RecoverAsync(settings.MaaPath, default)).Kind);
        Assert.Equal(OldResources, File.ReadAllText(Path.Combine(ResourceFolder(settings), "version.json")));
        // After a successful rollback nothing is left pending, so a second recovery does nothing.
        Assert.Equal(MaaResourceRecoveryKind.NoAction, (await resources.RecoverAsync(settings.MaaPath, default)).Kind);
    }
}
