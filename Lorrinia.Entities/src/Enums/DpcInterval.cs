/*
 * The underlying values 2, 4 and 6 are not minutes, so casting to int gives those values.
 */
namespace Lorrinia.Entities.Enums
{
    public enum DpcInterval
    {
        EVERY_20_MINUTES = 2,
        EVERY_40_MINUTES = 4,
        EVERY_60_MINUTES = 6
    }
}
