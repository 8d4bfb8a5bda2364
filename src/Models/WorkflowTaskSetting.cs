namespace GachaOps.Core.Models;

/// <summary>One workflow task: the tool to run and the game server channel it uses.</summary>
public sealed record WorkflowTaskSetting
{
    public ToolId ToolId { get; set; }
    public bool Enabled { get; set; } = true;
    public int? Channel { get; set; }
}
