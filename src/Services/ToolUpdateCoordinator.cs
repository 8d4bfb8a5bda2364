/*
 * PrepareAsync gives each round a new workflow id and validates every planned task against the
 * adapter for its tool. It splits the tasks into runnable ones and Failed records. If update
 * checks are on and a MAA task is runnable, it then resumes any pending MAA program update and
 * checks and applies a program update. Next it recovers, validates, checks and applies a resource
 * update, in that order. Progress goes to UpdateActivityChanged. A pending program update whose
 * recovery fails blocks the round; other update problems become warnings.
 */
using System.Text.Json;
using GachaOps.Core.Abstractions;
using GachaOps.Core.Adapters;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>What preparation leaves for the round: the tasks that may run and what kept the others back.</summary>
public sealed record ToolPreparationResult(
    Guid WorkflowRunId, bool Succeeded, string? BlockReason, bool Cancelled,
    IReadOnlyList<WorkflowTaskSetting> RunnableTasks, IReadOnlyList<RunRecord> Issues, IReadOnlyList<RunRecord> HistoryRecords,
    IReadOnlyList<string> UpdatedItems, IReadOnlyList<ToolPreparationWarning> Warnings);

/// <summary>
/// Prepares a round: validates each planned tool and, when the settings ask for it, recovers, checks
/// and updates the MAA program and resources. An update that fails is a warning; the run goes on.
/// </summary>
public sealed class ToolUpdateCoordinator(string dataRoot, HttpClient? httpClient = null)
{
    /// <summary>
    /// Without a supplied client, a private one with a ten-minute timeout is used for release
    /// downloads. A timeout arrives as a TaskCanceledException wrapping a TimeoutException, which
    /// IsUpdateFailure turns into a warning.
    /// </summary>
    private readonly HttpClient _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// The event is raised synchronously on whichever thread is running the preparation.
    /// </summary>
    public event Action<ToolUpdateActivity>? UpdateActivityChanged;

    public async Task<ToolPreparationResult> PrepareAsync(IReadOnlyList<IAutomationAdapter> adapters, IReadOnlyList<WorkflowTaskSetting> tasks,
        AppSettings settings, CancellationToken cancellationToken, CancellationToken monitoringCancellation)
    {
        var workflowRunId = Guid.NewGuid();
        var issues = new List<RunRecord>();
        var runnable = new List<WorkflowTaskSetting>();
        var updated = new List<string>();
        var warnings = new List<ToolPreparationWarning>();
        // Issues and HistoryRecords receive the same list. The lists are handed out as they are,
        // so the result holds everything added before it is returned.
        ToolPreparationResult Result(bool succeeded, string? blockReason = null, bool cancelled = false)
            => new(workflowRunId, succeeded, blockReason, cancelled, runnable, issues, issues, updated, warnings);
        try
        {
            foreach (var task in tasks)
            {
                // First throws InvalidOperationException when no adapter matches the task's tool,
                // and that is not caught here.
                var validation = adapters.First(adapter => adapter.ToolId == task.ToolId).Validate(settings);
                if (validation.IsValid) { runnable.Add(task); continue; }
                // A task that fails validation becomes a Failed record whose start and end are the
                // same instant.
                var now = DateTimeOffset.Now;
                issues.Add(new RunRecord
                {
                    ToolId = task.ToolId, ToolName = ToolCatalog.Get(task.ToolId).DisplayName, StartedAt = now, EndedAt = now,
                    State = RunState.Failed, Message = validation.Reason ?? "工具校验失败",
                    WorkflowRunId = workflowRunId, TaskExecutionId = Guid.NewGuid(), Channel = task.Channel
                });
            }
            // Updates run only for MAA, and only when at least one MAA task passed validation.
            if (settings.CheckToolUpdatesBeforeRun && runnable.Any(task => task.ToolId == ToolId.Maa))
            {
                var releases = new GitHubReleaseClient(_http, settings.GitHubApiUrl);
                var blockReason = await UpdateMaaAsync(settings, new MaaProgramUpdater(releases, _http, dataRoot),
                    new MaaResourceUpdater(releases, _http, settings.GitHubSiteUrl, dataRoot), updated, warnings, cancellationToken);
                // A block reason makes Succeeded false, while the runnable list still holds the
                // tasks that passed validation.
                if (blockReason is not null) return Result(false, blockReason);
            }
            return Result(true);
        }
        // Only the user's CancelPreparation counts as cancelled; shutdown propagates.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested && !monitoringCancellation.IsCancellationRequested)
        {
            // The round counts as cancelled only when the preparation token fired and the
            // monitoring one did not. If both fired, or the preparation token never fired, the
            // exception propagates.
            return Result(false, cancelled: true);
        }
    }

