using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Lorrinia.Infrastructure.Extensions;

public static class StoryboardExtensions
{
    /// <summary>
    /// Appends a fade-in animation (opacity 0 → 1) to the storyboard.
    /// </summary>
    /// <param name="sb">The storyboard to extend.</param>
    /// <param name="seconds">Duration of the fade-in in seconds.</param>
    public static void AddFadeIn(this Storyboard sb, float seconds)
    {
        // From is set explicitly, so the fade always starts fully transparent regardless of
        // current opacity.
        DoubleAnimation animation = new()
        {
            Duration = new Duration(TimeSpan.FromSeconds(seconds)),
            From = 0.0,
            To = 1.0
        };

        // Only the property is set; the target element comes from the storyboard or the object it
        // is begun on.
        Storyboard.SetTargetProperty(animation, new PropertyPath("Opacity"));
        sb.Children.Add(animation);
    }

    /// <summary>
    /// Appends a fade-out animation (opacity 1 → 0) to the storyboard.
    /// </summary>
    /// <param name="sb">The storyboard to extend.</param>
    /// <param name="seconds">Duration of the fade-out in seconds.</param>
    public static void AddFadeOut(this Storyboard sb, float seconds)
    {
        // Starts fully opaque even if the element is already partly faded, which can cause a
        // visible jump.
        DoubleAnimation animation = new()
        {
            Duration = new Duration(TimeSpan.FromSeconds(seconds)),
            From = 1.0,
            To = 0.0
        };

        Storyboard.SetTargetProperty(animation, new PropertyPath("Opacity"));
        sb.Children.Add(animation);
    }
}
