using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ElmeRo.Core.Platform;

namespace ElmeRo.Desktop.Controls;

/// <summary>
/// The app's one switch for UI motion, and the shake a form gives when its submit fails.
/// </summary>
public static class Motion
{
    /// <summary>
    /// Where the wish for less motion comes from: the Windows animation setting, unless replaced
    /// (demo mode fixes it so screenshots never catch an animation halfway).
    /// </summary>
    public static IMotionPreference Preference { get; set; } = new SystemMotionPreference();

    /// <summary>Whether animations run.</summary>
    public static bool Enabled => !Preference.ReduceMotion;

    /// <summary>Shakes <paramref name="element"/> sideways for a moment; nothing while motion is off.</summary>
    public static void Shake(FrameworkElement element)
    {
        if (!Enabled)
        {
            return;
        }
        var shift = new TranslateTransform();
        element.RenderTransform = shift;
        double[] offsets = [-10, 10, -7, 7, -3, 3, 0];
        var frames = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(400) };
        for (var i = 0; i < offsets.Length; i++)
        {
            frames.KeyFrames.Add(new LinearDoubleKeyFrame(offsets[i], KeyTime.FromPercent((i + 1) / (double)offsets.Length)));
        }
        shift.BeginAnimation(TranslateTransform.XProperty, frames);
    }

    /// <summary>Windows' "show animations" setting: off asks for less motion.</summary>
    private sealed class SystemMotionPreference : IMotionPreference
    {
        public bool ReduceMotion => !SystemParameters.ClientAreaAnimation;
    }
}
