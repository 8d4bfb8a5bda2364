/*
 * Kind of notification about a run: reminder, start, result, or a test send.
 */
namespace GachaOps.Core.Services;

public enum RunNotificationKind
{
    Reminder,
    Started,
    Result,
    Test
}
