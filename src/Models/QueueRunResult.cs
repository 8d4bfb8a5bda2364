/*
 * Summarizes a queue run: all planned tasks done, done with errors, or not all done.
 */
namespace GachaOps.Core.Models;

public enum QueueRunResult
{
    AllPlannedTasksCompleted,
    AllPlannedTasksCompletedWithErrors,
    NotAllPlannedTasksCompleted
}
