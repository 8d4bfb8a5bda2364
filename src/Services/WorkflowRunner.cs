/*
 * Runs one workflow at a time from admission to final summary. Manual, startup, scheduled and
 * rerun starts all pass through RunExclusiveAsync, which registers the running task before
 * RunFromSettingsAsync saves settings, builds the enabled task snapshot and hands it to
 * RunRoundAsync. A round does tool preparation and then the automation queue, with queue and
 * preparation events wired to the host and history only while that round runs. The active task,
 * preparation token source, rerun source, skip-report counter and LastSummary are shared state,
 * and the busy checks that gate every new start read them. After a round, its finally block
 * records the scheduled result, builds the summary, notifies and sets status; the round may then
 * recurse as an automatic rerun or offer a manual rerun.
 */
using GachaOps.Core.Abstractions;
using GachaOps.Core.Models;
using System.ComponentModel;
using System.Text.Json;

namespace GachaOps.Core.Services;

/// <summary>
/// 持有 GachaOps 工作流生命周期：启动准备、自动化队列、历史、通知和诊断。
/// 它只调用窗口接口，不直接依赖具体窗口类型。
/// </summary>
public sealed class WorkflowRunner
{
    /// <summary>
    /// Public so callers can match it; it is used both for a scheduled skip and for an
    /// unstarted-run summary when saving settings returns null.
    /// </summary>
    public const string SettingsSaveFailureReason = "设置未保存，本次任务未启动";
    public const string StopAfterCurrentMessage = "已停止后续任务；当前任务会继续运行";

    private readonly IWorkflowRunHost _host;
    private readonly IReadOnlyList<IAutomationAdapter> _adapters;
    private readonly ToolUpdateCoordinator _preparation;
    private readonly WorkflowRunHistory _runHistory;
    private readonly HistoryStore _historyStore;
    private readonly CrashLogStore _crashLog;
    private readonly NotificationService _notifications;
    private readonly string _dataRoot;
    private readonly AutomationQueueService _queue;
    private readonly CancellationToken _monitoringCancellation;
    private readonly TimeProvider _scheduleClock;
    private readonly ScheduledLaunchStore _scheduledStore;
    /// <summary>
    /// Non-null from admission until RunAdmittedAsync's finally clears it; while set, IsBusy is
    /// true and every new start is refused.
    /// </summary>
    private Task? _activeWorkflow;
    /// <summary>
    /// Assigned only while PrepareAsync is awaited, so IsPreparing and CancelPreparation act only
    /// during preparation.
    /// </summary>
    private CancellationTokenSource? _preparationCancellation;
    /// <summary>
    /// Rerun candidate from the last finished round. It is compared with != after modal dialogs,
    /// which for this record compares its three members by value, to detect that another round or
    /// skip report replaced it.
    /// </summary>
    private RerunSource? _rerunSource;
    /// <summary>
    /// Count of skip reports still in progress, dialog included. Any positive count makes IsBusy
    /// true and blocks rerun offers and automatic close.
    /// </summary>
    private int _scheduledSkipReports;
    /// <summary>
    /// True from scheduled admission until that run ends, so a second scheduled request arriving
    /// meanwhile gets a block reason from AdmissionBlock.
    /// </summary>
    private bool _scheduleAdmissionBusy;

    public WorkflowRunSummary? LastSummary { get; private set; }
    /// <summary>
    /// Busy covers both a running workflow and any pending scheduled skip report.
    /// </summary>
    public bool IsBusy => _activeWorkflow is not null || _scheduledSkipReports > 0;
    public bool IsPreparing => _preparationCancellation is not null;
    /// <summary>
    /// Turns false once Cancel was requested, so a second cancel call returns false.
    /// </summary>
    public bool CanCancelPreparation => _preparationCancellation is { IsCancellationRequested: false };
    public bool StopAfterCurrentRequested { get; private set; }

    public WorkflowRunner(
        IWorkflowRunHost host, IReadOnlyList<IAutomationAdapter> adapters, ToolUpdateCoordinator preparation,
        WorkflowRunHistory runHistory, HistoryStore historyStore, CrashLogStore crashLog,
        NotificationService notifications, string dataRoot, CancellationToken monitoringCancellation,
        TimeProvider? scheduleClock = null)
    {
        _host = host; _adapters = adapters; _preparation = preparation; _runHistory = runHistory;
        _historyStore = historyStore; _crashLog = crashLog; _notifications = notifications;
        _dataRoot = dataRoot; _monitoringCancellation = monitoringCancellation;
        // The clock is injectable for schedule validation; without one the system clock is used.
        _scheduleClock = scheduleClock ?? TimeProvider.System;
        _queue = new AutomationQueueService(); _scheduledStore = new ScheduledLaunchStore(_dataRoot);
    }

