/*
 * Tone attached to status messages passed to IWorkflowRunHost.SetStatus.
 */
namespace GachaOps.Core.Services;

public enum WorkflowRunTone
{
    Information,
    Warning,
    Error,
    Success
}
