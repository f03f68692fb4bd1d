/*
 * Declares a notification hub with calls to send, close and report a close by the user, and to set
 * a nullable splash title. It raises events for each of these changes.
 */
using Lorrinia.Entities.Interfaces;

namespace Lorrinia.Entities.Services;

public interface INotificationService
{
    event EventHandler<INotificationContext> NotificationRaised;
    event EventHandler NotificationClosed;
    event EventHandler<string?> SplashTitleChanged;

    void SendNotification(INotificationContext notificationContext);
    void Close();
    void OnNotificationClosedByUser();
    void UpdateSplashTitle(string? title);
}
