using System.ComponentModel;
using System.Diagnostics;
using GachaOps.Core.Abstractions;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>Runs the planned tasks one after another through their adapters and records each one.</summary>
public sealed class AutomationQueueService
{
    private const int LogExcerptLines = 20;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
    private volatile bool _isRunning;
    private volatile bool _stopAfterCurrent;

    public event Action<ToolStatusUpdate>? StatusChanged;
    public event Action<RunRecord>? RunRecorded;
    public event Action<ToolId, string>? LogReceived;

    public bool IsRunning => _isRunning;
    public bool IsStopAfterCurrentRequested => _stopAfterCurrent;
    /// <summary>Why the last run started nothing, or null.</summary>
    public string? StartupBlockReason { get; private set; }

    /// <summary>Lets the running task finish and records the rest as Stopped; false when nothing runs.</summary>
    public bool StopAfterCurrent()
    {
        if (!_isRunning) return false;
        _stopAfterCurrent = true;
        return true;
    }

    public async Task<QueueRunResult> RunAsync(IReadOnlyList<IAutomationAdapter> adapters, IReadOnlyList<WorkflowTaskSetting> tasks,
        AppSettings settings, CancellationToken cancellationToken, Guid workflowRunId)
    {
        if (_isRunning) throw new InvalidOperationException("任务队列已在运行");
        StartupBlockReason = null;
        _stopAfterCurrent = false;
        var alreadyRunning = tasks.Select(task => Adapter(adapters, task.ToolId)).Distinct().FirstOrDefault(adapter => IsProcessRunning(adapter.GetExecutablePath(settings)));
        if (alreadyRunning is not null)
        {
            StartupBlockReason = $"{ToolCatalog.Get(alreadyRunning.ToolId).Name} 已在运行，请先关闭它再启动任务";
            return QueueRunResult.NotAllPlannedTasksCompleted;
        }
        _isRunning = true;
        try
        {
            var result = QueueRunResult.AllPlannedTasksCompleted;
            foreach (var task in tasks)
            {
                var state = _stopAfterCurrent ? Record(task, workflowRunId, Guid.NewGuid(), DateTimeOffset.Now, RunState.Stopped, "已停止后续任务，未运行")
                    : cancellationToken.IsCancellationRequested ? Record(task, workflowRunId, Guid.NewGuid(), DateTimeOffset.Now, RunState.Cancelled, "已取消，未运行")
                    : await RunTaskAsync(Adapter(adapters, task.ToolId), task, settings, cancellationToken, workflowRunId);
                if (state == RunState.CompletedWithErrors && result == QueueRunResult.AllPlannedTasksCompleted) result = QueueRunResult.AllPlannedTasksCompletedWithErrors;
                else if (state is not (RunState.Succeeded or RunState.CompletedWithErrors)) result = QueueRunResult.NotAllPlannedTasksCompleted;
            }
            return result;
        }
        finally { _isRunning = false; }
    }

    private async Task<RunState> RunTaskAsync(IAutomationAdapter adapter, WorkflowTaskSetting task, AppSettings settings,
        CancellationToken cancellationToken, Guid workflowRunId)
    {
        var executionId = Guid.NewGuid();
        var startedAt = DateTimeOffset.Now;
        var recent = new Queue<string>();
        Status(task, RunState.Starting, "正在启动", workflowRunId, executionId);
        AutomationRunHandle handle;
        try { handle = adapter.Start(settings, task); }
        catch (Exception error) when (error is Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return Record(task, workflowRunId, executionId, startedAt, RunState.Failed, "启动失败：" + error.Message);
        }
        using (handle)
        {
            Status(task, RunState.Running, "正在运行", workflowRunId, executionId);
            var policy = adapter.GetFinalizationPolicy(settings);
            bool completed = false, errors = false;
            var deadline = Stopwatch.StartNew();
            while (true)
            {
                // Exit is read before the log, so every line written before the exit is seen.
                var exited = handle.Process.HasExited;
                foreach (var line in handle.Checkpoint.ReadNewLines())
                {
                    LogReceived?.Invoke(task.ToolId, line);
                    recent.Enqueue(line);
                    if (recent.Count > LogExcerptLines) recent.Dequeue();
                    errors |= adapter.IsErrorEvidence(line);
                    completed |= adapter.IsCompletionEvidence(line);
                }
                if (completed && (exited || policy == CompletionFinalizationPolicy.CompleteOnEvidence))
                    return errors ? Record(task, workflowRunId, executionId, startedAt, RunState.CompletedWithErrors, "任务完成，但存在执行异常", recent)
                        : Record(task, workflowRunId, executionId, startedAt, RunState.Succeeded, "任务已完成");
                if (exited)
                    return Record(task, workflowRunId, executionId, startedAt, RunState.Failed, $"工具已退出，但未完成任务（退出码 {handle.Process.ExitCode}）", recent, handle.Process.ExitCode);
                if (cancellationToken.IsCancellationRequested)
                {
                    Kill(handle.Process);
                    return Record(task, workflowRunId, executionId, startedAt, RunState.Cancelled, "已取消，工具已关闭", recent);
                }
                if (deadline.Elapsed > settings.TaskTimeLimit)
                {
                    Kill(handle.Process);
                    return Record(task, workflowRunId, executionId, startedAt, RunState.TimedOut, $"超过任务时限 {settings.TaskTimeLimit}，工具已关闭", recent);
                }
                await Task.Delay(PollInterval, CancellationToken.None);
            }
        }
    }

    private RunState Record(WorkflowTaskSetting task, Guid workflowRunId, Guid executionId, DateTimeOffset startedAt, RunState state,
        string message, IEnumerable<string>? log = null, int? exitCode = null)
    {
        RunRecorded?.Invoke(new RunRecord
        {
            ToolId = task.ToolId, ToolName = ToolCatalog.Get(task.ToolId).DisplayName, StartedAt = startedAt, EndedAt = DateTimeOffset.Now,
            State = state, Message = message, ExitCode = exitCode, LogExcerpt = log?.ToArray() ?? [],
            WorkflowRunId = workflowRunId, TaskExecutionId = executionId, Channel = task.Channel
        });
        Status(task, state, message, workflowRunId, executionId);
        return state;
    }

    private void Status(WorkflowTaskSetting task, RunState state, string message, Guid workflowRunId, Guid executionId)
        => StatusChanged?.Invoke(new ToolStatusUpdate(task.ToolId, state, message, workflowRunId, executionId, task.Channel));

    private static IAutomationAdapter Adapter(IReadOnlyList<IAutomationAdapter> adapters, ToolId toolId)
        => adapters.FirstOrDefault(adapter => adapter.ToolId == toolId) ?? throw new InvalidOperationException($"没有 {ToolCatalog.Get(toolId).Name} 的适配器");

    private static bool IsProcessRunning(string executablePath)
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath));
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    private static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); }
        catch (InvalidOperationException) { } // It exited meanwhile.
    }
}
