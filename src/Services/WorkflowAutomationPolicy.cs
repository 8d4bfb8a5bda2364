using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>What follows a round: which tasks to rerun, an automatic rerun, closing, the completion warning.</summary>
public static class WorkflowAutomationPolicy
{
    /// <summary>The tasks of the round that have no completed record.</summary>
    public static IReadOnlyList<WorkflowTaskSetting> CreateRerunTasks(IReadOnlyList<WorkflowTaskSetting> tasks, IReadOnlyList<RunRecord> records)
        => WorkflowTaskPlan.CreateSnapshot(tasks.Where(task => !IsCompleted(task, records)));

    /// <summary>Once, never for a rerun, and only after a whole, saved, uninterrupted round that left tasks unfinished without update warnings.</summary>
    public static bool ShouldRerunAutomatically(AppSettings settings, bool isRerun, bool queueFinished, bool historyPersisted,
        bool interrupted, IReadOnlyList<RunRecord> records, IReadOnlyList<ToolPreparationWarning> updateWarnings)
        => settings.RerunUnfinishedTasksOnce && !isRerun && queueFinished && historyPersisted && !interrupted && updateWarnings.Count == 0 &&
           records.Any(record => record.State is RunState.Failed or RunState.TimedOut);

    /// <summary>Closes only when every task completed without errors, history was saved and nothing needs a look.</summary>
    public static bool ShouldExitAfterCompletion(AppSettings settings, QueueRunResult result, bool windowShutdown, bool historyPersisted,
        IReadOnlyList<RunRecord> records, IReadOnlyList<ToolPreparationWarning> updateWarnings)
        => settings.CloseWhenAllCompleted && result == QueueRunResult.AllPlannedTasksCompleted && !windowShutdown && historyPersisted &&
           updateWarnings.Count == 0 && records.All(record => record.State == RunState.Succeeded);

    /// <summary>The warning shown after a round that did not complete cleanly, or null.</summary>
    public static string? CreateCompletionWithErrorsMessage(QueueRunResult result, IReadOnlyList<RunRecord> records, bool windowShutdown,
        bool historyPersisted, IReadOnlyList<WorkflowTaskSetting> tasks, IReadOnlyList<ToolPreparationWarning> updateWarnings)
    {
        if (windowShutdown) return null;
        var lines = new List<string>();
        if (result == QueueRunResult.NotAllPlannedTasksCompleted)
            lines.Add("以下任务未完成：" + string.Join("、", tasks.Where(task => !IsCompleted(task, records)).Select(task => ToolCatalog.Get(task.ToolId).Name)));
        if (records.Any(record => record.State == RunState.CompletedWithErrors))
            lines.Add("以下任务存在执行异常：" + string.Join("、", records.Where(record => record.State == RunState.CompletedWithErrors).Select(record => ToolCatalog.Get(record.ToolId).Name)));
        if (!historyPersisted) lines.Add("历史保存失败");
        lines.AddRange(updateWarnings.Select(warning => "更新需检查：" + warning.Message));
        return lines.Count == 0 ? null : string.Join(Environment.NewLine, lines);
    }

    private static bool IsCompleted(WorkflowTaskSetting task, IReadOnlyList<RunRecord> records)
        => records.Any(record => record.ToolId == task.ToolId && record.Channel == task.Channel && record.State is RunState.Succeeded or RunState.CompletedWithErrors);
}
