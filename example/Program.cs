// The example: a console program that does the window's part and no more. It implements
// IWorkflowRunHost on the console, creates the library's parts as the window would, and reads typed
// commands while a run goes on; a prompt takes the next line typed.
using GachaOps.Core.Abstractions;
using GachaOps.Core.Adapters;
using GachaOps.Core.Models;
using GachaOps.Core.Services;

var settingsStore = new SettingsStore(Path.GetFullPath(args.Length > 0 ? args[0] : "settings.json"));
var dataRoot = Path.Combine(Path.GetDirectoryName(settingsStore.FilePath)!, "data");
var crashLog = new CrashLogStore(dataRoot);
var historyStore = new HistoryStore(dataRoot);
var shutdown = new CancellationTokenSource();
var host = new ConsoleHost(settingsStore);
IReadOnlyList<IAutomationAdapter> adapters = [new BetterGiAdapter(), new MaaAdapter(), new MaaEndAdapter()];
var runner = new WorkflowRunner(host, adapters, new ToolUpdateCoordinator(dataRoot), new WorkflowRunHistory(historyStore, crashLog),
    historyStore, crashLog, new NotificationService(), dataRoot, shutdown.Token);
host.Runner = runner;

Console.WriteLine("GachaOps 示例：run | schedule HH:mm | details | stop | cancel | history | quit");
Start(runner.RunStartupIfEnabledAsync);
while (host.ReadCommand() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "run": Start(runner.RunManualAsync); break;
        case "schedule" when words.Length == 2:
            Start(() => runner.HandleScheduledRequestAsync(new ScheduledRequest(words[1]), null, initialized: true, registered: true)); break;
        case "details":
            if (runner.LastSummary is null) Console.WriteLine("还没有本轮结果");
            else Start(runner.ShowLastRunDetailsAsync);
            break;
        case "stop": runner.StopAfterCurrent(); break;
        case "cancel":
            if (!host.CancelCountdown() && !runner.CancelPreparation()) Console.WriteLine("当前没有可取消的启动");
            break;
        case "history":
            foreach (var record in (await historyStore.ReadAllAsync()).TakeLast(20))
                Console.WriteLine($"{record.StartedAt:MM-dd HH:mm:ss} {record.ToolName} {record.State} {record.Message}");
            break;
        case "quit": host.IsClosing = true; break;
        case null: break;
        default: Console.WriteLine("命令：run | schedule HH:mm | details | stop | cancel | history | quit"); break;
    }
    if (host.IsClosing) break;
}
host.IsClosing = true;
shutdown.Cancel();
await runner.WaitForShutdownAsync();
Console.WriteLine("已退出");

void Start(Func<Task> action) => _ = Task.Run(async () =>
{
    try { await action(); }
    catch (Exception error) { crashLog.TryWrite("Example", error); Console.WriteLine("出错：" + error.Message); }
});

/// <summary>The window's part, on the console.</summary>
sealed class ConsoleHost(SettingsStore settingsStore) : IWorkflowRunHost
{
    private readonly object _gate = new();
    private TaskCompletionSource<string?>? _prompt;
    private TaskCompletionSource<bool>? _countdown;

    public WorkflowRunner? Runner { get; set; }
    public AppSettings CurrentSettings { get; private set; } = settingsStore.Load();
    public bool IsStartBlocked => false;
    public bool IsClosePending => false;
    public bool IsClosing { get; set; }
    public bool HasShutdownStarted => IsClosing;

    /// <summary>The next typed line goes to a waiting prompt, else it is returned as a command.</summary>
    public string? ReadCommand()
    {
        while (true)
        {
            var line = Console.ReadLine();
            lock (_gate)
            {
                if (_prompt is null) return line;
                _prompt.SetResult(line);
                _prompt = null;
                if (line is null) return null;
            }
        }
    }

    private string Ask(string question)
    {
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) _prompt = answer;
        Console.WriteLine(question);
        return answer.Task.Result?.Trim() ?? "";
    }

    public bool CancelCountdown() => _countdown?.TrySetResult(false) == true;

    public Task<AppSettings> SaveSettingsForRunAsync()
    {
        try
        {
            settingsStore.Save(CurrentSettings);
            return Task.FromResult(CurrentSettings.CreateRunSnapshot());
        }
        catch (IOException error)
        {
            Console.WriteLine("设置保存失败：" + error.Message);
            return Task.FromResult<AppSettings>(null!);
        }
    }

    public AppSettings ReadCurrentRunPreferences() => CurrentSettings;
    public string CheckDesktop(bool wakeForForeground) => null!;

    public async Task<bool> WaitForCountdownAsync()
    {
        _countdown = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Console.WriteLine("5 秒后自动开始运行，输入 cancel 取消");
        var finished = await Task.WhenAny(_countdown.Task, Task.Delay(5000));
        var proceed = finished != _countdown.Task || _countdown.Task.Result;
        _countdown = null;
        return proceed;
    }

    public void InteractionChanged() { }
    public void RoundStarting() => Console.WriteLine("—— 新一轮开始 ——");
    public void SummaryChanged() => Console.WriteLine($"【{Runner?.LastSummary?.Title}】{Environment.NewLine}{Runner?.LastSummary?.Body}");
    public void QueueControlsChanged(bool running) { }
    public void SetStatus(string message, WorkflowRunTone tone) => Console.WriteLine($"[状态·{tone}] {message}");
    public void SetScheduledStatus(string message) => Console.WriteLine("[定时] " + message);
    public void OnToolStatus(ToolStatusUpdate update) => Console.WriteLine($"[{ToolCatalog.Get(update.ToolId).Name}] {update.State}：{update.Message}");
    public void OnToolLog(ToolId toolId, string message) => Console.WriteLine($"    {ToolCatalog.Get(toolId).Name} | {message}");
    public void OnToolUpdateActivity(ToolUpdateActivity activity) => Console.WriteLine($"[更新·{activity.Phase}] {activity.Message}");

    public Task ShowToolUpdateCompletionAsync(IReadOnlyList<string> updatedItems)
    {
        Console.WriteLine("已更新：" + string.Join("、", updatedItems));
        return Task.CompletedTask;
    }

    public void HideToolUpdateOverlay() { }

    public void LogToolUpdateWarnings(IReadOnlyList<ToolPreparationWarning> warnings)
    {
        foreach (var warning in warnings) Console.WriteLine("[更新警告] " + warning.Message);
    }

    public Task RefreshHistoryAsync() => Task.CompletedTask;
    public void Minimize() { }
    public void Restore() { }
    public void Close() { Console.WriteLine("全部任务已完成，按设置关闭"); IsClosing = true; }

    public bool ShowMessage(string title, string message, bool warning, bool offerRerun = false)
    {
        Console.WriteLine($"【{title}】{Environment.NewLine}{message}");
        return offerRerun && Ask("补做未完成的任务吗？(y/n)") is "y" or "Y";
    }

    public IReadOnlyList<WorkflowTaskSetting> SelectRerunTasks(IReadOnlyList<WorkflowTaskSetting> tasks)
    {
        for (var i = 0; i < tasks.Count; i++) Console.WriteLine($"  {i + 1}. {ToolCatalog.Get(tasks[i].ToolId).Name}");
        var answer = Ask("输入要补做的任务编号（空格分隔，直接回车为全部）");
        return answer == "" ? tasks : answer.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(number => int.TryParse(number, out var index) ? index - 1 : -1).Where(index => index >= 0 && index < tasks.Count).Select(index => tasks[index]).ToArray();
    }
}
