/*
 * Reasons for a sign-out, passed to IAuthService.SignOutSocketCallback.
 */
namespace Lorrinia.Entities.Models.Sockets
{
    public enum SignOutEvent
    {
        SignOutWithLimit,
        SignOut,
        UserDeleted,
        DeviceDeleted,
        AutomaticTimeOut
    }
}
