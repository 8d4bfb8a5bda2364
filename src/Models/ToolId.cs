/*
 * Identifies the three supported tools; JSON stores each one by name, not by number.
 */
using System.Text.Json.Serialization;

namespace GachaOps.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ToolId
{
    BetterGi,
    Maa,
    MaaEnd
}
