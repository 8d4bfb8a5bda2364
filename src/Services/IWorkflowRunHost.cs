/*
 * Lets workflow run logic work with its host through one interface. The host exposes current
 * settings and start, close and shutdown flags. It saves settings before a run and receives
 * status, tool log and update-progress reports. It also asks the user through message boxes and
 * rerun task selection.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

public interface IWorkflowRunHost
{
    AppSettings CurrentSettings { get; }
    bool IsStartBlocked { get; }
    bool IsClosePending { get; }
    bool IsClosing { get; }
    bool HasShutdownStarted { get; }

    /// <summary>
    /// Saving is asynchronous and yields the settings for the run, whereas
    /// ReadCurrentRunPreferences returns settings synchronously.
    /// </summary>
    Task<AppSettings> SaveSettingsForRunAsync();
    AppSettings ReadCurrentRunPreferences();
    string CheckDesktop(bool wakeForForeground);
    Task<bool> WaitForCountdownAsync();
    void InteractionChanged();
    void RoundStarting();
    void SummaryChanged();
    void QueueControlsChanged(bool running);
    void SetStatus(string message, WorkflowRunTone tone);
    void SetScheduledStatus(string message);
    void OnToolStatus(ToolStatusUpdate update);
    void OnToolLog(ToolId toolId, string message);
    void OnToolUpdateActivity(ToolUpdateActivity activity);
    Task ShowToolUpdateCompletionAsync(IReadOnlyList<string> updatedItems);
    void HideToolUpdateOverlay();
    void LogToolUpdateWarnings(IReadOnlyList<ToolPreparationWarning> warnings);
    Task RefreshHistoryAsync();
    void Minimize();
    void Restore();
    void Close();
    bool ShowMessage(string title, string message, bool warning, bool offerRerun = false);
    IReadOnlyList<WorkflowTaskSetting> SelectRerunTasks(IReadOnlyList<WorkflowTaskSetting> tasks);
}
