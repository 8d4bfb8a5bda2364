/*
 * Reports a scheduled round that will not run. Every enabled task gets a Skipped history record,
 * and all records share one new workflow id and a single timestamp. The summary is built as a
 * round that did not complete its planned tasks. The result notification is then sent and logged
 * against the schedule time.
 */
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

public sealed record ScheduledSkipReport(WorkflowRunSummary Summary, bool HistorySaved, NotificationDeliveryResult Notification);

public static class ScheduledRunReport
{
    /// <summary>Records the enabled tasks as Skipped, sends the result notification and returns the round's summary.</summary>
    public static async Task<ScheduledSkipReport> SkipAsync(AppSettings settings, ScheduledRequest request, string reason,
        string dataRoot, HistoryStore historyStore, NotificationService notifications)
    {
        var tasks = WorkflowTaskPlan.CreateEnabledSnapshot(settings.WorkflowTasks ?? []);
        var workflowRunId = Guid.NewGuid();
        var now = DateTimeOffset.Now;
        var message = $"定时 {request.Time} 已跳过：{reason}";
        var records = tasks.Select(task => new RunRecord
        {
            ToolId = task.ToolId, ToolName = ToolCatalog.Get(task.ToolId).DisplayName, StartedAt = now, EndedAt = now,
            State = RunState.Skipped, Message = message, WorkflowRunId = workflowRunId, TaskExecutionId = Guid.NewGuid(), Channel = task.Channel
        }).ToArray();
        // A write failure stops at the failing record, while earlier records stay written.
        // HistorySaved false is then carried into the summary.
        var historySaved = true;
        try
        {
            foreach (var record in records) await historyStore.AppendAsync(record);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { historySaved = false; }
        var summary = WorkflowRunSummary.Create(workflowRunId, now, now, tasks, records, QueueRunResult.NotAllPlannedTasksCompleted,
            historySaved, message, scheduledTime: request.Time);
        // CancellationToken.None makes the skip notice uncancellable once it is started.
        var notification = await notifications.SendAsync(settings, RunNotificationKind.Result, summary.Title, summary.Body, CancellationToken.None);
        NotificationService.RecordDelivery(RunNotificationKind.Result, notification, dataRoot, request.Time);
        return new ScheduledSkipReport(summary, historySaved, notification);
    }
}
