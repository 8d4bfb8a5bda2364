namespace GachaOps.Core.Models;

public sealed record ToolUpdateActivity(ToolId ToolId, ToolUpdateActivityPhase Phase, string Message);
