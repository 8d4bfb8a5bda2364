using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Adapters;

/// <summary>BetterGI runs its one-dragon tasks from the command line and writes a log a day under log/.</summary>
public sealed class BetterGiAdapter : ToolAdapter
{
    public override ToolId ToolId => ToolId.BetterGi;
    public override string GetExecutablePath(AppSettings settings) => settings.BetterGiPath;
    protected override LogSource GetLogSource(string installDirectory)
        => new(Path.Combine(installDirectory, "log"), "better-genshin-impact*.log", FollowRotatedFiles: true);
    protected override IEnumerable<string> GetArguments(WorkflowTaskSetting task) => ["startOneDragon"];
    public override bool IsCompletionEvidence(string line) => line.Contains("一条龙任务结束", StringComparison.Ordinal);
    public override bool IsErrorEvidence(string line) => line.Contains("[ERR]", StringComparison.Ordinal);
}
