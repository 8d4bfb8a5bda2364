namespace GachaOps.Core.Services;

/// <summary>A request to start the workflow at a scheduled local time ("HH:mm").</summary>
public sealed record ScheduledRequest(string Time);
