/*
 * Lists the four delivery channels that notifications can be sent through.
 */
namespace GachaOps.Core.Services;

public enum NotificationChannel
{
    Bark,
    Ntfy,
    QqEmail,
    Qq
}
