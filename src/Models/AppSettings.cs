namespace GachaOps.Core.Models;

/// <summary>The settings file's contents. Every server address is a setting, defaulting to the real service.</summary>
public sealed record AppSettings
{
    public bool RunWorkflowOnStartup { get; set; }
    public List<WorkflowTaskSetting>? WorkflowTasks { get; set; } = [];
    public string BetterGiPath { get; set; } = string.Empty;
    public string MaaPath { get; set; } = string.Empty;
    public string MaaEndPath { get; set; } = string.Empty;
    public TimeSpan TaskTimeLimit { get; set; } = TimeSpan.FromHours(2);
    public bool RerunUnfinishedTasksOnce { get; set; }
    public bool CloseWhenAllCompleted { get; set; }
    /// <summary>Local times of day ("HH:mm") at which a scheduled run may start.</summary>
    public List<string> ScheduleTimes { get; set; } = [];
    public bool CheckToolUpdatesBeforeRun { get; set; }
    public string GitHubApiUrl { get; set; } = "https://api.github.com";
    public string GitHubSiteUrl { get; set; } = "https://github.com";
    public bool BarkEnabled { get; set; }
    public string BarkServerUrl { get; set; } = "https://api.day.app";
    public string BarkDeviceKey { get; set; } = string.Empty;
    public bool NtfyEnabled { get; set; }
    public string NtfyServerUrl { get; set; } = "https://ntfy.sh";
    public string NtfyTopic { get; set; } = string.Empty;
    public QqEmailNotificationSettings QqEmail { get; set; } = new();
    public bool QqEnabled { get; set; }
    /// <summary>OneBot v11 HTTP API of the QQ bot the user runs.</summary>
    public string QqBotApiUrl { get; set; } = "http://127.0.0.1:5700";
    public string QqBotAccessToken { get; set; } = string.Empty;
    public string QqUserId { get; set; } = string.Empty;

    /// <summary>A copy the run owns: its task list is copied too.</summary>
    public AppSettings CreateRunSnapshot()
        => this with { WorkflowTasks = WorkflowTasks?.Select(task => task with { }).ToList(), ScheduleTimes = [.. ScheduleTimes] };

    /// <summary>These run preferences applied onto a copy of source, which keeps its tasks and tools.</summary>
    public AppSettings CreateRunSnapshot(AppSettings source) => CreateRunSnapshot() with
    {
        WorkflowTasks = source.CreateRunSnapshot().WorkflowTasks,
        BetterGiPath = source.BetterGiPath, MaaPath = source.MaaPath, MaaEndPath = source.MaaEndPath
    };
}
