/*
 * Two pages for the minimized view: Login and Main.
 */
namespace Lorrinia.Entities.Enums
{
    public enum MinimizedApplicationPage
    {
        Login,
        Main
    }
}