    private async Task<string?> UpdateMaaAsync(AppSettings settings, IMaaProgramUpdateOperations program, IMaaResourceUpdateModule resources,
        List<string> updated, List<ToolPreparationWarning> warnings, CancellationToken cancellationToken)
    {
        // A Pending entry in the stored state means a program update was interrupted, and its
        // backup still waits.
        var state = new ToolUpdateStateStore(dataRoot).Load();
        if (state.Pending is { } pending)
        {
            Report(ToolUpdateActivityPhase.Updating, $"正在恢复未完成的 MAA {pending.Version} 更新");
            var recovery = await program.RecoverAsync(settings, pending, cancellationToken);
            // Checking the token after recovery lets a user cancellation end preparation even when
            // RecoverAsync finished normally.
            cancellationToken.ThrowIfCancellationRequested();
            if (recovery.Kind == ToolUpdateRecoveryKind.Failed) return "MAA 上次更新未完成且无法恢复：" + recovery.Message;
            // A recovery that neither completed nor failed returns null at once, which skips the
            // program check and the resource steps as well.
            if (recovery.Kind != ToolUpdateRecoveryKind.Completed)
            {
                warnings.Add(new ToolPreparationWarning(ToolId.Maa, "MAA 上次更新尚未恢复，本轮不更新 MAA：" + recovery.Message));
                return null;
            }
        }
        try
        {
            Report(ToolUpdateActivityPhase.Checking, "正在检查 MAA 更新");
            var check = await program.CheckAsync(settings, cancellationToken);
            // For example, installed v5.9.0 against latest v5.10.0 compares by number and counts
            // as newer because 10 > 9. An unknown installed version always counts as an update.
            if (check.UpdateAvailable)
            {
                Report(ToolUpdateActivityPhase.Updating, $"正在更新 MAA 到 {check.LatestVersion}");
                var result = await program.UpdateAsync(settings, check,
                    new ToolUpdateExecutionContext(message => Report(ToolUpdateActivityPhase.Updating, message)), cancellationToken);
                // A failed update only adds a warning, and the resource steps still run.
                if (result.Succeeded) updated.Add($"MAA {check.LatestVersion}");
                else warnings.Add(new ToolPreparationWarning(ToolId.Maa, $"MAA 更新到 {check.LatestVersion} 失败：{result.Error}"));
            }
        }
        catch (Exception error) when (IsUpdateFailure(error))
        {
            warnings.Add(new ToolPreparationWarning(ToolId.Maa, "无法检查或更新 MAA：" + error.Message));
        }
        // The resource work has its own try, so a program check or update failure still lets the
        // resources be checked.
        try
        {
            var recovery = await resources.RecoverAsync(settings.MaaPath, cancellationToken);
            // A failed recovery and invalid resources are raised as IOException, so the catch
            // below records them as warnings and skips the check.
            if (recovery.Kind == MaaResourceRecoveryKind.Failed) throw new IOException("上次资源更新无法恢复：" + recovery.Message);
            var validation = resources.Validate(settings.MaaPath);
            if (!validation.IsValid) throw new IOException(validation.Reason);
            Report(ToolUpdateActivityPhase.Checking, "正在检查 MAA 资源更新");
            var plan = await resources.CheckAsync(settings.MaaPath, cancellationToken);
            // This uses the same newer-version rule as the program check.
            if (plan.UpdateAvailable)
            {
                Report(ToolUpdateActivityPhase.Updating, $"正在更新 MAA 资源到 {plan.RemoteVersion}");
                var result = await resources.UpdateAsync(settings.MaaPath, plan, cancellationToken);
                if (result.Succeeded) updated.Add($"MAA 资源 {plan.RemoteVersion}");
                else warnings.Add(new ToolPreparationWarning(ToolId.Maa, $"MAA 资源更新到 {plan.RemoteVersion} 失败：{result.Error}"));
            }
        }
        catch (Exception error) when (IsUpdateFailure(error))
        {
            warnings.Add(new ToolPreparationWarning(ToolId.Maa, "无法检查或更新 MAA 资源：" + error.Message));
        }
        return null;
    }

    /// <summary>
    /// Exceptions outside these kinds escape UpdateMaaAsync to PrepareAsync. This includes a user
    /// cancellation, such as a TaskCanceledException without a TimeoutException inside.
    /// </summary>
    private static bool IsUpdateFailure(Exception error) => error is HttpRequestException or IOException or UnauthorizedAccessException
        or InvalidDataException or JsonException || error is TaskCanceledException { InnerException: TimeoutException };

    /// <summary>
    /// Every activity is reported under MAA, the only tool this coordinator updates.
    /// </summary>
    private void Report(ToolUpdateActivityPhase phase, string message) => UpdateActivityChanged?.Invoke(new ToolUpdateActivity(ToolId.Maa, phase, message));
}
