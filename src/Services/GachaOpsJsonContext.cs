using System.Text.Json.Serialization;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>
/// System.Text.Json source-generated context for AOT/trimming support.
/// Registers all serializable types so JSON operations work without runtime reflection.
/// </summary>
[JsonSerializable(typeof(RunRecord))]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(ToolUpdatePersistentState))]
[JsonSerializable(typeof(ScheduledRequest))]
[JsonSerializable(typeof(CrashLogStore.CrashLogRecord))]
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    WriteIndented = false,
    UseStringEnumConverter = true)]
internal sealed partial class GachaOpsJsonContext : JsonSerializerContext
{
}
