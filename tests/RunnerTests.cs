using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Tests;

public class RunnerTests
{
    /// <summary>The window's part: answers a rerun offer as told and keeps what it was shown.</summary>
    sealed class TestHost(AppSettings settings) : IWorkflowRunHost
    {
        public AppSettings CurrentSettings => settings;
        /// <summary>
        /// Declines every rerun offer unless a test swaps in its own answer.
        /// </summary>
        public Func<bool> AnswerRerun { get; set; } = () => false;
        public List<string> Messages { get; } = [];
        public int Closed { get; private set; }
        public bool IsStartBlocked => false;
        public bool IsClosePending => false;
        public bool IsClosing => false;
        public bool HasShutdownStarted => false;
        public Task<AppSettings> SaveSettingsForRunAsync() => Task.FromResult(settings.CreateRunSnapshot());
        public AppSettings ReadCurrentRunPreferences() => settings;
        public string CheckDesktop(bool wakeForForeground) => null!;
        public Task<bool> WaitForCountdownAsync() => Task.FromResult(true);
        public void InteractionChanged() { }
        public void RoundStarting() { }
        public void SummaryChanged() { }
        public void QueueControlsChanged(bool running) { }
        public void SetStatus(string message, WorkflowRunTone tone) { }
        public void SetScheduledStatus(string message) { }
        public void OnToolStatus(ToolStatusUpdate update) { }
        public void OnToolLog(ToolId toolId, string message) { }
        public void OnToolUpdateActivity(ToolUpdateActivity activity) { }
        public Task ShowToolUpdateCompletionAsync(IReadOnlyList<string> updatedItems) => Task.CompletedTask;
        public void HideToolUpdateOverlay() { }
        public void LogToolUpdateWarnings(IReadOnlyList<ToolPreparationWarning> warnings) { }
        public Task RefreshHistoryAsync() => Task.CompletedTask;
        public void Minimize() { }
        public void Restore() { }
        public void Close() => Closed++;
        public bool ShowMessage(string title, string message, bool warning, bool offerRerun = false)
        {
            Messages.Add(message);
            // Only a rerun offer can come back true, while plain messages are recorded and
            // answered false.
            return offerRerun && AnswerRerun();
        }
        /// <summary>
        /// Hands back every offered task, so a rerun covers all unfinished ones.
        /// </summary>
        public IReadOnlyList<WorkflowTaskSetting> SelectRerunTasks(IReadOnlyList<WorkflowTaskSetting> tasks) => tasks;
    }

    /// <summary>
    /// A fixed time that a test moves by hand. With UTC as the local zone, schedule times such as
    /// 07:30 compare directly with the UTC instants the tests build.
    /// </summary>
    sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    /// <summary>
    /// Each call gets a fresh data folder. The same HistoryStore and CrashLogStore go both to
    /// WorkflowRunHistory and to the runner, and the store is returned so tests can read what the
    /// round saved.
    /// </summary>
    static (WorkflowRunner Runner, HistoryStore History) Create(TestHost host, TimeProvider? clock = null)
    {
        var dataRoot = TestFolder.Create();
        var history = new HistoryStore(dataRoot);
        var crashLog = new CrashLogStore(dataRoot);
        return (new WorkflowRunner(host, StandInTools.Adapters, new ToolUpdateCoordinator(dataRoot), new WorkflowRunHistory(history, crashLog),
            history, crashLog, new NotificationService(), dataRoot, CancellationToken.None, clock), history);
    }

    /// <summary>
    /// This is the same mode file that StandInTools.Install writes beside each tool, so rewriting
    /// it changes what the next launch does.
    /// </summary>
    static string ModeFile(string executable) => executable + ".mode";

    [Fact]
    public async Task A_manual_run_saves_succeeded_records_and_closes_when_set_to()
    {
        // With both tools succeeding and CloseWhenAllCompleted on, the round closes the host
        // exactly once.
        var settings = StandInTools.Install((ToolId.BetterGi, "finish"), (ToolId.MaaEnd, "finish")) with { CloseWhenAllCompleted = true };
        var host = new TestHost(settings);
        var (runner, history) = Create(host);
        await runner.RunManualAsync();
        Assert.Equal([(ToolId.BetterGi, RunState.Succeeded), (ToolId.MaaEnd, RunState.Succeeded)], (await history.ReadAllAsync()).Select(r => (r.ToolId, r.State)));
        Assert.Equal("GachaOps · 任务已完成", runner.LastSummary!.Title);
        Assert.Equal(1, host.Closed);
    }

    [Fact]
    public async Task A_failed_task_is_offered_for_rerun_and_only_it_runs_again()
    {
        var settings = StandInTools.Install((ToolId.BetterGi, "finish"), (ToolId.MaaEnd, "exit"));
        // Switching MaaEnd to finish before accepting means the offered rerun succeeds.
        var host = new TestHost(settings) { AnswerRerun = () => { File.WriteAllText(ModeFile(settings.MaaEndPath), "finish"); return true; } };
        var (runner, history) = Create(host);
        await runner.RunManualAsync();
        var records = await history.ReadAllAsync();
        Assert.Equal([(ToolId.BetterGi, RunState.Succeeded), (ToolId.MaaEnd, RunState.Failed), (ToolId.MaaEnd, RunState.Succeeded)],
            records.Select(r => (r.ToolId, r.State)));
        // The rerun's record points back to the failed round through ParentWorkflowRunId.
        Assert.Equal(records[1].WorkflowRunId, records[2].ParentWorkflowRunId);
        // Only MaaEnd is listed as unfinished, since BetterGi has a succeeded record.
        Assert.Contains("以下任务未完成：MaaEnd", host.Messages[0]);
        Assert.Equal(0, host.Closed);
    }

