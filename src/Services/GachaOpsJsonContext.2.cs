using System.Text.Json.Serialization;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>
/// Source-generated JsonSerializerContext
/// for RunRecord, AppSettings, ToolUpdatePersistentState, ScheduledRequest and crash log records.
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
internal sealed partial class GachaOpsJsonContext : JsonSerializerContext;
