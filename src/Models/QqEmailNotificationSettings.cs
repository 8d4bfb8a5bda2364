using System.Text.Json.Serialization;

namespace GachaOps.Core.Models;

/// <summary>QQ Mail over SMTP. Only the protected form of the authorization code is stored.</summary>
public sealed record QqEmailNotificationSettings
{
    public bool Enabled { get; init; }
    public string Address { get; init; } = string.Empty;
    [JsonIgnore] public string AuthorizationCode { get; init; } = string.Empty;
    public string ProtectedAuthorizationCode { get; init; } = string.Empty;
    [JsonIgnore] public bool CredentialUnavailable { get; init; }
    public string SmtpHost { get; init; } = "smtp.qq.com";
    public int SmtpPort { get; init; } = 587;
    public bool SmtpEnableSsl { get; init; } = true;
}
