using System.Text.Json.Serialization;

namespace GachaOps.Core.Services;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    WriteIndented               = false,
    UseStringEnumConverter      = true)]
[JsonSerializable(typeof(Models.RunRecord))]
[JsonSerializable(typeof(Models.AppSettings))]
[JsonSerializable(typeof(Models.ToolUpdatePersistentState))]
[JsonSerializable(typeof(ScheduledRequest))]
[JsonSerializable(typeof(CrashLogStore.CrashLogRecord))]
internal sealed partial class GachaOpsJsonContext : JsonSerializerContext;
