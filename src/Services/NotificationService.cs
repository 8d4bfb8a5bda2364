/*
 * Sends one notification through each channel whose switch is on and whose required field is
 * filled: the Bark device key, the ntfy topic, the mail address and authorization code, or a
 * numeric QQ user id. The sends run concurrently and are folded into one result. An expected
 * failure on one channel becomes that channel's error instead of an exception, so the other
 * channels still deliver. RecordDelivery turns the result into one line of notifications.log.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>Sends a run notification through every enabled and configured channel, one delivery each.</summary>
public sealed class NotificationService(HttpClient? httpClient = null)
{
    /// <summary>
    /// When no client is supplied, a private one with a 20-second timeout is made. A timeout then
    /// surfaces as TaskCanceledException while the caller's token is not cancelled, and SendAsync
    /// reports that as a channel error.
    /// </summary>
    private readonly HttpClient _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<NotificationDeliveryResult> SendAsync(AppSettings settings, RunNotificationKind kind, string title, string body,
        CancellationToken cancellationToken)
    {
        var channels = new List<(NotificationChannel Channel, Func<Task> Send)>();
        if (settings.BarkEnabled && settings.BarkDeviceKey != "")
            channels.Add((NotificationChannel.Bark, () => PostJsonAsync(Url(settings.BarkServerUrl, "push"),
                new JsonObject { ["device_key"] = settings.BarkDeviceKey, ["title"] = title, ["body"] = body, ["group"] = "GachaOps" }, null, cancellationToken)));
        // ntfy gets a JSON publish posted to the server root, with the topic inside the body
        // instead of the path.
        if (settings.NtfyEnabled && settings.NtfyTopic != "")
            channels.Add((NotificationChannel.Ntfy, () => PostJsonAsync(settings.NtfyServerUrl,
                new JsonObject { ["topic"] = settings.NtfyTopic, ["title"] = title, ["message"] = body }, null, cancellationToken)));
        var mail = settings.QqEmail;
        // AuthorizationCode is never serialized, so mail is left out whenever the plain code is
        // empty in memory.
        if (mail.Enabled && mail.Address != "" && mail.AuthorizationCode != "")
            channels.Add((NotificationChannel.QqEmail, () => SendMailAsync(mail, title, body, cancellationToken)));
        // A QQ user id that is empty or does not parse as a long leaves the QQ channel out,
        // instead of failing at send time.
        if (settings.QqEnabled && long.TryParse(settings.QqUserId, out var userId))
            channels.Add((NotificationChannel.Qq, () => PostJsonAsync(Url(settings.QqBotApiUrl, "send_private_msg"),
                new JsonObject { ["user_id"] = userId, ["message"] = title + "\n" + body }, settings.QqBotAccessToken, cancellationToken)));
        // With no channel, nothing is sent; Sent is false and SkippedReason explains why, which
        // RecordDelivery prefers over Error.
        if (channels.Count == 0) return new NotificationDeliveryResult(false, SkippedReason: "未启用任何通知渠道");

        // Task.WhenAll keeps the input order, so Deliveries lines up with the order in which the
        // channels were added.
        var deliveries = await Task.WhenAll(channels.Select(async channel =>
        {
            // A cancellation the caller requested is not caught and propagates out of SendAsync. A
            // TaskCanceledException without it, such as an HttpClient timeout, counts as that
            // channel's failure.
            try
            {
                await channel.Send();
                return new NotificationDeliveryResult(true, Channel: channel.Channel);
            }
            catch (Exception error) when (error is HttpRequestException or SmtpException or IOException or InvalidOperationException
                or JsonException || error is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                return new NotificationDeliveryResult(false, $"{channel.Channel}：{error.Message}", Channel: channel.Channel);
            }
        }));
        var errors = deliveries.Where(delivery => delivery.Error is not null).Select(delivery => delivery.Error);
        // Sent is true if any single channel succeeded, and Error joins every channel error, so a
        // result can be both sent and carry errors.
        return new NotificationDeliveryResult(deliveries.Any(delivery => delivery.Sent),
            errors.Any() ? string.Join("；", errors) : null, Deliveries: deliveries);
    }

    public static string StartedBody(IEnumerable<string> toolNames) => "已开始运行：" + string.Join("、", toolNames);

    /// <summary>Appends one line (time, kind, scheduled time, outcome) to notifications.log under dataRoot.</summary>
    public static void RecordDelivery(RunNotificationKind kind, NotificationDeliveryResult result, string dataRoot, string? scheduledTime)
    {
        // Sent with no error logs 已发送, and sent with errors logs 部分发送 followed by the errors. Not
        // sent logs SkippedReason, else Error, else 未发送.
        var outcome = result.Sent ? result.Error is null ? "已发送" : "部分发送：" + result.Error : result.SkippedReason ?? result.Error ?? "未发送";
        // Only IO and access errors are swallowed, so failing to write the log never breaks the
        // notification path.
        try
        {
            Directory.CreateDirectory(dataRoot);
            // The fields are tab-separated, and line endings in the outcome are flattened so that
            // each delivery stays on one line.
            DiagnosticJournal.Append(Path.Combine(dataRoot, "notifications.log"),
                $"{DateTimeOffset.Now:O}\t{kind}\t{scheduledTime ?? "-"}\t{outcome.ReplaceLineEndings(" ")}\n");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static string Url(string server, string path) => server.TrimEnd('/') + "/" + path;

    private async Task PostJsonAsync(string url, JsonObject content, string? bearerToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(content.ToJsonString(), Encoding.UTF8, "application/json") };
        // The bearer header is added only when a token is given; Bark and ntfy pass null.
        if (!string.IsNullOrEmpty(bearerToken)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A OneBot API answers 200 with a failed status when it could not send the message.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        // A reply that is not JSON is taken as success. A body that starts with '{' but is
        // malformed throws JsonException, which SendAsync counts as a channel failure.
        if (text.StartsWith('{') && JsonNode.Parse(text)?["status"]?.GetValue<string>() == "failed")
            throw new HttpRequestException("消息未发送：" + JsonNode.Parse(text)?["wording"]);
    }

    private static async Task SendMailAsync(QqEmailNotificationSettings mail, string title, string body, CancellationToken cancellationToken)
    {
        // A new SmtpClient is made for each send, and the address is the login name.
        using var client = new SmtpClient(mail.SmtpHost, mail.SmtpPort)
        {
            EnableSsl = mail.SmtpEnableSsl, Credentials = new NetworkCredential(mail.Address, mail.AuthorizationCode)
        };
        // The address is both sender and recipient, so the mail goes to the user's own mailbox.
        using var message = new MailMessage(mail.Address, mail.Address, title, body) { SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8 };
        await client.SendMailAsync(message, cancellationToken);
    }
}