    public Task RunManualAsync() => RunExclusiveAsync(startedAutomatically: false);
    /// <summary>
    /// A startup run counts as automatic, which later enables the countdown, skips minimizing and
    /// restores the window on early exits.
    /// </summary>
    public Task RunStartupIfEnabledAsync() =>
        _host.CurrentSettings.RunWorkflowOnStartup ? RunExclusiveAsync(startedAutomatically: true) : Task.CompletedTask;

    public async Task HandleScheduledRequestAsync(ScheduledRequest request, string? foregroundBlock,
        bool initialized, bool registered)
    {
        // Validation runs first and reports the due time. Only a request that passes is claimed in
        // the store. A false TryClaim returns without any report, while an I/O, access or JSON
        // failure becomes a block reason plus a crash log entry.
        var now = _scheduleClock.GetUtcNow();
        var blocked = ScheduledLaunch.Validate(_host.CurrentSettings, request, now, _scheduleClock.LocalTimeZone,
            out var due);
        if (blocked is null)
        {
            try { if (!_scheduledStore.TryClaim(request, due)) return; }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or JsonException)
            {
                blocked = "无法安全保存定时认领记录";
                _crashLog.TryWrite("ScheduledClaim", exception);
            }
        }
        // ??= keeps any earlier reason, so admission checks only apply when validation and the
        // claim both passed.
        blocked ??= ScheduledLaunch.AdmissionBlock(initialized,
            IsBusy || _host.IsStartBlocked || _scheduleAdmissionBusy, registered, foregroundBlock);
        if (blocked is not null) { await ReportScheduledSkipAsync(request, blocked); return; }
        // Set before the first await so an overlapping scheduled request sees admission as busy.
        _scheduleAdmissionBusy = true;
        try
        {
            _scheduledStore.Record(request, "进入启动准备");
            await RunExclusiveAsync(startedAutomatically: true, scheduledRequest: request);
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidOperationException)
        {
            _crashLog.TryWrite("ScheduledRun", exception);
            await ReportScheduledSkipAsync(request, "定时入口执行失败，请检查本地诊断日志");
            _host.Restore();
        }
        finally { _scheduleAdmissionBusy = false; }
    }

    public async Task ShowLastRunDetailsAsync()
    {
        if (LastSummary is null) return;
        // Captured so the same instance can be compared after the modal dialog returns.
        RerunSource? source = _rerunSource;
        // Rerun is offered only when nothing runs and the rerun source belongs to the shown
        // summary. A skip-report summary clears _rerunSource, so it never offers rerun.
        var canRerun = !IsBusy && !_host.IsStartBlocked &&
            !_monitoringCancellation.IsCancellationRequested &&
            source?.WorkflowRunId == LastSummary.WorkflowRunId;
        var shouldRerun = _host.ShowMessage(LastSummary.Title, LastSummary.Details, false,
            canRerun);
        // Checked again after the dialog, because a round or skip report may have started or
        // replaced the rerun source while it was open.
        if (!shouldRerun || !canRerun || _rerunSource != source ||
            IsBusy || _host.IsStartBlocked) return;
        var tasks = _host.SelectRerunTasks(source!.Tasks);
        // An empty selection starts nothing.
        if (tasks.Count > 0) await RunExclusiveAsync(startedAutomatically: false, source: source, selectedTasks: tasks);
    }

    public bool CancelPreparation()
    {
        // Only the linked source is cancelled. PrepareAsync sees the token and reports Cancelled
        // or throws, and either path is handled in RunRoundAsync.
        if (!CanCancelPreparation) return false;
        _preparationCancellation!.Cancel();
        return true;
    }
    public void StopAfterCurrent()
    {
        // Ignored when already requested or when no queue is running.
        if (StopAfterCurrentRequested || !_queue.IsRunning) return;
        // 先投影状态，再请求队列停止。
        StopAfterCurrentRequested = true;
        _host.QueueControlsChanged(running: true);
        _host.SetStatus(StopAfterCurrentMessage, WorkflowRunTone.Warning);
        // If the queue neither accepts the request nor shows one pending, the flag and the queue
        // controls are rolled back to the queue's actual state.
        if (!_queue.StopAfterCurrent() && !_queue.IsStopAfterCurrentRequested)
        {
            StopAfterCurrentRequested = false;
            _host.QueueControlsChanged(running: _queue.IsRunning);
        }
    }
    /// <summary>
    /// Passes the active task, which is null when idle.
    /// </summary>
    public Task WaitForShutdownAsync() => _runHistory.WaitForShutdownAsync(_activeWorkflow);

    private Task RunExclusiveAsync(bool startedAutomatically, ScheduledRequest? scheduledRequest = null,
        RerunSource? source = null, IReadOnlyList<WorkflowTaskSetting>? selectedTasks = null)
    {
        // When busy or blocked the call is a silent no-op and callers get a completed task.
        if (IsBusy || _host.IsStartBlocked) return Task.CompletedTask;
        // The gate makes RunAdmittedAsync stop at its first await until _activeWorkflow holds its
        // task. Without it, the local function's synchronous part could call InteractionChanged
        // while IsBusy is still false, and a quick finish could clear the field before it is
        // assigned.
        var admitted = new TaskCompletionSource();
        var running = RunAdmittedAsync();
        _activeWorkflow = running;
        admitted.SetResult();
        return running;

        async Task RunAdmittedAsync()
        {
            await admitted.Task;
            // 注册早于 UI 禁用和读设置。
            try
            {
                _host.InteractionChanged();
                await RunFromSettingsAsync(startedAutomatically, scheduledRequest, source, selectedTasks);
            }
            finally
            {
                // Cleared before InteractionChanged so the host sees IsBusy as false when it
                // re-enables controls.
                _activeWorkflow = null;
                _host.InteractionChanged();
            }
        }
    }

    private async Task RunFromSettingsAsync(bool startedAutomatically, ScheduledRequest? scheduledRequest = null,
        RerunSource? source = null, IReadOnlyList<WorkflowTaskSetting>? selectedTasks = null)
    {
        // Null means saving failed. A scheduled request is reported as skipped; otherwise an
        // unstarted summary is created.
        var settingsForRun = await _host.SaveSettingsForRunAsync();
        if (settingsForRun is null)
        {
            if (scheduledRequest is not null)
                await ReportScheduledSkipAsync(scheduledRequest, SettingsSaveFailureReason, currentRun: true);
            else await SummarizeUnstartedRunAsync(_host.CurrentSettings, SettingsSaveFailureReason);
            // The window is restored only for automatic starts; the method returns either way.
            if (startedAutomatically) _host.Restore(); return;
        }
        // A pending or ongoing close drops the run with no summary or notification.
        if (_host.IsClosePending || _host.IsClosing) return;
        // A rerun applies the current run preferences over the settings captured from the original
        // round, not over the settings just saved.
        var workflowPlan = source is null ? settingsForRun.CreateRunSnapshot() :
            _host.ReadCurrentRunPreferences().CreateRunSnapshot(source.Settings);
        // Precedence is the explicit rerun selection, then the plan's tasks, then an empty list.
        var plannedTasks = selectedTasks ?? workflowPlan.WorkflowTasks ?? new List<WorkflowTaskSetting>();
        var configuredTasks = WorkflowTaskPlan.CreateSnapshot(plannedTasks);
        // Comparing the configured count with the enabled count picks the message: zero configured
        // asks to choose tools, otherwise to enable a task.
        var workflowTasks = WorkflowTaskPlan.CreateEnabledSnapshot(configuredTasks);
        if (workflowTasks.Count == 0)
        {
            if (scheduledRequest is not null)
            { await ReportScheduledSkipAsync(scheduledRequest, "没有已启用任务，本次任务未启动", currentRun: true); return; }
            await SummarizeUnstartedRunAsync(workflowPlan, "没有已启用任务，本次任务未启动");
            if (startedAutomatically) _host.Restore();
            _host.ShowMessage("没有已启用任务",
                configuredTasks.Count == 0 ? "请先在设置中选择使用的工具。" : "请先在总览中启用至少一个任务。",
                false, false);
            return;
        }

        // The parent id links a manual rerun round to the round it came from.
        await RunRoundAsync(workflowTasks, workflowPlan, startedAutomatically, scheduledRequest,
            parentWorkflowRunId: source?.WorkflowRunId);
    }

    private async Task RunRoundAsync(
        IReadOnlyList<WorkflowTaskSetting> workflowTasks, AppSettings settingsForRun,
        bool startedAutomatically, ScheduledRequest? scheduledRequest = null,
        Guid? parentWorkflowRunId = null, bool automaticRerun = false)
    {
        // LastSummary and _rerunSource stay null for the whole round and are rebuilt in the
        // finally block.
        _runHistory.BeginRun(parentWorkflowRunId);
        LastSummary = null;
        _rerunSource = null;
        _host.RoundStarting();
        _host.SetStatus("正在准备启动", WorkflowRunTone.Information);
        var queueFinished = false;
        // This pessimistic default is overwritten only by the queue or by the stop-after-current
        // check.
        var queueResult = QueueRunResult.NotAllPlannedTasksCompleted;
        var historyPersisted = false;
        // Used by records written before preparation returns; afterwards it is replaced by the
        // preparation's id.
        var workflowRunId = Guid.NewGuid();
        var startedAt = DateTimeOffset.Now;
        string? summaryReason = null;
        string? completionWarning = null;
        // Stays true unless recording the scheduled result fails, and it gates automatic rerun,
        // automatic close and the final status.
        var scheduledResultSaved = true;
        Task? startNotification = null;
        // An int so Interlocked can flip it once, since queue status events may arrive on other
        // threads.
        var tasksStarted = 0;
        bool cancelledByUser = false, scheduledDesktopBlocked = false;
        var stopRequested = false;
        var shouldRerunAutomatically = false;
        IReadOnlyList<WorkflowTaskSetting> rerunTasks = Array.Empty<WorkflowTaskSetting>();
        IReadOnlyList<ToolPreparationWarning> updateWarnings = Array.Empty<ToolPreparationWarning>();

        void Queue_StatusChanged(ToolStatusUpdate update)
        {
            _host.OnToolStatus(update);
            // Only the first Running update flips the flag from 0 to 1. For scheduled rounds that
            // one update also starts a Started notification on the thread pool, which the finally
            // block awaits.
            if (update.State == RunState.Running && Interlocked.Exchange(ref tasksStarted, 1) == 0 &&
                scheduledRequest is not null)
                startNotification = Task.Run(() => SendNotificationAsync(settingsForRun, RunNotificationKind.Started,
                    "GachaOps · 已开始",
                    NotificationService.StartedBody(workflowTasks.Select(task => ToolCatalog.Get(task.ToolId).Name)),
                    scheduledRequest.Time));
        }

        // Returns false when the tasks should go ahead. Returns true after writing a Cancelled or
        // Skipped record for every task. Cancel happens when the countdown is declined, or in an
        // automatic rerun once closing or monitoring cancellation began.
        async Task<bool> CompleteUnexecutedTasksAsync(IReadOnlyList<WorkflowTaskSetting> tasks, bool showCountdown)
        {
            RunState state;
            string reason;
            if ((showCountdown && !await _host.WaitForCountdownAsync()) || (automaticRerun &&
                (_host.IsClosePending || _host.IsClosing || _monitoringCancellation.IsCancellationRequested)))
            { cancelledByUser = true; state = RunState.Cancelled; reason = "已取消本次自动运行"; }
            else
            {
                // The desktop check runs only for scheduled rounds and automatic reruns, and only
                // scheduled rounds ask to wake for the foreground. Any other round gets null here
                // and proceeds.
                var scheduleBlock = scheduledRequest is not null || automaticRerun ?
                    _host.CheckDesktop(wakeForForeground: !automaticRerun) : null;
                if (scheduleBlock is null) return false;
                scheduledDesktopBlocked = true;
                state = RunState.Skipped;
                reason = scheduledRequest is null ?
                    $"自动补做已跳过：{scheduleBlock}" : $"定时 {scheduledRequest.Time} 已跳过：{scheduleBlock}";
                if (scheduledRequest is not null) _host.SetScheduledStatus(reason);
            }
            summaryReason = reason;
            var end = DateTimeOffset.Now;
            // Every task gets its own record with a new execution id but the same start and end
            // times, so history and the UI show the reason per task.
            foreach (var task in tasks)
            {
                var record = new RunRecord
                {
                    ToolId = task.ToolId, ToolName = ToolCatalog.Get(task.ToolId).DisplayName,
                    StartedAt = startedAt, EndedAt = end, State = state, Message = reason,
                    WorkflowRunId = workflowRunId, TaskExecutionId = Guid.NewGuid(), Channel = task.Channel
                };
                _runHistory.Record(record); _host.OnToolStatus(new ToolStatusUpdate(
                    task.ToolId, state, reason, WorkflowRunId: workflowRunId,
                    TaskExecutionId: record.TaskExecutionId, Channel: task.Channel));
            }
            // Waiting for writes lets the status say whether saving history failed.
            historyPersisted = await _runHistory.WaitForWritesAsync();
            _host.SetStatus(historyPersisted ? reason : reason + "，且历史保存失败", WorkflowRunTone.Warning);
            // Only desktop skips become a completion warning; cancellations end silently.
            if (state == RunState.Skipped)
                completionWarning = historyPersisted ? reason : reason + Environment.NewLine + "历史保存失败";
            return true;
        }

        async Task PrepareAndRunQueueAsync()
        {
            try
            {
                // An automatic rerun does its countdown and checks before preparation. Other
                // automatic rounds do them after preparation, for the runnable tasks only.
                if (automaticRerun)
                {
                    if (await CompleteUnexecutedTasksAsync(workflowTasks, showCountdown: true)) return;
                    _host.SetStatus("正在准备启动", WorkflowRunTone.Information);
                }
                // 启动准备可能弹更新提示和下载；自己拥有并联动外界取消的令牌。
                ToolPreparationResult prepared;
                // Linked to monitoring cancellation so either shutdown or CancelPreparation stops
                // preparation. The inner finally clears the field before the using disposes the
                // source, so CancelPreparation never reaches a disposed source.
                using (var preparationCancellation =
                    CancellationTokenSource.CreateLinkedTokenSource(_monitoringCancellation))
                {
                    _preparationCancellation = preparationCancellation;
                    try
                    {
                        prepared = await _preparation.PrepareAsync(_adapters, workflowTasks, settingsForRun,
                            preparationCancellation.Token, _monitoringCancellation);
                    }
                    finally { _preparationCancellation = null; }
                }
                // Records, the queue run and the rerun source from here on use the preparation's
                // id.
                workflowRunId = prepared.WorkflowRunId;
                // The completion overlay is shown only when preparation was not cancelled and
                // actually updated something; otherwise it is hidden.
                if (!prepared.Cancelled && prepared.UpdatedItems.Count > 0)
                    await _host.ShowToolUpdateCompletionAsync(prepared.UpdatedItems).ConfigureAwait(true);
                else _host.HideToolUpdateOverlay();
                if (prepared.Warnings.Count > 0) { updateWarnings = prepared.Warnings; _host.LogToolUpdateWarnings(updateWarnings); }
                // Preparation's own records and issues go into history and the UI before the
                // outcome is decided, so a cancelled or failed start still shows per-tool results.
                foreach (var record in prepared.HistoryRecords) _runHistory.Record(record);
                foreach (var issue in prepared.Issues)
                    _host.OnToolStatus(new ToolStatusUpdate(issue.ToolId, issue.State, issue.Message,
                        WorkflowRunId: issue.WorkflowRunId, TaskExecutionId: issue.TaskExecutionId, Channel: issue.Channel));
                if (prepared.Cancelled)
                {
                    cancelledByUser = true;
                    summaryReason = "已取消本次启动";
                    historyPersisted = await _runHistory.WaitForWritesAsync();
                    // Status precedence is history failure first, then update warnings, then a
                    // plain cancel.
                    _host.SetStatus(!historyPersisted ? "已取消本次启动，且历史保存失败" :
                        prepared.Warnings.Count > 0 ? "已停止等待，请检查工具更新" : "已取消本次启动", WorkflowRunTone.Warning);
                    return;
                }
                // A failed preparation never starts the queue, and queueFinished stays false, so
                // only the warning is shown afterwards.
                if (!prepared.Succeeded)
                {
                    historyPersisted = await _runHistory.WaitForWritesAsync();
                    _host.SetStatus("本轮任务未启动", WorkflowRunTone.Warning);
                    var reason = prepared.BlockReason ?? "启动准备失败，请检查配置或安装";
                    summaryReason = reason;
                    completionWarning = historyPersisted ? reason : reason + Environment.NewLine + "历史保存失败";
                    return;
                }
                // With no runnable tasks, a successful preparation skips the queue yet still
                // counts as finished, and the result keeps its pessimistic default.
                if (prepared.RunnableTasks.Count > 0)
                {
                    if (await CompleteUnexecutedTasksAsync(prepared.RunnableTasks,
                        showCountdown: startedAutomatically && !automaticRerun)) return;
                    _host.QueueControlsChanged(running: true);
                    _host.SetStatus("任务队列正在运行", WorkflowRunTone.Information);
                    // Only manual starts minimize the window.
                    if (!startedAutomatically) _host.Minimize();
                    queueResult = await _queue.RunAsync(_adapters, prepared.RunnableTasks, settingsForRun,
                        _monitoringCancellation, prepared.WorkflowRunId);
                    // A queue startup block is handled like failed preparation: summary reason and
                    // warning set, queueFinished left false.
                    var blockReason = _queue.StartupBlockReason;
                    if (blockReason is not null)
                    {
                        historyPersisted = await _runHistory.WaitForWritesAsync();
                        _host.SetStatus("本轮任务未启动", WorkflowRunTone.Warning);
                        summaryReason = blockReason;
                        completionWarning = historyPersisted ? blockReason : blockReason + Environment.NewLine + "历史保存失败";
                        return;
                    }
                }
                // Any failed, stopped, skipped or cancelled record in the run history downgrades
                // the result, whatever the queue returned.
                if (_runHistory.GetRecords().Any(record => record.State is RunState.Failed or RunState.Stopped
                    or RunState.Skipped or RunState.Cancelled))
                    queueResult = QueueRunResult.NotAllPlannedTasksCompleted;
                queueFinished = true;
                historyPersisted = await _runHistory.WaitForWritesAsync();
            }
            catch (OperationCanceledException)
            {
                // Counted as a user cancel, which suppresses the result notification, automatic
                // rerun and later prompts.
                cancelledByUser = true;
                summaryReason = "本轮已取消";
                historyPersisted = await _runHistory.WaitForWritesAsync();
            }
            catch (Exception exception) when (exception is InvalidOperationException
                or IOException or UnauthorizedAccessException or Win32Exception)
            {
                summaryReason = "本次运行未完成"; _crashLog.TryWrite("Workflow", exception);
                historyPersisted = await _runHistory.WaitForWritesAsync();
                _host.SetStatus("本次运行未完成", WorkflowRunTone.Error);
                completionWarning = WorkflowAutomationPolicy.CreateCompletionWithErrorsMessage(
                    QueueRunResult.NotAllPlannedTasksCompleted, _runHistory.GetRecords(),
                    _host.IsClosing || _monitoringCancellation.IsCancellationRequested, historyPersisted, workflowTasks,
                    updateWarnings);
            }
        }

        // Attached per round and detached in the finally block, so the recursive rerun, which
        // starts after detaching, never gets duplicate handlers.
        _queue.StatusChanged += Queue_StatusChanged;
        _queue.RunRecorded += _runHistory.Record;
        _queue.LogReceived += _host.OnToolLog;
        _preparation.UpdateActivityChanged += _host.OnToolUpdateActivity;
        try
        {
            await PrepareAndRunQueueAsync();
        }
        finally
        {
            // Cleared again here as well, because an exception can leave RunRoundAsync before the
            // inner finally path completes.
            _preparationCancellation = null;
            _queue.StatusChanged -= Queue_StatusChanged;
            _queue.RunRecorded -= _runHistory.Record;
            _queue.LogReceived -= _host.OnToolLog;
            _preparation.UpdateActivityChanged -= _host.OnToolUpdateActivity;
            var endedAt = DateTimeOffset.Now;
            if (scheduledRequest is not null)
            {
                // Stores the summary reason if one was set, otherwise the queue result's name.
                try { _scheduledStore.Record(scheduledRequest, summaryReason ?? queueResult.ToString()); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    scheduledResultSaved = false;
                    var warning = "定时结果保存失败，请查看本轮详情";
                    completionWarning = string.IsNullOrEmpty(completionWarning) ? warning :
                        completionWarning + Environment.NewLine + warning;
                    _crashLog.TryWrite("ScheduledHistory", exception);
                }
            }
            if (startNotification is not null)
            {
                // A failed Started notification is only logged and never changes the round's
                // outcome.
                try { await startNotification; } catch (Exception exception) { _crashLog.TryWrite("StartNotification", exception); }
            }
            var summaryRecords = _runHistory.GetRecords();
            // Rerun tasks come from the planned tasks and the records; with none, rerun is not
            // offered later.
            rerunTasks = WorkflowAutomationPolicy.CreateRerunTasks(workflowTasks, summaryRecords);
            _rerunSource = rerunTasks.Count > 0 ? new RerunSource(workflowRunId, settingsForRun, rerunTasks) : null;
            stopRequested = StopAfterCurrentRequested;
            // Stop-after-current can still count as full completion. Example: two tasks, stop
            // requested during the second, both records Succeeded and no rerun tasks, so the
            // result becomes AllPlannedTasksCompleted.
            if (stopRequested && queueFinished && workflowTasks.Count > 0 && rerunTasks.Count == 0 &&
                summaryRecords.All(record => record.State == RunState.Succeeded))
                queueResult = QueueRunResult.AllPlannedTasksCompleted;
            // A failed scheduled save rules out automatic rerun. The policy is told whether this
            // round is already a rerun and whether any cancel, stop or close happened.
            shouldRerunAutomatically = scheduledResultSaved &&
                WorkflowAutomationPolicy.ShouldRerunAutomatically(settingsForRun, parentWorkflowRunId is not null,
                    queueFinished, historyPersisted, cancelledByUser || stopRequested ||
                    _host.IsClosePending || _host.IsClosing || _monitoringCancellation.IsCancellationRequested,
                    summaryRecords, updateWarnings);
            // The scheduled time is passed only when the desktop check skipped the round.
            LastSummary = WorkflowRunSummary.Create(workflowRunId, startedAt, endedAt,
                workflowTasks, summaryRecords, queueResult, historyPersisted, summaryReason, updateWarnings,
                Volatile.Read(ref tasksStarted) != 0,
                scheduledDesktopBlocked ? scheduledRequest?.Time : null);
            if (!scheduledResultSaved)
                LastSummary = LastSummary with
                {
                    Body = LastSummary.Body + Environment.NewLine + "定时结果保存失败",
                    Details = "定时结果保存失败" + Environment.NewLine + LastSummary.Details
                };
            // A rerun round gets a title tag via ordinal Replace and the parent id at the top of
            // its details.
            if (parentWorkflowRunId is { } parentRunId)
                LastSummary = LastSummary with
                {
                    Title = LastSummary.Title.Replace("GachaOps", "GachaOps · 临时补做", StringComparison.Ordinal),
                    Details = $"临时补做，原工作流 ID：{parentRunId}{Environment.NewLine}{LastSummary.Details}"
                };
            if (shouldRerunAutomatically)
                LastSummary = LastSummary with { Body = LastSummary.Body + Environment.NewLine + "将尝试自动补做一次" };
            _host.SummaryChanged();
            // The result notification is sent only without a cancel, stop or close. Otherwise a
            // non-delivery with a cancel reason is recorded instead.
            if (!cancelledByUser && !stopRequested && !_monitoringCancellation.IsCancellationRequested &&
                !_host.IsClosing && !_host.IsClosePending)
            {
                try
                {
                    var result = await SendNotificationAsync(
                        settingsForRun, RunNotificationKind.Result, LastSummary.Title, LastSummary.Body,
                        scheduledRequest?.Time);
                    // A notification error is added only for scheduled rounds that already carry a
                    // warning.
                    if (scheduledRequest is not null && completionWarning is not null && result.Error is { } resultError)
                        completionWarning += Environment.NewLine + "通知发送失败：" + resultError;
                }
                catch (Exception exception)
                {
                    _crashLog.TryWrite("ResultNotification", exception);
                }
            }
            else NotificationService.RecordDelivery(RunNotificationKind.Result,
                new NotificationDeliveryResult(false, null, "用户主动取消或停止"),
                _dataRoot, scheduledRequest?.Time);
            _host.HideToolUpdateOverlay();
            StopAfterCurrentRequested = false;
            _host.QueueControlsChanged(running: false);
            // Final status precedence: execution errors, incomplete, history failure, scheduled
            // save failure, update warnings, then success.
            if (!_monitoringCancellation.IsCancellationRequested && queueFinished)
            {
                if (queueResult == QueueRunResult.AllPlannedTasksCompletedWithErrors)
                    _host.SetStatus(historyPersisted ? "任务完成，存在执行异常" : "任务完成，存在执行异常且历史保存失败",
                        WorkflowRunTone.Warning);
                else if (queueResult == QueueRunResult.NotAllPlannedTasksCompleted)
                    _host.SetStatus(historyPersisted ? "任务未全部完成" : "任务未全部完成，且历史保存失败", historyPersisted ? WorkflowRunTone.Warning : WorkflowRunTone.Error);
                else if (!historyPersisted) _host.SetStatus("任务完成，但历史保存失败", WorkflowRunTone.Error);
                else if (!scheduledResultSaved)
                    _host.SetStatus("任务完成，但定时结果保存失败", WorkflowRunTone.Warning);
                else if (updateWarnings.Count > 0) _host.SetStatus("任务完成，更新需检查", WorkflowRunTone.Warning);
                else _host.SetStatus("任务已完成", WorkflowRunTone.Success);
            }
        }
        // Evaluated after the finally block, so a shutdown that began during summary or
        // notification also ends the round without prompts.
        var windowShutdown = _host.IsClosing || _monitoringCancellation.IsCancellationRequested ||
            _host.HasShutdownStarted;
        if (windowShutdown || cancelledByUser)
            return;
        // The nested round is automatic, its parent is this round, and it runs only the rerun
        // tasks with the same settings.
        if (shouldRerunAutomatically && !_host.IsClosePending)
        { await RunRoundAsync(rerunTasks, settingsForRun, true, parentWorkflowRunId: workflowRunId,
            automaticRerun: true); return; }
        // An unfinished round shows only its warning. A desktop skip gets a plain message with no
        // rerun offer.
        if (!queueFinished)
        {
            if (completionWarning is not null)
            {
                if (scheduledDesktopBlocked) { _host.Restore(); _host.ShowMessage(automaticRerun ? "自动补做未运行" : "定时未运行", completionWarning, true, false); }
                else await WarnAndOfferRerunAsync(completionWarning);
            }
            return;
        }

        var currentRecords = _runHistory.GetRecords();
        // Automatic close also requires no stop request, a saved scheduled result and no pending
        // skip reports, besides the policy's verdict.
        if (!stopRequested && scheduledResultSaved && _scheduledSkipReports == 0 &&
            WorkflowAutomationPolicy.ShouldExitAfterCompletion(settingsForRun, queueResult, windowShutdown,
                historyPersisted, currentRecords, updateWarnings))
        { _host.Close(); return; }
        var warningMessage = WorkflowAutomationPolicy.CreateCompletionWithErrorsMessage(queueResult, currentRecords,
            windowShutdown, historyPersisted, workflowTasks, updateWarnings);
        // When both exist they are joined with a newline; otherwise whichever one is non-null is
        // used.
        var combinedWarning = warningMessage is null || completionWarning is null ? warningMessage ?? completionWarning :
            warningMessage + Environment.NewLine + completionWarning;
        if (combinedWarning is not null) await WarnAndOfferRerunAsync(combinedWarning);
    }

    private async Task WarnAndOfferRerunAsync(string message)
    {
        // 窗口关闭或关闭后续流程开始后，异常提醒和显式补做都不能再选择任务或启动工具。
        if (_host.IsClosing || _monitoringCancellation.IsCancellationRequested || _host.HasShutdownStarted) return;
        // Restored first so the dialog is visible to the user.
        _host.Restore();
        // Captured so the rerun source can be compared after the modal dialog.
        RerunSource? capturedRerun = _rerunSource;
        bool canOfferRerun = !IsPreparing && !_queue.IsRunning &&
            !_host.IsClosePending && _scheduledSkipReports == 0 && capturedRerun is not null;
        var shouldOpen = _host.ShowMessage("运行提醒", message, true, canOfferRerun);
        // Everything is checked again after the dialog, because a skip report or another round may
        // have started meanwhile.
        if (!shouldOpen || !canOfferRerun || _host.IsStartBlocked || _scheduledSkipReports > 0 ||
            _rerunSource != capturedRerun) return;
        var selectedTasks = _host.SelectRerunTasks(capturedRerun!.Tasks);
        if (selectedTasks.Count == 0 || _host.IsStartBlocked || _scheduledSkipReports > 0) return;
        // RunFromSettingsAsync is called directly because this runs inside the current round,
        // where _activeWorkflow is still set and RunExclusiveAsync would refuse.
        await RunFromSettingsAsync(false, source: capturedRerun, selectedTasks: selectedTasks);
    }

    private async Task ReportScheduledSkipAsync(ScheduledRequest request,
        string reason, bool currentRun = false)
    {
        // The summary is replaced only for the current run or when idle, so a skip arriving during
        // another run leaves that run's summary intact.
        var updateSummary = currentRun || (!IsBusy && !_host.IsStartBlocked);
        // Incremented before the first await so IsBusy stays true through the report and its
        // dialog.
        _scheduledSkipReports++;
        _host.InteractionChanged();
        var message = $"定时 {request.Time} 已跳过：{reason}";
        _host.SetScheduledStatus(message);
        _host.Restore();
        try
        {
            // Writes the skip to history and sends the notification. The returned report says
            // whether history saved and whether notifying failed.
            var report = await ScheduledRunReport.SkipAsync(_host.CurrentSettings, request, reason,
                _dataRoot, _historyStore, _notifications);
            // Once closing or shutdown has begun, the summary, history refresh and dialog are
            // skipped.
            if (_host.IsClosing || _host.HasShutdownStarted) return;
            if (updateSummary)
            {
                _rerunSource = null;
                LastSummary = report.Summary; _host.SummaryChanged();
                _host.SetStatus(message, WorkflowRunTone.Warning);
            }
            await _host.RefreshHistoryAsync();
            if (_host.IsClosing || _host.HasShutdownStarted) return;
            // Saving and notification failures are appended so the dialog shows them.
            if (!report.HistorySaved) message += "\n历史保存失败，本次跳过未完整保存";
            if (report.Notification.Error is { } error) message += "\n通知发送失败：" + error;
            _host.Restore();
            _host.ShowMessage("定时未运行", message, true, false);
        }
        finally { _scheduledSkipReports--; if (!_host.IsClosing) _host.InteractionChanged(); }
    }

    private async Task<NotificationDeliveryResult> SendNotificationAsync(
        AppSettings settings, RunNotificationKind kind, string title, string body, string? scheduledTime = null)
    {
        // While closing, nothing is sent or recorded and an undelivered result is returned.
        if (_host.IsClosing) return new NotificationDeliveryResult(false, null);
        var result = await _notifications.SendAsync(settings, kind, title, body, _monitoringCancellation);
        NotificationService.RecordDelivery(kind, result, _dataRoot, scheduledTime);
        return result;
    }

    private async Task SummarizeUnstartedRunAsync(AppSettings settings, string reason)
    {
        // The summary has equal start and end times, no records and history counted as saved, so
        // only the reason describes it.
        _rerunSource = null;
        var now = DateTimeOffset.Now;
        var summary = WorkflowRunSummary.Create(Guid.NewGuid(), now, now,
            WorkflowTaskPlan.CreateEnabledSnapshot(settings.WorkflowTasks ?? new List<WorkflowTaskSetting>()),
            Array.Empty<RunRecord>(), QueueRunResult.NotAllPlannedTasksCompleted, true, reason);
        LastSummary = summary;
        _host.SummaryChanged();
        await SendNotificationAsync(settings, RunNotificationKind.Result, summary.Title, summary.Body);
    }

    /// <summary>
    /// A record, so the != checks elsewhere compare the run id, settings and task list by value
    /// rather than by instance.
    /// </summary>
    private sealed record RerunSource(
        Guid WorkflowRunId, AppSettings Settings, IReadOnlyList<WorkflowTaskSetting> Tasks);
}
