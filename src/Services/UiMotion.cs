/*
 * Adds Escape-to-close to any window and, when Enabled is true, a fade and scale-up entrance that
 * starts on Loaded. Enabled is one global switch that every caller shares.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GarvoLor.Services;

/// <summary>应用内轻量动效。遵守动画开关，关闭时直接显示窗口。</summary>
public static class UiMotion
{
    public static bool Enabled { get; set; } = true;

    public static void DialogIn(Window window, double fromScale = .97)
    {
        // The Escape handler is attached even when animations are off.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            window.Close();
        };

        var content = window.Content as FrameworkElement;
        // When disabled, no transform is attached and the window shows at full opacity
        // immediately.
        if (!Enabled) { window.Opacity = 1; return; }

        var scale = new ScaleTransform(fromScale, fromScale);
        // The window stays invisible until the Loaded animation fades it in, which avoids a flash
        // at full size.
        window.Opacity = 0;
        if (content != null)
        {
            content.RenderTransformOrigin = new Point(.5, .5);
            content.RenderTransform = scale;
        }

        // Opacity runs from 0 to 1 over 180 ms, and the content scales from fromScale (0.97 by
        // default) to 1 over 220 ms, all with cubic ease-out.
        window.Loaded += (_, _) =>
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            window.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            if (content == null) return;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(fromScale, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(fromScale, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
        };
    }
}
