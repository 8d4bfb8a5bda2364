namespace GachaOps.Core.Models;

/// <summary>
/// One task's outcome in the run history. Property order is the order HistoryJsonLine reads.
/// </summary>
public sealed record RunRecord
{
    public RunRecord() : this(Guid.NewGuid()) { }
    public RunRecord(Guid id) => Id = id;

    public Guid Id { get; init; }
    public ToolId ToolId { get; init; }
    public string ToolName { get; init; } = string.Empty;
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset EndedAt { get; init; }
    public RunState State { get; init; }
    public string Message { get; init; } = string.Empty;
    public int? ExitCode { get; init; }
    public IReadOnlyList<string> LogExcerpt { get; init; } = [];
    public Guid? WorkflowRunId { get; init; }
    public Guid? ParentWorkflowRunId { get; init; }
    public Guid? TaskExecutionId { get; init; }
    public int? Channel { get; init; }
    public TimeSpan Duration => EndedAt - StartedAt;
}
