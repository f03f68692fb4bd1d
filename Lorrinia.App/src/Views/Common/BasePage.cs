using System.Windows.Controls;
using System.Windows.Media.Animation;
using Lorrinia.Infrastructure.Extensions;

namespace Lorrinia.App.Views.Common;

/// <summary>
/// Base of every page the main window hosts. The window sets ShouldAnimateOut on the page it
/// replaces, which then fades out over the new one.
/// </summary>
public class BasePage : Page
{
    private const float FadeOutSeconds = 0.3f;

    private bool _shouldAnimateOut;

    public bool ShouldAnimateOut {
        get => _shouldAnimateOut;
        set {
            _shouldAnimateOut = value;
            if (value) AnimateOut();
        }
    }

    /// <summary>
    /// The storyboard holds its end value, so the page stays transparent afterwards.
    /// </summary>
    private void AnimateOut() {
        var storyboard = new Storyboard();
        storyboard.AddFadeOut(FadeOutSeconds);
        storyboard.Begin(this);
    }
}
