/*
 * Turns one round's tasks, run records and queue result into notification and dialog text. The
 * title comes from the result, and the same trailing notes go under both Body and Details.
 */
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>A round's result: Title and Body go into the result notification, Details into the details dialog.</summary>
public sealed record WorkflowRunSummary(Guid WorkflowRunId, string Title, string Body, string Details)
{
    public static WorkflowRunSummary Create(Guid workflowRunId, DateTimeOffset startedAt, DateTimeOffset endedAt,
        IReadOnlyList<WorkflowTaskSetting> tasks, IReadOnlyList<RunRecord> records, QueueRunResult result, bool historyPersisted,
        string? reason, IReadOnlyList<ToolPreparationWarning>? updateWarnings = null, bool tasksStarted = false, string? scheduledTime = null)
    {
        // Any other result falls to the last arm, where tasksStarted tells a round that ran but
        // left tasks unfinished from one that never started a task.
        var title = result switch
        {
            QueueRunResult.AllPlannedTasksCompleted => "GachaOps · 任务已完成",
            QueueRunResult.AllPlannedTasksCompletedWithErrors => "GachaOps · 任务完成，存在执行异常",
            _ => tasksStarted ? "GachaOps · 任务未全部完成" : "GachaOps · 本轮未运行"
        };
        // The last record for a tool and channel wins, so after a rerun the task shows its newest
        // state. For example, MaaEnd failed and then succeeded gives MaaEnd：已完成.
        var lines = tasks.Select(task => records.LastOrDefault(record => record.ToolId == task.ToolId && record.Channel == task.Channel) is { } record
            ? $"{ToolCatalog.Get(task.ToolId).Name}：{StateText(record.State)}" : $"{ToolCatalog.Get(task.ToolId).Name}：未运行").ToList();
        if (scheduledTime is not null) lines.Insert(0, $"定时 {scheduledTime}");
        // The reason comes first, then update warnings, then the history failure. OfType drops a
        // null reason and the null left when history was saved.
        var notes = (updateWarnings ?? []).Select(warning => "更新需检查：" + warning.Message).Prepend(reason).Append(historyPersisted ? null : "历史保存失败").OfType<string>();
        // Unlike the body, the details list every record, earlier attempts included, and the end
        // time carries no date.
        var details = new[] { $"工作流 ID：{workflowRunId}", $"时间：{startedAt:yyyy-MM-dd HH:mm:ss} - {endedAt:HH:mm:ss}" }
            .Concat(records.Select(record => $"{record.ToolName}：{StateText(record.State)}，{record.Message}（{record.Duration:hh\\:mm\\:ss}）"));
        return new WorkflowRunSummary(workflowRunId, title, string.Join(Environment.NewLine, lines.Concat(notes)), string.Join(Environment.NewLine, details.Concat(notes)));
    }

    internal static string StateText(RunState state) => state switch
    {
        RunState.Succeeded => "已完成",
        RunState.CompletedWithErrors => "完成但存在异常",
        RunState.Failed => "失败",
        RunState.TimedOut => "超时",
        RunState.Cancelled => "已取消",
        RunState.Skipped => "已跳过",
        RunState.Stopped => "已停止",
        _ => "未完成"
    };
}
