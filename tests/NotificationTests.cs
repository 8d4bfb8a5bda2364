/*
 * Checks NotificationService.SendAsync against a LoopbackServer standing in for the push services.
 * The tests cover delivery over every enabled channel, a failing channel reported beside a working
 * one, and a send with no enabled channel, which is then written to the delivery log.
 */
using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Tests;

public class NotificationTests
{
    /// <summary>
    /// Any path under /fail answers 500 with an empty body, and everything else gets 200 with an
    /// empty JSON object.
    /// </summary>
    static LoopbackServer Listener() => new(path => path.StartsWith("/fail") ? (500, []) : LoopbackServer.Text("{}"));

    [Fact]
    public async Task One_notification_goes_through_every_enabled_channel()
    {
        using var listener = Listener();
        var settings = new AppSettings
        {
            BarkEnabled = true, BarkServerUrl = listener.Url, BarkDeviceKey = "key",
            NtfyEnabled = true, NtfyServerUrl = listener.Url, NtfyTopic = "gachaops"
        };
        var result = await new NotificationService().SendAsync(settings, RunNotificationKind.Result, "GachaOps", "任务已完成", default);
        Assert.True(result.Sent);
        Assert.Null(result.Error);
        Assert.Equal([NotificationChannel.Bark, NotificationChannel.Ntfy], result.Deliveries!.Select(d => d.Channel!.Value));
        Assert.Equal(2, listener.Requests.Count);
        Assert.Contains(listener.Requests, r => r.StartsWith("/push ") && r.Contains("\"device_key\":\"key\""));
    }

    [Fact]
    public async Task A_failing_server_is_reported_while_the_other_channel_is_sent()
    {
        using var listener = Listener();
        var settings = new AppSettings
        {
            BarkEnabled = true, BarkServerUrl = listener.Url + "fail", BarkDeviceKey = "key",
            QqEnabled = true, QqBotApiUrl = listener.Url, QqUserId = "10001"
        };
        var result = await new NotificationService().SendAsync(settings, RunNotificationKind.Result, "GachaOps", "任务未全部完成", default);
        // Sent stays true because one channel got through. The Bark failure shows only in Error
        // and in the first delivery's flag.
        Assert.True(result.Sent);
        Assert.StartsWith("Bark：", result.Error);
        Assert.Equal([false, true], result.Deliveries!.Select(d => d.Sent));
        // The user ID, set as a string, must reach the API as a JSON number.
        Assert.Contains(listener.Requests, r => r.StartsWith("/send_private_msg ") && r.Contains("\"user_id\":10001"));
    }

    [Fact]
    public async Task No_enabled_channel_is_skipped_and_the_delivery_is_recorded()
    {
        // Keys and topics are filled but no channel is enabled, so nothing is sent and Deliveries
        // stays null.
        var settings = new AppSettings { BarkDeviceKey = "key", NtfyTopic = "topic" };
        var result = await new NotificationService().SendAsync(settings, RunNotificationKind.Started, "GachaOps", "", default);
        Assert.False(result.Sent);
        Assert.NotNull(result.SkippedReason);
        Assert.Null(result.Deliveries);

        var root = TestFolder.Create();
        NotificationService.RecordDelivery(RunNotificationKind.Started, result, root, "07:30");
        var line = File.ReadAllText(Path.Combine(root, "notifications.log"));
        // The logged line ends with the kind, the scheduled time and the skip reason, separated by
        // tabs.
        Assert.EndsWith($"\tStarted\t07:30\t{result.SkippedReason}\n", line);
    }
}
