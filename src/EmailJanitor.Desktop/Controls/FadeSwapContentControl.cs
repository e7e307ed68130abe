/*
 * Animates each content change once the control has loaded. The new content fades from transparent
 * to opaque while sliding up five units into place, both over 180 milliseconds with a quadratic
 * ease-out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EmailJanitor.Desktop.Controls;

public sealed class FadeSwapContentControl : ContentControl
{
    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);

        // Content that is set before loading appears without animation, so the first content shows
        // at once.
        if (!IsLoaded)
        {
            return;
        }

        Opacity = 0;
        var transform = new TranslateTransform(0, 5);
        RenderTransform = transform;

        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(OpacityProperty, fade);

        var slide = new DoubleAnimation(5, 0, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        transform.BeginAnimation(TranslateTransform.YProperty, slide);
    }
}