    [Fact]
    public async Task The_automatic_rerun_happens_once()
    {
        // MaaEnd keeps failing, yet only two records appear. ShouldRerunAutomatically is false for
        // a rerun, so the failed rerun starts no third round.
        var settings = StandInTools.Install((ToolId.MaaEnd, "exit")) with { RerunUnfinishedTasksOnce = true };
        var (runner, history) = Create(new TestHost(settings));
        await runner.RunManualAsync();
        var records = await history.ReadAllAsync();
        Assert.Equal([RunState.Failed, RunState.Failed], records.Select(r => r.State));
        Assert.Equal(records[0].WorkflowRunId, records[1].ParentWorkflowRunId);
    }

    [Fact]
    public async Task A_scheduled_request_runs_once_per_due_time_and_is_skipped_outside_it()
    {
        var settings = StandInTools.Install((ToolId.BetterGi, "finish")) with { ScheduleTimes = ["07:30"] };
        var clock = new Clock(new DateTimeOffset(2026, 12, 13, 7, 31, 0, TimeSpan.Zero));
        var host = new TestHost(settings);
        var (runner, history) = Create(host, clock);
        // At 07:31 the 07:30 request runs, and the second request for the same due time adds no
        // record.
        await runner.HandleScheduledRequestAsync(new ScheduledRequest("07:30"), null, initialized: true, registered: true);
        await runner.HandleScheduledRequestAsync(new ScheduledRequest("07:30"), null, initialized: true, registered: true);
        Assert.Equal([RunState.Succeeded], (await history.ReadAllAsync()).Select(r => r.State));

        // At 09:31 the 07:30 time has been missed, so a Skipped record is saved. The only message
        // shown explains it, which means the clean first round showed none.
        clock.Now = clock.Now.AddHours(2);
        await runner.HandleScheduledRequestAsync(new ScheduledRequest("07:30"), null, initialized: true, registered: true);
        Assert.Equal([RunState.Succeeded, RunState.Skipped], (await history.ReadAllAsync()).Select(r => r.State));
        Assert.Contains("已错过定时时间 07:30", host.Messages.Single());
    }

    [Fact]
    public void Scheduled_admission_and_time_rules()
    {
        var settings = new AppSettings { ScheduleTimes = ["23:50"] };
        var justAfterMidnight = new DateTimeOffset(2026, 12, 14, 0, 2, 0, TimeSpan.Zero);
        // Just after midnight, 23:50 resolves to the previous day and is admitted.
        Assert.Null(ScheduledLaunch.Validate(settings, new ScheduledRequest("23:50"), justAfterMidnight, TimeZoneInfo.Utc, out var due));
        Assert.Equal(new DateTimeOffset(2026, 12, 13, 23, 50, 0, TimeSpan.Zero), due);
        // Twenty-three hours later it is 23:02, so yesterday's 23:50 no longer counts and today's
        // is still ahead.
        Assert.StartsWith("未到定时时间", ScheduledLaunch.Validate(settings, new ScheduledRequest("23:50"), justAfterMidnight.AddHours(23), TimeZoneInfo.Utc, out _));
        // A time not in ScheduleTimes is refused.
        Assert.NotNull(ScheduledLaunch.Validate(settings, new ScheduledRequest("23:51"), justAfterMidnight, TimeZoneInfo.Utc, out _));
        // With the second flag set, the running-task block wins over the desktop reason. With it
        // clear and the third flag set, the desktop reason is returned.
        Assert.Equal("已有任务正在运行", ScheduledLaunch.AdmissionBlock(true, true, false, "屏幕已锁定"));
        Assert.Equal("屏幕已锁定", ScheduledLaunch.AdmissionBlock(true, false, true, "屏幕已锁定"));
    }

    [Fact]
    public void Closing_after_completion_needs_every_task_cleanly_completed()
    {
        var settings = new AppSettings { CloseWhenAllCompleted = true };
        RunRecord[] succeeded = [new() { State = RunState.Succeeded }];
        // Each false case breaks one condition: a result with errors, history not saved, or an
        // update warning.
        Assert.True(WorkflowAutomationPolicy.ShouldExitAfterCompletion(settings, QueueRunResult.AllPlannedTasksCompleted, false, true, succeeded, []));
        Assert.False(WorkflowAutomationPolicy.ShouldExitAfterCompletion(settings, QueueRunResult.AllPlannedTasksCompletedWithErrors, false, true,
            [new() { State = RunState.CompletedWithErrors }], []));
        Assert.False(WorkflowAutomationPolicy.ShouldExitAfterCompletion(settings, QueueRunResult.AllPlannedTasksCompleted, false, false, succeeded, []));
        Assert.False(WorkflowAutomationPolicy.ShouldExitAfterCompletion(settings, QueueRunResult.AllPlannedTasksCompleted, false, true, succeeded,
            [new ToolPreparationWarning(ToolId.Maa, "无法检查更新")]));
    }
}
