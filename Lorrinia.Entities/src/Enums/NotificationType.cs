/*
 * Notification kinds; NetworkError is separate from the general Error.
 */
namespace Lorrinia.Entities.Enums
{
    public enum NotificationType
    {
        Success,
        Warning,
        Error,
        NetworkError
    }
}
