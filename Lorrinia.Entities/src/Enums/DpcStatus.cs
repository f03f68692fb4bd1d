/*
 * Status values; NoStatus is zero and so the default.
 */
namespace Lorrinia.Entities.Enums
{
    public enum DpcStatus
    {
        NoStatus,
        Healthy,
        Unhealthy,
        Inactive
    }
}
