using System.Text.Json;
using System.Text.Json.Serialization;

namespace GachaOps.Core.Services;

internal sealed partial class GachaOpsJsonContext : JsonSerializerContext
{
    /// <summary>Case-insensitive context that writes indented JSON.</summary>
    internal static GachaOpsJsonContext Indented { get; } = new(new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true });

    /// <summary>Context with default, case-sensitive property matching.</summary>
    internal static GachaOpsJsonContext CaseSensitive { get; } = new(new JsonSerializerOptions());
}
