using System.Diagnostics;
using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Tests;

public class QueueTests
{
    /// <summary>
    /// Collects every recorded run and log line in arrival order. Passing a queue lets a test read
    /// its state afterwards, and onStatus receives the queue so a handler can steer the run while
    /// it goes.
    /// </summary>
    static async Task<(QueueRunResult Result, List<RunRecord> Records, List<string> Log)> RunAsync(
        AppSettings settings, AutomationQueueService? queue = null, Action<AutomationQueueService, ToolStatusUpdate>? onStatus = null)
    {
        queue ??= new AutomationQueueService();
        var records = new List<RunRecord>();
        var log = new List<string>();
        queue.RunRecorded += records.Add;
        queue.LogReceived += (tool, line) => log.Add($"{tool}: {line}");
        queue.StatusChanged += update => onStatus?.Invoke(queue, update);
        var result = await queue.RunAsync(StandInTools.Adapters, settings.WorkflowTasks!, settings, CancellationToken.None, Guid.NewGuid());
        return (result, records, log);
    }

    [Fact]
    public async Task Two_tools_run_in_order_and_their_log_lines_arrive()
    {
        var (result, records, log) = await RunAsync(StandInTools.Install((ToolId.BetterGi, "finish"), (ToolId.MaaEnd, "finish")));
        Assert.Equal(QueueRunResult.AllPlannedTasksCompleted, result);
        Assert.Equal([(ToolId.BetterGi, RunState.Succeeded), (ToolId.MaaEnd, RunState.Succeeded)], records.Select(r => (r.ToolId, r.State)));
        Assert.Contains("BetterGi: ", log[0]);
        // MaaEnd's channel 1 task shows up in its logged arguments.
        Assert.Contains(log, line => line.StartsWith("MaaEnd: ") && line.EndsWith("参数：--run --channel 1"));
        // The second tool starts only after the first has ended.
        Assert.True(records[0].EndedAt <= records[1].StartedAt);
    }

    [Fact]
    public async Task Exit_without_finishing_fails_a_hang_times_out_and_errors_are_kept()
    {
        // The hang mode never finishes, so the 1.5 s limit ends it as TimedOut. The error mode
        // finishes with [ERR] lines and counts as CompletedWithErrors.
        var settings = StandInTools.Install((ToolId.Maa, "exit"), (ToolId.MaaEnd, "hang"), (ToolId.BetterGi, "error")) with { TaskTimeLimit = TimeSpan.FromSeconds(1.5) };
        var (result, records, _) = await RunAsync(settings);
        Assert.Equal(QueueRunResult.NotAllPlannedTasksCompleted, result);
        Assert.Equal([RunState.Failed, RunState.TimedOut, RunState.CompletedWithErrors], records.Select(r => r.State));
        // Exiting without finishing keeps the tool's exit code, here 3, and the record's log
        // excerpt ends with its last log line.
        Assert.Equal(3, records[0].ExitCode);
        Assert.Contains("正在执行任务", records[0].LogExcerpt.Last());
        Assert.Contains(records[2].LogExcerpt, line => line.Contains("[ERR]"));
    }

    [Fact]
    public async Task Stop_after_current_leaves_the_next_task_stopped()
    {
        var (result, records, _) = await RunAsync(StandInTools.Install((ToolId.Maa, "finish"), (ToolId.BetterGi, "finish")),
            onStatus: (queue, update) => { if (update.State == RunState.Running) Assert.True(queue.StopAfterCurrent()); });
        Assert.Equal([RunState.Succeeded, RunState.Stopped], records.Select(r => r.State));
        Assert.Equal(QueueRunResult.NotAllPlannedTasksCompleted, result);
    }

    [Fact]
    public async Task A_tool_already_running_blocks_the_start()
    {
        var settings = StandInTools.Install((ToolId.MaaEnd, "hang"));
        using var running = Process.Start(settings.MaaEndPath);
        try
        {
            while (!File.Exists(Path.Combine(Path.GetDirectoryName(settings.MaaEndPath)!, "debug", "maaend.log"))) await Task.Delay(50);
            var queue = new AutomationQueueService();
            var (result, records, _) = await RunAsync(settings, queue);
            Assert.Equal(QueueRunResult.NotAllPlannedTasksCompleted, result);
            // A blocked start runs nothing and records nothing, and the reason is kept on the
            // queue.
            Assert.Empty(records);
            Assert.Contains("MaaEnd 已在运行", queue.StartupBlockReason);
        }
        finally { running.Kill(entireProcessTree: true); }
    }

    [Fact]
    public void Maa_waits_for_its_exit_only_when_its_config_says_it_exits()
    {
        var settings = StandInTools.Install((ToolId.Maa, "finish"));
        var maa = StandInTools.Adapters.Single(adapter => adapter.ToolId == ToolId.Maa);
        // Without a gui.json beside Maa, completion evidence alone ends the task. Once the Default
        // configuration says ExitMaa, the queue must also wait for Maa's process to exit.
        Assert.Equal(CompletionFinalizationPolicy.CompleteOnEvidence, maa.GetFinalizationPolicy(settings));
        var config = Path.Combine(Path.GetDirectoryName(settings.MaaPath)!, "config", "gui.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, """{ "Configurations": { "Default": { "MainFunction.ActionAfterCompleted": "ExitMaa" } } }""");
        Assert.Equal(CompletionFinalizationPolicy.RequireProcessExit, maa.GetFinalizationPolicy(settings));
    }
}
