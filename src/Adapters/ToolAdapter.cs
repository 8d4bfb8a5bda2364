using System.Diagnostics;
using GachaOps.Core.Abstractions;
using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Adapters;

/// <summary>What the three tool adapters share: the install check and starting the executable.</summary>
public abstract class ToolAdapter : IAutomationAdapter
{
    public abstract ToolId ToolId { get; }
    public abstract string GetExecutablePath(AppSettings settings);
    /// <summary>Where the tool writes its log, given its install folder.</summary>
    protected abstract LogSource GetLogSource(string installDirectory);
    protected virtual IEnumerable<string> GetArguments(WorkflowTaskSetting task) => [];
    public abstract bool IsCompletionEvidence(string line);
    public abstract bool IsErrorEvidence(string line);
    public virtual CompletionFinalizationPolicy GetFinalizationPolicy(AppSettings settings) => CompletionFinalizationPolicy.CompleteOnEvidence;

    public ValidationResult Validate(AppSettings settings)
    {
        var path = GetExecutablePath(settings);
        var name = ToolCatalog.Get(ToolId).Name;
        if (string.IsNullOrWhiteSpace(path)) return ValidationResult.Invalid($"未设置 {name} 的程序路径");
        return File.Exists(path) ? ValidationResult.Valid : ValidationResult.Invalid($"找不到 {name} 程序：{path}");
    }

    public AutomationRunHandle Start(AppSettings settings, WorkflowTaskSetting task)
    {
        var path = Path.GetFullPath(GetExecutablePath(settings));
        var source = GetLogSource(Path.GetDirectoryName(path)!);
        var checkpoint = LogCheckpoint.Capture(source);
        var startInfo = new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = false };
        foreach (var argument in GetArguments(task)) startInfo.ArgumentList.Add(argument);
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"无法启动 {ToolCatalog.Get(ToolId).Name}");
        return new AutomationRunHandle(process, DateTimeOffset.Now, source, checkpoint);
    }
}
