/*
 * Outcomes of a token refresh, separating network unavailability from failure.
 */
namespace Lorrinia.Entities.Enums
{
    public enum RefreshTokenResult
    {
        Success,
        Failed,
        NetworkUnavailable
    }
}
