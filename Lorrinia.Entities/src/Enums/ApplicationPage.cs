/*
 * Names the application's top-level pages, from Login to Settings.
 */
namespace Lorrinia.Entities.Enums
{
    public enum ApplicationPage
    {
        Login,
        Splash,
        Home,
        Networks,
        Support,
        Settings
    }
}
