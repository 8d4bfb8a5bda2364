using System.Text.Json;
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
    /// <summary>Case-insensitive context that writes indented JSON.</summary>
    internal static GachaOpsJsonContext Indented { get; } = new(new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true });

    /// <summary>Context with default, case-sensitive property matching.</summary>
    internal static GachaOpsJsonContext CaseSensitive { get; } = new(new JsonSerializerOptions());
}
