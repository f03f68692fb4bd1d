/*
 * Kinds of banner; KillSwitch is zero and so the default.
 */
namespace Lorrinia.Entities.Enums
{
    public enum BannerType
    { 
        KillSwitch,
        Update,
        Reconnecting
    }
}
