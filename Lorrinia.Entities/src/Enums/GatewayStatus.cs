/*
 * Two gateway states; ACTIVE is zero and so the default.
 */
namespace Lorrinia.Entities.Enums
{
    public enum GatewayStatus
    {
        ACTIVE,
        INACTIVE
    }
}
