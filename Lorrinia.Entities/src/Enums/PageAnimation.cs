/*
 * Page transition choices; None is zero and so the default.
 */
namespace Lorrinia.Entities.Enums
{
    public enum PageAnimation
    {
        None,
        FadeIn,
        FadeOut
    }
}
