using System.Globalization;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>Whether a scheduled request may start a round now, and which occurrence it is due for.</summary>
public static class ScheduledLaunch
{
    public static readonly TimeSpan EarlyTolerance = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan GracePeriod = TimeSpan.FromMinutes(15);

    /// <summary>Returns why the request may not run, or null with due set to its occurrence in the local time zone.</summary>
    public static string? Validate(AppSettings settings, ScheduledRequest request, DateTimeOffset now, TimeZoneInfo timeZone, out DateTimeOffset due)
    {
        due = default;
        if (!settings.ScheduleTimes.Contains(request.Time) ||
            !TimeOnly.TryParseExact(request.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            return $"{request.Time} 不是已设置的定时时间";
        var localNow = TimeZoneInfo.ConvertTime(now, timeZone);
        var occurrence = localNow.Date + time.ToTimeSpan();
        // Just after midnight, a late time of day is yesterday's occurrence.
        if (occurrence - localNow.DateTime > TimeSpan.FromHours(12)) occurrence = occurrence.AddDays(-1);
        var late = localNow.DateTime - occurrence;
        if (late < -EarlyTolerance) return $"未到定时时间 {request.Time}";
        if (late > GracePeriod) return $"已错过定时时间 {request.Time} 超过 {GracePeriod.TotalMinutes:0} 分钟";
        due = new DateTimeOffset(occurrence, timeZone.GetUtcOffset(occurrence));
        return null;
    }

    /// <summary>Returns the first reason, in parameter order, that keeps an admitted request from starting.</summary>
    public static string? AdmissionBlock(bool initialized, bool busy, bool registered, string? foregroundBlock)
        => !initialized ? "程序尚未完成初始化" : busy ? "已有任务正在运行" : !registered ? "定时任务未注册" : foregroundBlock;
}
