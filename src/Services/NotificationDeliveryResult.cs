namespace GachaOps.Core.Services;

/// <summary>Describes whether a keyword notification was delivered.</summary>
public sealed record NotificationDeliveryResult(
    bool Sent,
    string? Error = null,
    string? SkippedReason = null,
    NotificationChannel? Channel = null,
    IReadOnlyList<NotificationDeliveryResult>? Deliveries = null);
