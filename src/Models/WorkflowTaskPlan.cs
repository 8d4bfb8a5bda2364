namespace GachaOps.Core.Models;

public static class WorkflowTaskPlan
{
    /// <summary>Copies the tasks, so later edits in the settings do not reach the run.</summary>
    public static IReadOnlyList<WorkflowTaskSetting> CreateSnapshot(IEnumerable<WorkflowTaskSetting> tasks)
        => tasks.Select(task => task with { }).ToArray();

    public static IReadOnlyList<WorkflowTaskSetting> CreateEnabledSnapshot(IEnumerable<WorkflowTaskSetting> tasks)
        => CreateSnapshot(tasks.Where(task => task.Enabled));
}
