using System.Text.Json;
using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Adapters;

/// <summary>
/// MAA starts its configured tasks by itself and logs to debug/gui.log. Whether it exits after them
/// is set in its own config/gui.json.
/// </summary>
public sealed class MaaAdapter : ToolAdapter
{
    private static readonly ConfigFileCache<bool> ExitsAfterTasks = new(8, root =>
        root.TryGetProperty("Configurations", out var configurations) && configurations.TryGetProperty("Default", out var current) &&
        current.TryGetProperty("MainFunction.ActionAfterCompleted", out var action) && action.ValueKind == JsonValueKind.String &&
        action.GetString()!.StartsWith("Exit", StringComparison.Ordinal));

    public override ToolId ToolId => ToolId.Maa;
    public override string GetExecutablePath(AppSettings settings) => settings.MaaPath;
    protected override LogSource GetLogSource(string installDirectory) => new(Path.Combine(installDirectory, "debug"), "gui.log");
    public override bool IsCompletionEvidence(string line) => line.Contains("任务已全部完成", StringComparison.Ordinal);
    public override bool IsErrorEvidence(string line) => line.Contains("任务出错", StringComparison.Ordinal);

    public override CompletionFinalizationPolicy GetFinalizationPolicy(AppSettings settings)
    {
        var config = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settings.MaaPath))!, "config", "gui.json");
        try
        {
            return File.Exists(config) && ExitsAfterTasks.Read(config) ? CompletionFinalizationPolicy.RequireProcessExit : CompletionFinalizationPolicy.CompleteOnEvidence;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return CompletionFinalizationPolicy.CompleteOnEvidence;
        }
    }
}
