/*
 * Run lifecycle states, written to and read from JSON as their names rather than integers through
 * the attached converter.
 */
using System.Text.Json.Serialization;

namespace GachaOps.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RunState
{
    Idle,
    Queued,
    Starting,
    Running,
    Succeeded,
    CompletedWithErrors,
    Failed,
    TimedOut,
    Cancelled,
    Skipped,
    Stopped
}
