namespace GachaOps.Core.Models;

/// <summary>An update that could not be checked or applied; the run goes on with what is installed.</summary>
public sealed record ToolPreparationWarning(ToolId ToolId, string Message);
