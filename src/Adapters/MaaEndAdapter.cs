using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Adapters;

/// <summary>MaaEnd takes the server channel on its command line, logs to debug/maaend.log and exits when done.</summary>
public sealed class MaaEndAdapter : ToolAdapter
{
    public override ToolId ToolId => ToolId.MaaEnd;
    public override string GetExecutablePath(AppSettings settings) => settings.MaaEndPath;
    protected override LogSource GetLogSource(string installDirectory) => new(Path.Combine(installDirectory, "debug"), "maaend.log");
    protected override IEnumerable<string> GetArguments(WorkflowTaskSetting task)
        => task.Channel is { } channel ? ["--run", "--channel", channel.ToString()] : ["--run"];
    public override bool IsCompletionEvidence(string line) => line.Contains("所有任务已完成", StringComparison.Ordinal);
    public override bool IsErrorEvidence(string line) => line.Contains("任务失败", StringComparison.Ordinal);
    public override CompletionFinalizationPolicy GetFinalizationPolicy(AppSettings settings) => CompletionFinalizationPolicy.RequireProcessExit;
}
