using GachaOps.Core.Models;

namespace GachaOps.Core.Abstractions;

/// <summary>What the queue and the preparation need of one tool.</summary>
public interface IAutomationAdapter
{
    ToolId ToolId { get; }
    string GetExecutablePath(AppSettings settings);
    ValidationResult Validate(AppSettings settings);
    /// <summary>Starts the tool for an unattended run; the log checkpoint is taken before the start.</summary>
    AutomationRunHandle Start(AppSettings settings, WorkflowTaskSetting task);
    bool IsCompletionEvidence(string line);
    bool IsErrorEvidence(string line);
    CompletionFinalizationPolicy GetFinalizationPolicy(AppSettings settings);
}
