/*
 * Names three settings sections: General, Network and Protocols.
 */
namespace Lorrinia.Entities.Enums
{
    public enum ApplicationSettingsPage
    {
        General,
        Network,
        Protocols
    }
}
