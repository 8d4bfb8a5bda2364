namespace GachaOps.Core.Models;

/// <summary>Name is the short name used in notifications; DisplayName is shown in history.</summary>
public sealed record ToolInfo(string Name, string DisplayName);

public static class ToolCatalog
{
    public static ToolInfo Get(ToolId id) => id switch
    {
        ToolId.BetterGi => new("BetterGI", "BetterGI（原神）"),
        ToolId.Maa => new("MAA", "MAA（明日方舟）"),
        ToolId.MaaEnd => new("MaaEnd", "MaaEnd（明日方舟：终末地）"),
        _ => throw new ArgumentOutOfRangeException(nameof(id))
    };
}
