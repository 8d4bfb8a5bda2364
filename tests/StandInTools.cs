using GachaOps.Core.Abstractions;
using GachaOps.Core.Adapters;
using GachaOps.Core.Models;

namespace GachaOps.Core.Tests;

/// <summary>Installs the stand-in tools of stubs/tools into a fresh folder, one folder a tool.</summary>
static class StandInTools
{
    /// <summary>
    /// Walks up from the test output folder until it finds GachaOps.slnx.
    /// </summary>
    public static readonly string RepositoryRoot = FindRoot(AppContext.BaseDirectory);
    public static IReadOnlyList<IAutomationAdapter> Adapters { get; } = [new BetterGiAdapter(), new MaaAdapter(), new MaaEndAdapter()];

    public static AppSettings Install(params (ToolId Tool, string Mode)[] tools)
    {
        var root = TestFolder.Create();
        var settings = new AppSettings { TaskTimeLimit = TimeSpan.FromSeconds(10) };
        foreach (var (tool, mode) in tools)
        {
            var name = ToolCatalog.Get(tool).Name;
            var path = Path.Combine(root, name, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Copy(Path.Combine(RepositoryRoot, "stubs", "tools", "stand-in-tool"), path);
            // Tests change a copy's behaviour by rewriting this file.
            File.WriteAllText(path + ".mode", mode);
            settings = tool switch
            {
                ToolId.BetterGi => settings with { BetterGiPath = path },
                ToolId.Maa => settings with { MaaPath = path },
                _ => settings with { MaaEndPath = path }
            };
            // A with copy keeps the same task list, so each tool's task lands in one list in
            // argument order, all on channel 1.
            settings.WorkflowTasks!.Add(new WorkflowTaskSetting { ToolId = tool, Channel = 1 });
        }
        return settings;
    }

    static string FindRoot(string directory)
        => File.Exists(Path.Combine(directory, "GachaOps.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory)!);
}
