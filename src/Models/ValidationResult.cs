namespace GachaOps.Core.Models;

public sealed record ValidationResult(bool IsValid, string? Reason = null)
{
    public static ValidationResult Valid { get; } = new(true);
    public static ValidationResult Invalid(string reason) => new(false, reason);
}
