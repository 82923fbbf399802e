using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElmeRo.Desktop.Controls;

/// <summary>
/// A content host that fades its new content in and lifts it into place whenever the content
/// changes, while motion is on; with motion off the content simply appears.
/// </summary>
public sealed class AnimatedContentControl : ContentControl
{
    private static readonly Duration Length = new(TimeSpan.FromMilliseconds(180));

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        if (!Motion.Enabled || newContent is null)
        {
            return;
        }
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var lift = new TranslateTransform();
        RenderTransform = lift;
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Length) { EasingFunction = ease });
        lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(12, 0, Length) { EasingFunction = ease });
    }
}
