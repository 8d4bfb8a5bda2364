/*
 * Outcome of a tool update recovery: completed, retry allowed, failed or cancelled.
 */
namespace GachaOps.Core.Models;

public enum ToolUpdateRecoveryKind
{
    Completed,
    RetryAllowed,
    Failed,
    Cancelled
}
